using Avalonia.Controls;
using Avalonia.Interactivity;
using CrmCsvImporterAvalonia.ViewModels;

namespace CrmCsvImporterAvalonia.Views;

/// <summary>
/// Asks for the CRM's PIN code; ShowDialog answers the PIN, or null when cancelled.
/// </summary>
public partial class TwoFactorAuthenticationWindow : Window
{
    public TwoFactorAuthenticationWindow()
    {
        InitializeComponent();
        DataContext = new TwoFactorAuthenticationWindowViewModel();
        Opened += (_, _) => PinBox.Focus();
    }

    private void Ok_Click(object? sender, RoutedEventArgs e) => Close(PinBox.Text);

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);
}
