/*
 * Provides shared helpers that let xUnit tests run the program's MainWindow on Avalonia's headless
 * platform. The assembly attribute boots App through TestApp. The collection runs window tests one
 * at a time and gives each one the same CRM server fixture. WindowHarness opens windows with fresh
 * settings, clicks buttons by caption and pumps the UI dispatcher while it polls for a condition.
 * The usual order is Open, set view-model values, Click, then Until on the result; LoadHeader
 * wraps that order for loading a CSV header.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CrmCsvImporterAvalonia;
using CrmCsvImporterAvalonia.ViewModels;
using CrmCsvImporterAvalonia.Views;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(CrmCsvImporter.Tests.TestApp))]

namespace CrmCsvImporter.Tests;

public class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Window tests share the app folder's settings and log files, so they run one at a time.
/// </summary>
[CollectionDefinition(nameof(WindowCollection), DisableParallelization = true)]
public class WindowCollection : ICollectionFixture<CrmServerFixture>;

/// <summary>
/// Opens the real MainWindow as the program does and drives it through its buttons.
/// </summary>
internal static class WindowHarness
{
    /// <summary>
    /// The static constructor runs before any helper is used, so logging is set up once before the
    /// first window exists.
    /// </summary>
    static WindowHarness() => Program.SetUpLogging();

    public static string AppFile(string name) => Program.GetExecutableFilePath(name);

    /// <summary>
    /// Deletes both saved settings files first, so each window starts from defaults rather than
    /// from what an earlier test left behind. File.Delete does nothing when the file is absent. The
    /// view model is filled before Show, so the window has the connection values from the start.
    /// </summary>
    public static MainWindow Open(string crmUrl, string password = CrmServerFixture.Password)
    {
        File.Delete(AppFile("currentUiSettings.json"));
        File.Delete(AppFile("crmOptionsHistory.json"));
        var window = new MainWindow { DataContext = new MainWindowViewModel { CrmUrl = crmUrl, CrmUsername = CrmServerFixture.Username, CrmPassword = password } };
        window.Show();
        return window;
    }

    public static MainWindowViewModel Vm(Window window) => (MainWindowViewModel)window.DataContext!;

    public static string WriteCsv(string text)
    {
        var path = Path.Combine(Path.GetTempPath(), $"import-{Guid.NewGuid():N}.csv");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Takes the first button whose string content contains the text. A partial caption therefore
    /// works, but the earliest matching button wins, and First throws when none matches. Raising
    /// ClickEvent directly runs the click handlers without any pointer input.
    /// </summary>
    public static void Click(Window window, string content) =>
        window.GetVisualDescendants().OfType<Button>().First(x => x.Content is string text && text.Contains(content))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Checks the condition every 20 ms and runs pending dispatcher jobs each round, because queued
    /// UI work only advances when pumped. The final RunJobs flushes work that was queued just as
    /// the condition became true. With the default of 30 seconds, the wait throws TimeoutException
    /// once 30 seconds have passed.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("The window did not get there in time");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Calls one of the window's own non-public methods, as its handlers do.
    /// </summary>
    public static T Call<T>(MainWindow window, string method, params object?[] args) =>
        (T)typeof(MainWindow).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(window, args)!;

    /// <summary>
    /// Maps the CSV columns (after RELOAD IMPORT PREVIEW TABLE HEADER) and sets each column's options.
    /// </summary>
    public static async Task LoadHeader(MainWindow window, string csvPath, string module)
    {
        var vm = Vm(window);
        vm.CsvFileFullPath = csvPath;
        vm.FirstRowIsHeader = true;
        vm.SelectedCrmModule = module;
        // Emptying the columns first means the wait below can only be satisfied by columns from
        // this reload, not ones left over from before.
        vm.PreviewGridColumns = [];
        Click(window, "RELOAD IMPORT PREVIEW TABLE HEADER");
        // Also waits for the first column's module list, since columns can appear before their
        // options are filled.
        await Until(() => vm.PreviewGridColumns.Count > 0 && vm.PreviewGridColumns[0].CrmModules.Count > 0);
    }

    /// <summary>
    /// Single throws when no column, or more than one, has that CSV name.
    /// </summary>
    public static ColumnNameSelectable Column(MainWindow window, string csvName) =>
        Vm(window).PreviewGridColumns.Single(x => x.OriginalNameInCsvFile == csvName);

    public static void MapTo(MainWindow window, string csvName, string field) =>
        Column(window, csvName).SelectedFieldNameDataContainer = Column(window, csvName).PossibleFieldNames.First(x => x.DatabaseName == field);
}
