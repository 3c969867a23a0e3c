using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using System.IO;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Diagnostics;
using Avalonia.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CrmCsvImporter;
using Serilog;

namespace CrmCsvImporterAvalonia.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            this.WindowState = WindowState.Maximized;
			this.Icon = new WindowIcon(new Bitmap(
				AssetLoader.Open(new Uri("avares://CrmCsvImporter/Assets/crmservice-bright.ico"))
			));
            InitializeComponent();
            
            // This runs after InitializeComponent, so it replaces the ColumnHeaderTemplate entry
            // of the same key declared in the XAML. Each header is wrapped in a panel with a
            // 15-unit right margin.
            this.Resources["ColumnHeaderTemplate"] = new FuncDataTemplate<object>((obj, _) =>
                new Panel
                {
                    Children = { obj as Control },
                    Margin = new Thickness(0, 0, 15, 0)
                });
        }

        private async void OpenFileButton_Clicked(object? sender, RoutedEventArgs e)
        {
            ((MainViewModel)DataContext).OpenFileDialog(this);
        }
        
        public void Button_Click_1(object? sender, RoutedEventArgs e)
        {
            string logFolderPath = RuntimeInfo.Path + "/Logs";
            
            if (Directory.Exists(logFolderPath))
            {
                Process.Start("explorer.exe", logFolderPath);
            }
            else
            {
                // The result is discarded, so the handler returns without waiting for the message
                // box to close.
                _ = MessageBox.Show("The log folder doesn't exist yet, go import something first to create the folder.");
            }
        }

        private void Button_Click_2(object? sender, RoutedEventArgs e)
        {
            ((MainViewModel)DataContext).SaveSettingsFileDialog(this);
        }

        private void Button_Click_3(object? sender, RoutedEventArgs e)
        {
            ((MainViewModel)DataContext).LoadSettingsFileDialog(this);
        }
        
        private void Button_Click_4(object? sender, RoutedEventArgs e)
        {
            ((MainViewModel)DataContext).UpdateSoftware();
        }

        private void Button_Click_5(object? sender, RoutedEventArgs e)
        {
            ((MainViewModel)DataContext).TestCrmLogin();
        }

        private void ImportStartFull(object? sender, RoutedEventArgs e)
        {
            ((MainViewModel)DataContext).ImportCsv(this);
        }
        /// <summary>
        /// Passing true starts the test import, which imports only the first CSV row.
        /// </summary>
        private void ImportStartFirstOnly(object? sender, RoutedEventArgs e)
        {
            ((MainViewModel)DataContext).ImportCsv(this, true);
        }

        /// <summary>
        /// PAUSE BUTTON: Allows dev to pause the ImportCsvData task
        /// </summary>
        private void ImportPause(object? sender, RoutedEventArgs e)
        {
            ((MainViewModel)DataContext!).TaskStop();
        }
        /// <summary>
        /// CONTINUE BUTTON: Allows dev to continue a paused ImportCsvData task
        /// </summary>
        private void ImportContinue(object? sender, RoutedEventArgs e)
        {
            ((MainViewModel)DataContext!).TaskContinue();
        }

        private void ImportCancel(object? sender, RoutedEventArgs e)
        {
            ((MainViewModel)DataContext).ImportCancelClick();
        }

        private void CheckBox_IsCheckedChanged(object sender, RoutedEventArgs e)
        {
            if (sender != null)
            {
                // The checkbox is not three-state, so IsChecked is expected to hold true or false
                // here.
                bool isChecked = (bool)(sender as CheckBox).IsChecked;
                // The setting is mirrored into the shared ApplicationData instance as well as the
                // bound view-model property.
                ApplicationData.Instance().ShowMoreImporterErrorInfo = isChecked;
            }
        }

        private void ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            // The items are reloaded from the cache every time the list opens, replacing the
            // ItemsSource set by the XAML binding.
            HashSet<string> deps = (DataContext as MainViewModel).GetCrmEntityMetaDataFromCache();
            ComboBox theBox = (sender as ComboBox);
            theBox.ItemsSource = deps;
        }

        private void UpdateCsvPreviewRows(object sender, RoutedEventArgs e)
        {
            MainViewModel vm = DataContext as MainViewModel;
            vm.UpdateCsvToImportPreview();
        }

        /// <summary>
        /// CSV COLUMN HEADERS: Reload button is pressed to update the grid view columns based on header row values, and remove extra columns
        /// </summary>
        private void UpdateCsvPreviewColumns(object sender, RoutedEventArgs e)
        {
            MainViewModel vm = DataContext as MainViewModel;
            ApplicationData appData = ApplicationData.Instance();
            
            // Clear the columns first so a reload drops columns left from an earlier header that
            // had more fields.
            PreviewGrid.Columns.Clear();
            // Row 0 of csvToImport supplies the header names, and those names drive the import
            // field mapping.
            var columnNames = appData.csvToImport[0].ToArray();
            
            for (int i = 0; i < columnNames.Length; i++)
            {
                string headerName = columnNames[i];
                // Copy the loop index so that each cell template captures its own column number. A
                // lambda that captured i directly would see its final value, columnNames.Length,
                // in every column.
                var columnorder = i;
                
                var column = new DataGridTemplateColumn
                {
                    Header = headerName,
                    CellTemplate = new FuncDataTemplate<string[]>((rowData, _) =>
                        new TextBlock 
                        { 
                            Text = vm.IfOutOfBoundsReturnEmpty(rowData[0],rowData,columnorder), 
                            Margin = new Thickness(5),
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    )
                };
                PreviewGrid.Columns.Add(column);
            }
        }
    }
}
