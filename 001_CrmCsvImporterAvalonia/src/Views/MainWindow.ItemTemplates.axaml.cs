/*
 * Defines two item templates, for entity and attribute lists, that each build a new horizontal row
 * whose text blocks bind by name to each item's DisplayName and LogicalName.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CrmCsvImporterAvalonia.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The lambda ignores item and scope; the bindings resolve against the DataContext each
        /// generated row receives, so any item exposing those property names renders.
        /// </summary>
        private static readonly IDataTemplate EntityItemTemplate =
            new FuncDataTemplate<object>((item, scope) => BuildNameWithCodeItem());

        /// <summary>
        /// Uses the same builder as EntityItemTemplate, so both lists render identically.
        /// </summary>
        private static readonly IDataTemplate AttributeItemTemplate =
            new FuncDataTemplate<object>((item, scope) => BuildNameWithCodeItem());

        // Shows "DisplayName (LogicalName)" on a single line.
        private static Control BuildNameWithCodeItem()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            panel.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("DisplayName")
            });
            panel.Children.Add(new TextBlock
            {
                Text = " ("
            });
            panel.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("LogicalName")
            });
            panel.Children.Add(new TextBlock
            {
                Text = ")"
            });

            return panel;
        }
    }
}
