/*
 * Exercises MainWindow's jobs end to end in headless mode. It covers loading saved settings at
 * startup; CRM login with a plain password, a PIN dialog and a wrong password; reading CRM modules
 * and a CSV header and rows into the preview; and saving, loading and close-time saving of
 * settings. Each test opens its own windows, drives them by Click or by direct view-model changes,
 * waits with Until, and only then asserts. Several tests write or delete the settings files in the
 * program's folder, so they remove those files again before they end.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using CrmCsvImporterAvalonia.ViewModels;
using CrmCsvImporterAvalonia.Views;
using static CrmCsvImporter.Tests.WindowHarness;

namespace CrmCsvImporter.Tests;

/// <summary>
/// The program's window jobs, done through the real MainWindow against the stand-in CRM server.
/// </summary>
[Collection(nameof(WindowCollection))]
public class WindowJobTests
{
    private readonly CrmServerFixture _server;

    public WindowJobTests(CrmServerFixture server) => _server = server;

    /// <summary>
    /// Opens the file with FileShare.ReadWrite so a log can be read while the logger still holds it
    /// open for writing. File.ReadAllText would be refused in that case.
    /// </summary>
    private static string ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    [AvaloniaFact]
    public async Task StartLoadsSavedSettingsShowsVersionAndLogsOpening()
    {
        // Both settings files are written before the window is created so startup has values to
        // load. Open is not used here because it deletes these files.
        File.WriteAllText(AppFile("crmOptionsHistory.json"), "{\"CrmEnvironmentUrls\":[\"http://saved.example\"],\"UiScale\":1.5}");
        File.WriteAllText(AppFile("currentUiSettings.json"), "{\"CrmUrl\":\"http://saved.example\",\"RangeEndInt\":7}");

        // Joins the text of every log file, and returns empty text while the log folder does not
        // exist yet.
        string Log() => Directory.Exists(MainWindow.GetLogFolderPath()) ? string.Concat(Directory.GetFiles(MainWindow.GetLogFolderPath()).Select(ReadShared)) : "";
        // Counts the opening message with Split: text that holds it twice splits into three parts.
        // A larger part count later therefore shows this window logged a new opening.
        var openedBefore = Log().Split("CRM CSV Importer program opened successfully.").Length;

        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        window.Show();
        var vm = Vm(window);
        await Until(() => Log().Split("CRM CSV Importer program opened successfully.").Length > openedBefore);

        Assert.Equal(["http://saved.example"], vm.CrmEnvironmentUrls);
        Assert.Equal(1.5, vm.UiScale);
        Assert.Equal(7, vm.RangeEndInt);
        // The displayed version must equal the text of currentVersion.txt in the program folder.
        Assert.Equal(File.ReadAllText(AppFile("currentVersion.txt")), vm.CurrentVersion);
        window.Close();
        // Closing with default settings leaves no current settings file behind.
        Assert.False(File.Exists(AppFile("currentUiSettings.json")));
        File.Delete(AppFile("crmOptionsHistory.json"));
    }

    [AvaloniaFact]
    public async Task LoginShowsItsStatusAndAsksForThePinWhenTheCrmDoes()
    {
        // The server URL is given with a trailing slash, and the login must still succeed.
        var window = Open(_server.Url + "/");
        Click(window, "TEST CRM LOGIN");
        await Until(() => Vm(window).LoginStatus.StartsWith("✅"));
        // After a successful login, GetCrmManager is expected to report isNew as false.
        Assert.False((await window.GetCrmManager()).isNew);

        // StartAsync starts another server with the given arguments and returns its URL; this one
        // asks for the PIN 4321.
        var pinWindow = Open(await _server.StartAsync("--pin", "4321"));
        Click(pinWindow, "TEST CRM LOGIN");
        // The PIN dialog opens as a window owned by the main window, so OwnedWindows is how the
        // test detects it.
        await Until(() => pinWindow.OwnedWindows.Any());
        var dialog = (TwoFactorAuthenticationWindow)pinWindow.OwnedWindows.Single();
        dialog.FindControl<TextBox>("PinBox")!.Text = "4321";
        Click(dialog, "OK");
        await Until(() => Vm(pinWindow).LoginStatus.StartsWith("✅"));

        var wrong = Open(_server.Url, "wrong");
        Click(wrong, "TEST CRM LOGIN");
        // A wrong password must both set the failure status and log the failure. After that,
        // GetCrmManager throws HttpRequestException instead of returning a manager.
        await Until(() => Vm(wrong).LoginStatus.StartsWith("🚫") && Vm(wrong).LogsText.Contains("CRM login failed"));
        await Assert.ThrowsAsync<HttpRequestException>(() => wrong.GetCrmManager());
        foreach (var open in new[] { window, pinWindow, wrong })
            open.Close();
    }

    [AvaloniaFact]
    public async Task ModulesHeaderAndRowsComeFromTheCrmAndTheCsv()
    {
        var window = Open(_server.Url);
        // The header has three names, and the third matches no contacts field. The data rows are
        // numbered 1 to 3 after the header.
        var csv = WriteCsv("first_name,Last name,company\nAda,Lovelace,Engines\nGrace,Hopper,Navy\nAlan,Turing,Bletchley\n");
        Vm(window).SelectedCrmModule = "contacts";
        Assert.False(Vm(window).ImportCanStart);

        await LoadHeader(window, csv, "contacts");
        var vm = Vm(window);
        // The range is inclusive: 2 to 3 gives two rows numbered 2 and 3, and row 3 is the last
        // data line.
        vm.RangeStartInt = 2;
        vm.RangeEndInt = 3;
        Click(window, "UPDATE IMPORT PREVIEW TABLE ROWS");
        await Until(() => vm.PreviewGridItemsSource.Count == 2);

        Assert.Equal(["accounts", "contacts", "quote_rows", "quotes", "tickets"], vm.CrmModules);
        // "Last name" is matched to last_name, so matching allows a case difference and a space in
        // place of an underscore. "company" gets its not-found placeholder.
        Assert.Equal(["first_name", "last_name", "NO FIELD FOUND WITH NAME \"company\""],
            vm.PreviewGridColumns.Select(x => x.SelectedFieldNameDataContainer!.DatabaseName));
        // The grid has four columns for three CSV columns, one more than the file has.
        Assert.Equal(4, window.FindControl<DataGrid>("PreviewGrid")!.Columns.Count);
        Assert.Equal([2, 3], vm.PreviewGridItemsSource.Select(x => x.RowNumber));
        Assert.Equal(["Alan", "Turing", "Bletchley"], vm.PreviewGridItemsSource[1].Cells);
        window.Close();
    }

    [AvaloniaFact]
    public async Task SettingsSaveLoadCloseTimeSaveAndUiScale()
    {
        var window = Open(_server.Url);
        await LoadHeader(window, WriteCsv("email,phone\na@example.com,1\n"), "contacts");
        var vm = Vm(window);
        Column(window, "email").IsRegexChecked = true;
        Column(window, "email").RegexString = MainWindow.EmailRegex;
        vm.SelectedDelimeter = ";";
        vm.UpdateAndCreate = true;
        var path = Path.Combine(Path.GetTempPath(), $"settings-{Guid.NewGuid():N}.json");

        // Saves to a temporary path and then changes the values, so the load below must restore
        // them from the file.
        await window.SaveCurrentSettings(path);
        vm.SelectedDelimeter = ",";
        vm.UpdateAndCreate = false;
        // Clearing the columns shows that LoadSavedSettings rebuilds them, including the email
        // column's regex and its mapping.
        vm.PreviewGridColumns = [];
        await window.LoadSavedSettings(path);

        Assert.Equal(";", vm.SelectedDelimeter);
        Assert.True(vm.UpdateAndCreate);
        Assert.Equal(MainWindow.EmailRegex, Column(window, "email").RegexString);
        Assert.Equal("email", Column(window, "email").SelectedFieldNameDataContainer!.DatabaseName);

        vm.UiScale = 2;
        // Changing UiScale must reach the ScaleTransform of the window's first
        // LayoutTransformControl.
        var scale = (ScaleTransform)window.GetVisualDescendants().OfType<LayoutTransformControl>().First().LayoutTransform!;
        Assert.Equal(2, scale.ScaleX);

        // With saving on close turned on, closing writes the settings file, and a window created
        // afterwards starts with UpdateAndCreate and UiScale 2 from it.
        vm.SaveSettingsToFileOnClose = true;
        window.Close();
        await Until(() => File.Exists(AppFile("currentUiSettings.json")));
        var reopened = new MainWindow { DataContext = new MainWindowViewModel() };
        reopened.Show();
        Assert.True(Vm(reopened).UpdateAndCreate);
        Assert.Equal(2, Vm(reopened).UiScale);
        // Turning the option off makes closing remove the file again.
        Vm(reopened).SaveSettingsToFileOnClose = false;
        reopened.Close();
        await Until(() => !File.Exists(AppFile("currentUiSettings.json")));

        var unsaved = new MainWindow { DataContext = new MainWindowViewModel() };
        unsaved.Show();
        Vm(unsaved).SaveSettingsToFileOnClose = true;
        // A directory at the settings file's path makes writing that file fail. The window must
        // still close within five seconds, and the finally block removes the directory either way.
        Directory.CreateDirectory(AppFile("currentUiSettings.json"));
        try
        {
            unsaved.Close();
            await Until(() => !unsaved.IsVisible, 5);
        }
        finally
        {
            Directory.Delete(AppFile("currentUiSettings.json"));
        }
        // Removes the options history these windows wrote, so later tests start without it.
        File.Delete(AppFile("crmOptionsHistory.json"));
    }
}
