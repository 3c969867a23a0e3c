using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using CrmCsvImporterAvalonia.Views;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Velopack;

namespace CrmCsvImporterAvalonia;

public static class Program
{
    /// <summary>
    /// Lines of events marked ShowInUi, queued from any thread until the window's timer moves them
    /// into LogsToShowInUi on the UI thread.
    /// </summary>
    public static readonly ConcurrentQueue<string> LogsForInternalStorageBeforeUiPrint = new();
    public static readonly List<string> LogsToShowInUi = [];

    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack handles its install, update and uninstall hooks first, and may exit here.
        VelopackApp.Build().Run();

        SetUpLogging();

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Every event goes to a daily file in the log folder; events marked ShowInUi also go to the
    /// window's log box.
    /// </summary>
    public static void SetUpLogging()
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(MainWindow.GetLogFolderPath(), "log-.txt"), rollingInterval: RollingInterval.Day)
            .WriteTo.Sink(new UiLogSink())
            .CreateLogger();
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();

    public static string GetExecutableFilePath(string fileName) => Path.Combine(AppContext.BaseDirectory, fileName);

    private sealed class UiLogSink : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            if (logEvent.Properties.TryGetValue(nameof(CrmCsvImporterLibrary.Helpers.ShowInUi), out var show) && show is ScalarValue { Value: true })
            {
                LogsForInternalStorageBeforeUiPrint.Enqueue($"{logEvent.Timestamp:yyyy-MM-dd HH:mm:ss} [{logEvent.Level}] {logEvent.RenderMessage()}");
            }
        }
    }
}
