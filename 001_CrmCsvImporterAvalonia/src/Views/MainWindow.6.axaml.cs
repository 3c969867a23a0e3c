using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Collections;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CrmCsvImporterAvalonia.ViewModels;
using CrmCsvImporterLibrary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace CrmCsvImporterAvalonia.Views;

public partial class MainWindow : Window
{
    private async Task Import(int limit, CancellationToken ct)
    {
        try
        {
            await LogCustom(Serilog.Events.LogEventLevel.Information, "CSV import started");

            var managerIsNew = await GetCrmManager();
            CrmManager crmManager = managerIsNew.crmManager;

            // allow getting used modules from schema
            Dictionary<string, ModuleSchema> schema = (await GetSchema()).EnsureNotNull("await GetSchema()");

            // allow commms from the async enumerable loop to the UI
            List<ColumnNameSelectable> columns = 
                (await Dispatcher.UIThread.InvokeAsync(() => _viewModel.PreviewGridColumns.ToList()))
                .EnsureNotNull("await Dispatcher.UIThread.InvokeAsync(() => _viewModel.PreviewGridColumns.ToList())");

            // Every option is read once on the UI thread before the loop, so the parallel row
            // bodies never touch view model properties.
            bool hasHeader = await Dispatcher.UIThread.InvokeAsync(() => _viewModel.HasHeader);
            string selectedModule = (await Dispatcher.UIThread.InvokeAsync(() => _viewModel.SelectedCrmModule))
                .EnsureNotNull("await Dispatcher.UIThread.InvokeAsync(() => _viewModel.SelectedCrmModule)");
            // Throws KeyNotFoundException if the selected module is missing from the schema; the
            // catch below logs it and no rows are imported.
            Dictionary<string, AttributeDefinition> moduleAttributes = 
                schema[selectedModule.EnsureNotNull()]
                .Attributes.EnsureNotNull(
                    "schema[selectedModule.EnsureNotNull()].Attributes");

            bool pauseOnException = await Dispatcher.UIThread.InvokeAsync(() => _viewModel.PauseOnException);
            bool updateOnly = await Dispatcher.UIThread.InvokeAsync(() => _viewModel.UpdateOnly);
            bool createOnly = await Dispatcher.UIThread.InvokeAsync(() => _viewModel.CreateOnly);
            bool updateAndCreate = await Dispatcher.UIThread.InvokeAsync(() => _viewModel.UpdateAndCreate);
            bool updateNone = await Dispatcher.UIThread.InvokeAsync(() => _viewModel.BindUpdateNone);
            bool updateAll = await Dispatcher.UIThread.InvokeAsync(() => _viewModel.UpdateAll);
            bool updateFirst = await Dispatcher.UIThread.InvokeAsync(() => _viewModel.UpdateFirst);
            bool updateLast = await Dispatcher.UIThread.InvokeAsync(() => _viewModel.UpdateLast);
            bool runFormulas = await Dispatcher.UIThread.InvokeAsync(() => _viewModel.BindRunFormulas);

            // allow commms from the async enumerable loop to the progress bar in the UI
            int totalCsvRows = await GetCsvRowCount(hasHeader);
            int rowsHandled = 0;
            float latestReportedPortion = 0;

            // one error only in the whole import to post on the screen, don't append
            bool oneErrorMessagePrinted = false;

            // Skips one record when the file has a header, so the header is never imported as
            // data; the limit caps how many rows are read. Up to 20 rows are handled at once, in
            // no fixed order.
            await Parallel.ForEachAsync(ReadCsv(noHeaderRecord: false, dryRun: false, hasHeader ? 1 : 0, limit),
                new ParallelOptions { MaxDegreeOfParallelism = 20, CancellationToken = ct },
                async (item, ct) =>
            {
                Dictionary<string, JsonElement> createCrmUpdate;
                Dictionary<string, List<string>> setBasedOnName;

                (createCrmUpdate, setBasedOnName) = await CrmManager.GetCreateJsonFromRow(item.Data,
                    runFormulas,
                    columns.Select(i => i.SelectedFieldNameDataContainer.EnsureNotNull("i.SelectedFieldNameDataContainer")).ToList(),
                    moduleAttributes,
                    selectedModule.EnsureNotNull());

                // Checked only after the row has been converted, so a cancelled row still does its
                // conversion work. The return ends this row only; ForEachAsync then throws
                // OperationCanceledException, which the catch below logs as an error.
                if (ct.IsCancellationRequested)
                {
                    await LogCustom(Serilog.Events.LogEventLevel.Error,
                        $"CSV import loop task cancellation was requested");
                    return;
                }
            });

            await LogCustom(Serilog.Events.LogEventLevel.Information, "CSV import finished");
         }
        catch (Exception ex)
        {
            // The full exception text is logged, including its stack trace.
            await LogCustom(Serilog.Events.LogEventLevel.Error, $"CSV import task encountered an exception: {ex}");
        }
        finally
        {
            // design choice - we want to have an indication of task ending - the tasks not awaited will continue to LRO check 
            // regardless of the UI progress control
            await Dispatcher.UIThread.InvokeAsync(() => _viewModel.IsImportInProgress = false);

            // Runs in the finally block after the progress flag is cleared, so the user gets a
            // result report whether the import finished, failed or was cancelled.
            await Dispatcher.UIThread.InvokeAsync(async () => _ = await InformUserOnResult());
        }
    }
}
