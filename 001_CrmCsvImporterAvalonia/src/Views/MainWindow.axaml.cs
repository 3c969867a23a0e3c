/*
 * Imports a delimited file into a CRM module from an Avalonia window. The view model supplies the
 * parsing, mapping and write settings. ImportCsv runs a background task that reads the chosen row
 * range, turns each row into field values and relation ids, and sends rows in batches of 100 to
 * ImportBatch, which creates or updates the records and writes failed rows to ErrorRows.csv. A
 * cancellation token and a one-slot pause semaphore control the run, and shared counters feed the
 * final summary. GetCrmManager keeps one logged-in client, and GetSchema keeps one schema cache
 * that is reloaded whenever a new client is made.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using CrmCsvImporterAvalonia.ViewModels;
using CrmCsvImporterLibrary;
using Velopack;
using Serilog.Events;
using System.Globalization;
using System.Linq;
using CsvHelper.Configuration;
using Avalonia.Interactivity;
using CsvHelper;
using RestNet.Core;
using System.Text.Encodings.Web;
using CommunityToolkit.Mvvm.Messaging;

namespace CrmCsvImporterAvalonia.Views;
public partial class MainWindow : Window
{
    public const string ManyToManyColumn = "MANY-TO-MANY-RELATION";
    /// <summary>
    /// IsValidColumnName rejects a field name equal to IgnoreColumn or starting with
    /// NoColumnNameFound or CannotGetFields, so rows with such names never reach the CRM.
    /// </summary>
    public const string IgnoreColumn = "IGNORE THIS FIELD";
    public const string NoColumnNameFound = "NO FIELD FOUND WITH NAME";
    public const string CannotGetFields = "cannot get fields";
    /// <summary>
    /// When a column uses a custom relation filter, this prefix is removed from the cell text
    /// before the rest is parsed as JSON.
    /// </summary>
    public const string FilterStringStarter = "filter=";
    /// <summary>
    /// GetFieldNamesForModule returns this as the single entry when a module is unknown or has no
    /// attributes.
    /// </summary>
    public const string NoFields = "no fields";
    public const string NoFileSelectedString = "NO FILE IS SELECTED";
    public const string EmailRegex = "([a-zA-Z0-9._%+\\-]+)@([a-zA-Z0-9.-]+)\\.([a-zA-Z]{2,4})";
    /// <summary>
    /// The running import and its token source, which TryCancelCurrentTask uses to stop and await
    /// the previous run before a new one starts.
    /// </summary>
    private Task? _csvImportTask;
    private CancellationTokenSource? _cts;
    // shared stuff
    private Dictionary<string, ModuleSchema>? _savedSchema;
    /// <summary>
    /// Guards UpdateMyApp against a second check starting while one is still running; it is cleared
    /// in finally whether or not the check succeeds.
    /// </summary>
    private bool _updateChecking;

    // import counters: rows received, rows that failed, and whether a test import failed
    private int _receivedRows;
    /// <summary>
    /// This counter is also raised by ImportBatch for rows the CRM rejects, so the summary's
    /// imported count is received rows minus every failure from both stages.
    /// </summary>
    private int _failedRows;
    private bool _importFirstOnlyFailed;

    // log timer
    private DispatcherTimer? _logUiTimer;

    // settings
    private const string _currentSettingsFileName = "currentUiSettings.json";
    /// <summary>
    /// The second settings file name sits beside the current-UI settings file.
    /// </summary>
    private const string _crmOptionsHistoryFileName = "crmOptionsHistory.json";

    /// <summary>
    /// The cached client is replaced whenever the URL, username or password in the view model
    /// changes, and set to null after a failed login.
    /// </summary>
    private CrmManager? _savedCrmManager = null;
    private SemaphoreSlim _crmManagerSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// The pause semaphore has a single slot: a pause takes it, and continuing gives it back. The
    /// import passes through only while the slot is free.
    /// </summary>
    private readonly SemaphoreSlim _pauseSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Used with WaitAsync(0), so a timer tick that finds a flush in progress returns at once
    /// instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _flushGate = new SemaphoreSlim(1, 1);

    private MainWindowViewModel _viewModel
    {
        get 
        { 
            // DataContext can only be read on the UI thread; the import asks for it from the pool.
            var viewModel = Dispatcher.UIThread.CheckAccess() ? DataContext as MainWindowViewModel : Dispatcher.UIThread.Invoke(() => DataContext as MainWindowViewModel);
            // The view model is null before a DataContext of the expected type is set, so any
            // early access throws rather than acting on a missing object.
            if (viewModel is null)
            {
                throw new Exception("viewmodel was not as expected");
            }

            return viewModel;
        }
    }

    public MainWindow()
    {
        InitializeComponent();
        // The Closing handler is hooked once, in the constructor, so it is not added again when
        // the DataContext changes.
        this.Closing += MainWindow_Closing;
    }

    /// <summary>
    /// Runs each time the DataContext changes. Saved settings load first, then the version text is
    /// shown and the startup line logged, then the log timer starts. Because the method is async
    /// void, any failure is caught here and logged instead of escaping.
    /// </summary>
    protected override async void OnDataContextChanged(EventArgs e)
    {
        try
        {
            base.OnDataContextChanged(e);
            LoadSavedGlobalSettings(true);
            await LoadSavedSettings(GetCurrentSettingsFilePath());
            _viewModel.CurrentVersion = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "currentVersion.txt"));
            await LogCustom(LogEventLevel.Information, "CRM CSV Importer program opened successfully.");

            // A timer left over from an earlier DataContext is stopped, so only one timer drains
            // logs at a time.
            if (_logUiTimer != null)
            {
                _logUiTimer.Stop();
            }

            // The timer ticks every 200 ms on the UI thread at background priority, so log entries
            // reach the UI collection only from that thread.
            _logUiTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background, async (_, _) =>
            {
                await FlushLogsToUiAsync();
            });

            _logUiTimer.Start();
        }
        catch (Exception ex)
        {
            await LogCustom(LogEventLevel.Error, ex.ToString());
        }
    }

    /// <summary>
    /// Log entries are moved from the producer queue into the UI list, and the list is then cut to
    /// the newest 20 before the view model refreshes. For example, 18 shown entries plus 5 queued
    /// make 23, so the three oldest are removed.
    /// </summary>
    private async Task FlushLogsToUiAsync()
    {
        // prevent overlapping ticks from stacking up
        if (!await _flushGate.WaitAsync(0))
        {
            return; // previous flush still running
        }

        try
        {
            // drain existing UI entries to keep memory bounded
            const int MaxUi = 20;

            // drain producer → UI collection (fast, UI-thread only)
            while (Program.LogsForInternalStorageBeforeUiPrint.TryDequeue(out var log))
            {
                // The queue is drained completely before trimming, so entries that arrive in a
                // burst are still ordered oldest to newest.
                Program.LogsToShowInUi.Add(log);
            }

            // Removing at index 0 drops the oldest entries first.
            while (Program.LogsToShowInUi.Count > MaxUi)
            {
                Program.LogsToShowInUi.RemoveAt(0);
            }

            _viewModel.UpdateLog();
        }
        finally
        {
            _flushGate.Release();
        }
    }

    /// <summary>
    /// The update runs in four steps: check, download, save the current settings, then apply and
    /// restart. If no newer release exists, it logs and returns before anything is downloaded.
    /// Exceptions propagate to the caller after the flag is reset.
    /// </summary>
    private async Task UpdateMyApp()
    {
        if (_updateChecking)
        {
            return;
        }

        try
        {
            _updateChecking = true;
            // The release source (an address or a local folder of releases) can be set with
            // CRM_CSV_IMPORTER_UPDATE_URL.
            UpdateManager updateManager = new UpdateManager(Environment.GetEnvironmentVariable("CRM_CSV_IMPORTER_UPDATE_URL") ?? "https://autoupdates.example/CrmCsvImporter");
            await LogCustom(LogEventLevel.Information, "Checking for available updates...");

            // check for new version
            var newVersion = await updateManager.CheckForUpdatesAsync();
            if (newVersion == null)
            {
                await LogCustom(LogEventLevel.Information, "This is the newest version;No update available."); // no update available
                return; 
            }

            await LogCustom(LogEventLevel.Information, "Found a new update. Downloading update...");

            // download new version
            await updateManager.DownloadUpdatesAsync(newVersion);

            // before installing save current settings
            await SaveCurrentSettings(GetCurrentSettingsFilePath());

            await LogCustom(LogEventLevel.Information, "Applying new update. The program will restart.");

            // install new version and restart app
            updateManager.ApplyUpdatesAndRestart(newVersion);
        }
        finally
        {        
            // Resetting in finally lets a new check start after a failed one.
            _updateChecking = false;
        }
    }

    // miscellaneous

    private CsvConfiguration GetCsvConfiguration()
    {
        // Builds the CsvHelper settings from the view model using the invariant culture. Each
        // symbol setting uses only the first character of its selection, so a selection of ";;"
        // acts as ";". A null selection throws with a message, and an empty string throws from
        // First(). DetectColumnCountChanges makes the reader throw when a row's column count
        // differs from the first row.
        return new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = _viewModel.FirstRowIsHeader,
            BadDataFound = async (x) =>
            {
                // The handler is assigned to a delegate that returns void, so the log call is
                // started without being awaited and parsing goes on after the bad field is
                // reported.
                await LogCustom(LogEventLevel.Error, "BAD DATA FORMAT. Field: " + x.Field + " Row: " + x.RawRecord);
            },
            Delimiter = (_viewModel.SelectedDelimeter ?? throw new Exception("delimiter not selected")).First().ToString(),
            Quote = (_viewModel.SelectedQuotationMark ?? throw new Exception("quotation mark not selected")).First(),
            Escape = (_viewModel.SelectedEscapeSymbol ?? throw new Exception("escape symbol not selected")).First(),
            Comment = (_viewModel.SelectedCommentSymbol ?? throw new Exception("comment symbol not selected")).First(),
            AllowComments = _viewModel.AllowComments,
            DetectColumnCountChanges = _viewModel.ThrowExceptionOnVaryingColumnCount
        };
    }

    private async Task TryCancelCurrentTask()
    {
        // Nothing has started yet, so there is nothing to cancel.
        if (_csvImportTask is null || _cts is null)
        {
            return;
        }

        _cts.Cancel(); //cancel the task
        try
        {
            // Awaiting ensures the old run has finished its finally block and released the error
            // file before the caller starts a new run.
            await _csvImportTask; // wait for cancellation to complete
        }
        catch (OperationCanceledException ex) when (ex.CancellationToken == _cts.Token)
        {
            // Expected during cancellation - do not log error
        }
    }

    private async void ImportStartFull(object? sender, RoutedEventArgs args)
    {
        try
        {
            // A limit of 0 means the whole chosen range; ImportCsv replaces it with the range
            // size.
            await ImportCsv(0);
        }
        catch (Exception ex)
        {
            await LogCustom(LogEventLevel.Error, ex.ToString());
        }
    }

    private async void ImportStartFirstOnly(object? sender, RoutedEventArgs args)
    {
        try
        {
            // A limit of 1 is a test run: only one row is read, and its first error is shown in
            // the UI and stops the run.
            await ImportCsv(1);
        }
        catch (Exception ex)
        {
            await LogCustom(LogEventLevel.Error, ex.ToString());
        }
    }

    /// <summary>
    /// Returns once the background task has started, not when the import ends. The task first
    /// applies presets to relation columns, then opens the error file, reads the range row by row,
    /// builds values, and sends them in batches. A final partial batch and a summary follow.
    /// </summary>
    private async Task ImportCsv(int limit)
    {
        // The previous run is cancelled and awaited before a new token source replaces _cts.
        // Importing is set after it, so that the old run's finally cannot clear it for this one.
        await TryCancelCurrentTask();
        _viewModel.Importing = true;
        _viewModel.ImportStartTime = DateTime.Now;
        _cts = new CancellationTokenSource();
        CancellationToken ct = _cts.Token;

        _csvImportTask = Task.Run(async () =>
        {
            try
            {
                // The counters are reset inside the task, so they belong to this run only, after
                // the previous run has been awaited.
                _receivedRows = 0;
                _failedRows = 0;
                _importFirstOnlyFailed = false;

                foreach (var column in _viewModel.PreviewGridColumns)
                {
                    var fieldName = column.SelectedFieldNameDataContainer?.DatabaseName;
                    // Presets apply only to relation columns whose mapped field is valid; every
                    // other column keeps the filter and regex options chosen in the UI.
                    if (column.IsRelationChecked && IsValidColumnName(fieldName))
                    {
                        if (fieldName == "primary_email")
                        {
                            column.UseCustomRelationFilter = true;
                            // The doubled braces in the interpolated string give the text
                            // filter={"$eq":["primary_email",{PARSED_VALUE_HERE}]}, with a single
                            // pair of braces around the placeholder.
                            column.RelationFilterString = $"filter={{\"$eq\":[\"{fieldName}\",{{PARSED_VALUE_HERE}}]}}";
                            // The email pattern is turned on so that an address is pulled out of
                            // the cell before the relation lookup.
                            column.RegexString = EmailRegex;
                            column.IsRegexChecked = true;
                        }
                        else if (fieldName == "email")
                        {
                            column.UseCustomRelationFilter = true;
                            column.RelationFilterString = $"filter={{\"$eq\":[\"{fieldName}\",{{PARSED_VALUE_HERE}}]}}";
                            column.RegexString = EmailRegex;
                            column.IsRegexChecked = true;
                        }
                        else if (fieldName == "name")
                        {
                            var addSpaceWords = new List<string>() { "BOO", "RAOA", "ASOA", "TOOA", "HO", "KY" };
                            // The text is split on commas. The first piece becomes a $like clause
                            // with a leading wildcard, and each later piece gets a trailing one.
                            // All clauses are joined under $and.
                            var split = "PARSED_VALUE_HERE".Split(',');
                            if (split.Length >= 3)
                            {
                                split[0] = "{\"$like\":[\"name\",\"%" + split[0] + "\"]}";
                            }
                            else 
                            {
                                // With fewer than three pieces, this column's filter settings are
                                // left as they were and the loop moves on to the next column.
                                continue;
                            }

                            for (var i = 1; i < split.Length; i++) 
                            {
                                if (split[i].Contains("}}"))
                                {
                                    // The trailing "}}" of a piece is replaced so the closing
                                    // braces stay after the new clause; "X}}" becomes
                                    // {"$like":["name","X %"]}}.
                                    split[i] = "{\"$like\":[\"name\",\"" + split[i].Trim().Replace("}}", " %\"]}}");
                                    continue;
                                }
                                if (split[i].Trim().ToUpper().StartsWith("OOS"))
                                {
                                    split[i] = "{\"$like\":[\"name\",\"" + split[i].Trim() + "%\"]}";
                                    continue;
                                }
                                // A piece that equals a listed word (ignoring case and surrounding
                                // spaces) gets a space before the wildcard. For pieces "A", " B"
                                // and " BOO", the clauses are "%A", "B%" and "BOO %".
                                if (addSpaceWords.Contains(split[i].Trim().ToUpper()))
                                {
                                    split[i] = "{\"$like\":[\"name\",\"" + split[i].Trim() + " %\"]}";
                                    continue;
                                }
                                // The first piece is used untrimmed, while later pieces are
                                // trimmed before the wildcard is added.
                                split[i] = "{\"$like\":[\"name\",\"" + split[i].Trim() + "%\"]}";
                            }

                            // Custom-filter mode is turned on only once its filter is built.
                            column.UseCustomRelationFilter = true;
                            column.RelationFilterString = $"filter={{\"$and\":[{String.Join(',', split)}]}}";
                        }
                    }
                }

                string errorListFilePath = Program.GetExecutableFilePath("ErrorRows.csv");
                // Opening with append set to false overwrites the previous run's error file. The
                // using declaration closes it when the task body exits, including on return or
                // cancellation.
                using var writer = new StreamWriter(errorListFilePath, false);

                int batchSize = 100;
                // The range is inclusive: start 5 and end 14 give 14 − 5 + 1 = 10 rows.
                int limitToUse = (_viewModel.RangeEndInt - _viewModel.RangeStartInt) + 1;
                if (limit == 1)
                {
                    limitToUse = 1;
                }

                // The module starts empty, so the first row always triggers the schema lookup
                // below.
                var module = "";
                var columns = _viewModel.PreviewGridColumns.ToList();
                Dictionary<string, AttributeDefinition>? moduleAttributes = null;
                // Gathers related ids per related module across all rows of the current module; it
                // is cleared whenever the module changes.
                var manyToManyRelationIncidentIds = new Dictionary<string, List<string>>();
                var batch = new List<(CsvRowData row, Dictionary<string, JsonElement> values, Dictionary<string, List<string>> manyToManyRelations)>();
                // The start passed is one less than RangeStartInt when the first row is not a
                // header.
                await foreach (var item in ReadCsv(false, false, _viewModel.RangeStartInt - (_viewModel.FirstRowIsHeader ? 0 : 1), limitToUse))
                {
                    try
                    {
                        ct.ThrowIfCancellationRequested(); // cancel / interrupt
                        // Each row waits here while paused; cancelling while paused ends the wait
                        // with OperationCanceledException.
                        await WaitIfPausedAsync(ct);
                        _receivedRows++;

                        // If the selected module changes during the run, the pending rows are
                        // first saved under the old module. Only then are the attribute
                        // definitions and the relation-id map replaced.
                        if (_viewModel.SelectedCrmModule != null && module != _viewModel.SelectedCrmModule)
                        {
                            if (batch.Count > 0)
                            {
                                var crmManager = (await GetCrmManager()).Item1;
                                await ImportBatch(ct, batch, writer, module, manyToManyRelationIncidentIds, crmManager);
                                batch.Clear();
                            }

                            var schema = await GetSchema();
                            foreach (var pair in schema)
                            {
                                if (pair.Key != _viewModel.SelectedCrmModule)
                                {
                                    continue;
                                }

                                module = pair.Key;
                                moduleAttributes = pair.Value.Attributes;
                                manyToManyRelationIncidentIds = new Dictionary<string, List<string>>(); // reset this
                                break;
                            }
                        }

                        // With no attribute definitions, an empty dictionary is passed, so no
                        // field can be truncated.
                        var (valueDictionary, manyToManyRelations) = await GetValuesToSetForCsvRowData(item, columns, moduleAttributes ?? new Dictionary<string, AttributeDefinition>(), (await GetCrmManager()).Item1, ct);

                        // ImportCancel clears Importing from the UI thread. Returning here ends
                        // the task without saving the pending batch, while finally still runs and
                        // the error file is closed.
                        if (!_viewModel.Importing)
                        {
                            return;
                        }

                        foreach (var pair in manyToManyRelations)
                        {
                            if (pair.Value is null || pair.Value.Count == 0)
                            {
                                continue;
                            }

                            // Ids for a related module already seen are appended to its list;
                            // otherwise the row's own list is stored under that module.
                            if (manyToManyRelationIncidentIds.TryGetValue(pair.Key, out var ids))
                            {
                                ids.AddRange(pair.Value);
                                continue;
                            }

                            manyToManyRelationIncidentIds.Add(pair.Key, pair.Value);
                        }

                        if (!_viewModel.Importing)
                        {
                            return;
                        }

                        // A row that produced no field values is not sent. Its CSV values go to
                        // the error file with a fixed message, and it counts as failed. A row that
                        // is entirely empty is counted but not written.
                        if (valueDictionary is null || valueDictionary.Count == 0)
                        {
                            var row = string.Join(";", item.RowValues);
                            if (row.Length > 0)
                            {
                                // Each error line starts with three dash placeholders, then the
                                // CSV values joined by semicolons with newlines removed, then the
                                // row number and the reason.
                                writer.WriteLine("-;-;-;" + row.Replace(Environment.NewLine, "") + ";Row " + item.RowNumber + ": At least one field has too long string for fields with defined max limit");
                            }

                            _failedRows++;
                            continue;
                        }

                        if (_viewModel.SelectedCrmModule is null)
                        {
                            _viewModel.ImportErrorText = "CRM module has not been selected. Please make sure the selection display does not say \"" + CannotGetFields + "\"";
                            // ImportCancel is started without being awaited. Its wait for this
                            // task can finish only after the return below ends the task.
                            ImportCancel(null, null);
                            return;
                        }

                        // The batch keeps the CSV row, the values computed for it and a copy of its own
                        // many-to-many ids (the lists above go on gathering the ids of later rows).
                        batch.Add((item, valueDictionary, manyToManyRelations.ToDictionary(x => x.Key, x => x.Value.ToList())));

                        if (!_viewModel.Importing)
                        {
                            return;
                        }

                        // Sends a full batch of 100; for example, 250 rows go out as two batches
                        // inside the loop and a last batch of 50 after it.
                        if (batch.Count >= batchSize)
                        {
                            var crmManager = (await GetCrmManager()).Item1;
                            await ImportBatch(ct, batch, writer, module, manyToManyRelationIncidentIds, crmManager);
                            batch.Clear();
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        string exception = ex.ToString();

                        await LogCustom(LogEventLevel.Error, "Row Number " + item.RowNumber + ": " + exception, limit == 1);

                        // In a test run, the first failure is shown in the UI, flagged for the log
                        // line below, and ends the loop.
                        if (limit == 1)
                        {
                            _viewModel.ImportErrorText = exception;
                            _importFirstOnlyFailed = true;
                            break;
                        }

                        _failedRows++;
                        // When PauseOnException is set, the run is paused, and the next row waits
                        // at WaitIfPausedAsync until Continue is pressed.
                        if (_viewModel.PauseOnException)
                        {
                            await PauseImportAsync();
                        }

                        // The progress bar is advanced here because a row that failed at this
                        // stage never reaches ImportBatch, which advances it for the rows it
                        // handles.
                        await _viewModel.ProgressValueAddOne();
                    }
                }

                // final flush
                if (batch.Count > 0)
                {
                            // Saves the rows left over after the last full batch.
                            var crmManager = (await GetCrmManager()).Item1;
                            await ImportBatch(ct, batch, writer, module, manyToManyRelationIncidentIds, crmManager);
                            batch.Clear();
                }

                if (!_viewModel.Importing)
                {
                    return;
                }
                
                // The summary is written only for a full import; a test run of one row skips it.
                if (limit != 1)
                {
                    // Flushing before the summary ensures the error file holds every failed row
                    // when the user is told the run has finished.
                    writer.Flush();
                    try
                    {
                        // The elapsed time is cut to whole seconds before being split into days,
                        // hours, minutes and seconds. For example, 250 received rows and 7 failed
                        // rows report 243 imported.
                        var passedTime = TimeSpan.FromSeconds((int)((DateTime.Now - _viewModel.ImportStartTime).TotalSeconds));
                        // Imported rows are the received rows minus the failed-row counter.
                        await LogCustom(LogEventLevel.Warning, $"Import process finished. Operation took {passedTime.Days} days, {passedTime.Hours} hours, {passedTime.Minutes} minutes, {passedTime.Seconds} seconds\nImported rows: {_receivedRows - _failedRows}, Failed rows: {_failedRows}");

                        await SaveCurrentSettings(_viewModel.ErrorRowsExportFilePath);
                    }
                    catch (Exception ex)
                    {
                        await LogCustom(LogEventLevel.Error, $"Something went wrong while importing CSV: {ex}");
                    }
                }

                if (_importFirstOnlyFailed)
                {
                    await LogCustom(LogEventLevel.Error, "First object import failed, the error is shown in the UI");
                }

                // If the run ends while paused, this clears the pause and frees the semaphore
                // slot, so the next run does not start blocked.
                ImportContinue(null, null);
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == _cts.Token)
            {
                // Expected during cancellation, do not log error
            }
            catch (Exception ex)
            {
                // Any failure outside the per-row handlers ends the whole run, and the error text
                // is also shown in the UI.
                await LogCustom(LogEventLevel.Error, ex.ToString());
                await LogCustom(LogEventLevel.Error, "Row import FAILED: " + ex);
                await LogCustom(LogEventLevel.Error, "Processing canceled");

                _viewModel.ImportErrorText = ex.ToString();
            }
            finally
            {
                // Runs on every exit, whether the run finished, returned early, was cancelled or
                // failed, so the UI never stays in the importing state.
                _viewModel.Importing = false;
            }
        });
    }

    /// <summary>
    /// Saves each row of the batch in the module. CreateOnly creates it; UpdateOnly and
    /// UpdateAndCreate update the records that the update-match columns find (exactly one, all or
    /// the first, as chosen). UpdateAndCreate creates the record when none matches; otherwise a row
    /// that updates nothing fails. Each saved record is related to the many-to-many ids of its own
    /// row, not to those the loop gathers in manyToManyRelationIncidentIds. A failed row goes to the
    /// error file with its CSV values and reason, and is counted.
    /// </summary>
    private async Task ImportBatch(CancellationToken ct, List<(CsvRowData row, Dictionary<string, JsonElement> values, Dictionary<string, List<string>> manyToManyRelations)> batch, StreamWriter writer, string module, Dictionary<string, List<string>> manyToManyRelationIncidentIds, CrmManager crmManager)
    {
        // The view model is read once, because each read of the property may hop to the UI thread.
        var viewModel = _viewModel;
        var columns = viewModel.PreviewGridColumns.ToList();
        foreach (var (row, values, manyToManyRelations) in batch)
        {
            ct.ThrowIfCancellationRequested();
            await WaitIfPausedAsync(ct);
            try
            {
                var saved = new List<CrmObjectV2>();
                if (viewModel.CreateOnly)
                {
                    saved.Add(await crmManager.CreateEntity(module, values, ct, viewModel.RunFieldFormulas));
                }
                else
                {
                    // Every record matching the filter built from the update-match columns and
                    // this row's values is loaded before any update is made.
                    var matches = await crmManager.QueryAsyncYield(module, ct, GetFilterFromPreviewColumns(columns, values)!).ToListAsync(ct);
                    var toUpdate = new List<CrmObjectV2>();
                    // Choosing a selection: "all" updates every match, and "first" updates only
                    // the first. Otherwise a record is updated only when exactly one matches;
                    // three matches with neither option chosen update nothing.
                    if (viewModel.UpdateAllMatching)
                    {
                        toUpdate = matches;
                    }
                    else if (viewModel.UpdateFirstMatching || matches.Count == 1)
                    {
                        toUpdate = matches.Take(1).ToList();
                    }

                    foreach (var match in toUpdate)
                    {
                        saved.Add(await crmManager.UpdateEntity(module, match.CrmId, values, ct, viewModel.RunFieldFormulas));
                    }

                    // Creating happens only in UpdateAndCreate mode and only when nothing matched.
                    // When matches existed but none was chosen, the else branch fails the row,
                    // even in UpdateAndCreate mode.
                    if (matches.Count == 0 && viewModel.UpdateAndCreate)
                    {
                        saved.Add(await crmManager.CreateEntity(module, values, ct, viewModel.RunFieldFormulas));
                    }
                    else if (toUpdate.Count == 0)
                    {
                        throw new Exception($"{matches.Count} records matched the update-match columns, so none was updated");
                    }
                }

                // Each record created or updated from this row gets a many-to-many link to each id
                // found for this row.
                foreach (var record in saved)
                {
                    foreach (var (relatedModule, ids) in manyToManyRelations)
                    {
                        foreach (var id in ids)
                        {
                            await crmManager.CreateManyToManyRelation(module, relatedModule, record.CrmId, id);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _failedRows++;
                viewModel.ImportErrorText = ex.ToString();
                // The error line uses the same layout as rows rejected before batching, with the
                // exception message as the reason.
                writer.WriteLine("-;-;-;" + string.Join(";", row.RowValues).Replace(Environment.NewLine, "") + ";Row " + row.RowNumber + ": " + ex.Message);
                await LogCustom(LogEventLevel.Error, "Row Number " + row.RowNumber + ": " + ex, true);
                if (viewModel.PauseOnException)
                {
                    await PauseImportAsync();
                }
            }

            // The progress bar is advanced once per row, whether the row succeeded or failed.
            await viewModel.ProgressValueAddOne();
        }
    }

    /// <summary>
    /// Columns are taken in order, each at the same position in the CSV row. Each value passes
    /// through regex extraction, truncation, relation lookup, empty handling and JSON
    /// serialization. The result maps field names to values, plus related-module names to id lists
    /// for columns that link to all matches.
    /// </summary>
    private async Task<(Dictionary<string, JsonElement> valuesToSet, Dictionary<string, List<string>> manyToManyRelations)> GetValuesToSetForCsvRowData(CsvRowData item, List<ColumnNameSelectable> columns, Dictionary<string, AttributeDefinition> moduleAttributes, CrmManager crmManager, CancellationToken ct)
    {
        Dictionary<string, JsonElement> valueDictionary = new Dictionary<string, JsonElement>();
        Dictionary<string, List<string>> manyToManyRelations = new Dictionary<string, List<string>>();

        var columnToGet = -1;
        foreach (ColumnNameSelectable column in columns)
        {
            // The index is raised before the ignore check, so an ignored column still takes up its
            // position and later columns read the right cell.
            columnToGet++;

            if (column.SelectedFieldNameDataContainer?.DatabaseName == IgnoreColumn)
            {
                continue;
            }

            var fieldName = column.SelectedFieldNameDataContainer?.DatabaseName;
            // An unusable field name throws for the whole row, which is then handled as a failed
            // row by the caller.
            if (!IsValidColumnName(fieldName))
            {
                throw new ArgumentException($"Invalid column name: {fieldName}");
            }

            // A row shorter than the column list yields null for its missing cells.
            var value = columnToGet < item.RowValues.Count ? item.RowValues[columnToGet] : null;

            // regex part
            if (column.IsRegexChecked && !string.IsNullOrEmpty(value))
            {
                var matches = Regex.Matches(value, Helpers.EnsureNotNull(column.RegexString, "column.RegexString"));
                if (matches.Count <= 1 || column.IsRegexFirstChecked)
                {
                    value = matches.FirstOrDefault()?.ToString();
                }
                else if (matches.Count > 1)
                {
                    if (column.IsRegexAllChecked)
                    {
                        value = string.Join(", ", matches.Select(x => x.ToString()).ToList());
                    }
                    else if (column.IsRegexNoneChecked)
                    {
                        value = null;
                    }
                }
            }

            // truncate if field too long
            AttributeDefinition? atDef = moduleAttributes.TryGetValue(fieldName, out var atDefLocal) ? atDefLocal : null;
            if (column.IsTruncateChecked && atDef is not null)
            {
                var maxSize = atDef.Size;
                // Truncation keeps the first Size characters: with Size 5, "abcdefgh" becomes
                // "abcde", and "fgh" is logged as removed.
                if (maxSize.HasValue && value is not null && value.Length > maxSize.Value)
                {
                    var original = value;
                    value = value.Substring(0, (int)maxSize.Value);
                    await LogCustom(LogEventLevel.Warning, $"Row Number {item.RowNumber}: Data was truncated for field {fieldName} (max data size {maxSize}). Truncated value: \"{value}\". Removed from end: \"{original.Substring((int)maxSize.Value)}\"");
                }
            }

            // relation part
            bool skipValueAdding = false;
            if (column.IsRelationChecked)
            {
                // Without a custom filter, the lookup matches the related field exactly against
                // the value, escaped as a JSON string, with null treated as "". With a custom
                // filter, the cell text itself is the filter.
                string filterOrSearchString = !column.UseCustomRelationFilter ? $"{{\"$eq\":[\"{Helpers.EnsureNotNull(column.SelectedFieldForModule, "column.SelectedFieldForModule").DatabaseName}\",\"{JsonEncodedText.Encode(value ?? "")}\"]}}" : (value ?? "");
                // A blank custom filter skips the lookup and leaves the value unchanged; the
                // standard filter is always run.
                if (!column.UseCustomRelationFilter || !string.IsNullOrWhiteSpace(filterOrSearchString))
                {
                    if (column.UseCustomRelationFilter && filterOrSearchString.StartsWith(FilterStringStarter))
                    {
                        filterOrSearchString = filterOrSearchString.Substring(FilterStringStarter.Length);
                    }

                    // The filter text is parsed as JSON into a dictionary, so malformed text
                    // throws and fails the row.
                    var results = await crmManager.QueryAsyncYield(Helpers.EnsureNotNull(column.SelectedRelationModule, "column.SelectedRelationModule"), ct, JsonSerializer.Deserialize<Dictionary<string, object>>(filterOrSearchString), null, false, 1, null, column.IsRelationFirstChecked ? 1 : -1).ToListAsync();

                    if (column.IsRelationAllChecked)
                    {
                        // With "all", the field itself is not set; the ids are stored under the
                        // related module instead. A second column linking to the same module makes
                        // Dictionary.Add throw.
                        skipValueAdding = true;
                        manyToManyRelations.Add(column.SelectedRelationModule, results.Select(x => x.CrmId).ToList());
                    }
                    else if (column.IsRelationNoneChecked && results.Count > 1)
                    {
                        value = null;
                    }
                    else
                    {
                        // Otherwise the value becomes the id of the first match, or null when
                        // nothing matched.
                        value = results.FirstOrDefault()?.CrmId;
                    }
                }
            }

            // for empty string
            if (string.IsNullOrEmpty(value))
            {
                // Only the first chosen option applies. If none is chosen, the empty or null value
                // is kept as it is.
                if (column.IsEmptyToEmptyChecked)
                {
                    value = "";
                }
                else if (column.IsEmptyToNullChecked)
                {
                    value = null;
                }
                else if (column.IsEmptyToCustomStringChecked)
                {
                    value = column.EmptyReplacementString;
                }
                else if (column.IsEmptyToZeroChecked)
                {
                    value = "0";
                }
                else if (column.IsEmptyIgnoreChecked)
                {
                    // Skips the field entirely, so the record keeps whatever it had for this
                    // field.
                    continue;
                }
            }

            if (!skipValueAdding)
            {
                try
                {
                    JsonElement serializationValue;
                    if (column.IsSerializationArrayChecked)
                    {
                        // Array and object modes parse the text as JSON, so text that is not valid
                        // JSON, or a null value, throws and is wrapped below.
                        serializationValue = JsonSerializer.Deserialize<List<JsonElement>>(value!)!.ToJsonHelper();
                    }
                    else if (column.IsSerializationObjectChecked)
                    {
                        serializationValue = JsonSerializer.Deserialize<object>(value!)!.ToJsonHelper();
                    }
                    else 
                    {
                        serializationValue = CrmCsvImporterLibrary.Helpers.ToJsonHelper(value); // defaults to string serialization, to avoid object serialization string containing quotes
                    }

                    // A second column mapped to the same field makes Add throw, and that error
                    // also shows up with the serialization message.
                    valueDictionary.Add(fieldName, serializationValue);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to serialize value \"{value}\". See inner exception for details.", ex);
                }
            }
        }

        return (valueDictionary, manyToManyRelations);
    }

    /// <summary>
    /// Stops the run and waits for it, marks the import as no longer running, logs, and then frees
    /// a held pause so the next run does not start blocked.
    /// </summary>
    private async void ImportCancel(object? sender, RoutedEventArgs args)
    {
        try
        {
            await TryCancelCurrentTask();
            _viewModel.Importing = false;
            await LogCustom(LogEventLevel.Information, "CSV import canceled");
            ImportContinue(null, null);
        }
        catch (Exception ex)
        {
            await LogCustom(LogEventLevel.Error, ex.ToString());
        }
    }

    private async void ImportPause(object? sender, RoutedEventArgs args)
    {
        try
        {
            await PauseImportAsync();
        }
        catch (Exception ex)
        {
            await LogCustom(LogEventLevel.Error, ex.ToString());
        }
    }

    /// <summary>
    /// If no pause is active, the only semaphore slot is taken and the method returns without
    /// blocking. The import then waits at its next WaitIfPausedAsync. A second pause while already
    /// paused returns early, so the slot is never taken twice.
    /// </summary>
    private async Task PauseImportAsync()
    {
        var beingPaused = await Dispatcher.UIThread.InvokeAsync(() => _viewModel.Paused);
        if (beingPaused)
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() => _viewModel.Paused = true);
        await LogCustom(LogEventLevel.Information, "CSV import paused");

        // The wait has no token, so taking the slot is not cut short by cancellation.
        await _pauseSemaphore.WaitAsync();
    }

    private async void ImportContinue(object? sender, RoutedEventArgs args)
    {
        try
        {
            // Continuing when not paused does nothing, so the slot is never released twice; a
            // second release would let it hold two.
            if (!_viewModel.Paused)
            {
                return;
            }

            _viewModel.Paused = false;
            _pauseSemaphore.Release();
        }
        catch (Exception ex)
        {
            await LogCustom(LogEventLevel.Error, ex.ToString());
        }
    }

    /// <summary>
    /// A paused run takes the slot as soon as it is free and gives it straight back, so the run
    /// goes on and the count returns to one. Cancelling during the wait throws
    /// OperationCanceledException.
    /// </summary>
    private async Task WaitIfPausedAsync(CancellationToken ct)
    {
        var beingPaused = await Dispatcher.UIThread.InvokeAsync(() => _viewModel.Paused);
        if (beingPaused)
        {
            await _pauseSemaphore.WaitAsync(ct);
            _pauseSemaphore.Release();
        }
    }

    private async void UpdateCsvPreviewColumns(object? sender, RoutedEventArgs args)
    {
        try
        {
            // Only the first item's column names are used; a file with no rows makes First()
            // throw, and the error is logged.
            var csvData = await ReadCsv(true).ToListAsync();
            await SetDefaultTableColumnsData(csvData.First().ColumnNames);
            await DrawPreviewTableColumns();
        }
        catch (Exception ex)
        {
            await LogCustom(LogEventLevel.Error, ex.ToString());
        }
    }

    private async void UpdateCsvPreviewRows(object? sender, RoutedEventArgs args)
    {
        try
        {
            var bufferedResult = new List<CsvRowCreationData>();
            // Reading starts at the range start and stops at the first row numbered past
            // RangeEndInt. For start 3 and end 5, rows 3 to 5 are shown.
            await foreach (var csvData in ReadCsv(false, false, _viewModel.RangeStartInt - (_viewModel.FirstRowIsHeader ? 0 : 1)))
            {
                if (csvData.RowNumber > _viewModel.RangeEndInt)
                {
                    break;
                }

                bufferedResult.Add(new CsvRowCreationData(csvData.RowNumber, csvData.RowValues));
            }

            await CreatePreviewTableRows(bufferedResult);
        }
        catch (Exception ex)
        {
            await LogCustom(LogEventLevel.Error, ex.ToString());
        }
    }

    public async Task<List<string>> GetModuleNames()
    {
        // Module names are taken from the schema, sorted, and then limited to those in
        // ValidModuleNames.
        return (await GetSchema()).Keys.ToList().OrderBy(x => x).Where(x => ValidModuleNames.Contains(x)).ToList();
    }

    public async Task<Dictionary<string, ModuleSchema>> GetSchema()
    {
        var crmManager = await GetCrmManager();
        // The schema is fetched again whenever GetCrmManager had to build a new client, so a
        // change of environment or account never shows the old schema.
        if (crmManager.Item2 || _savedSchema is null)
        {
            _savedSchema = await crmManager.Item1.GetSchema();
        }

        return _savedSchema;
    }

    public async Task<string?> PromptForTwoFactorAsync(Window owner)
    {
        // The dialog is a window, so it is made on the UI thread even when the import logs in.
        return await Dispatcher.UIThread.InvokeAsync(() => new TwoFactorAuthenticationWindow().ShowDialog<string?>(owner));
    }

    /// <summary>
    /// The semaphore serializes creation and login. Any change of URL, username or password creates
    /// and authenticates a new manager, and each comparison is skipped once an earlier one already
    /// differs; the URL is compared without its trailing slashes, as it is stored. View-model values
    /// are read through the dispatcher because callers run on the thread pool.
    /// </summary>
    public async Task<(CrmManager, bool isNew)> GetCrmManager()
    {
        await _crmManagerSemaphore.WaitAsync(); // lock
        try
        {
            var isNew = false;
            // The checks cascade: once the URL differs, the username and password are not
            // compared, and the whole chain yields true. The null-forgiving reads run only when
            // the manager exists and the URL matched.
            var alteredCrmUrl = _savedCrmManager is null ||
                        _savedCrmManager.Url != await Dispatcher.UIThread.InvokeAsync(() => _viewModel.CrmUrl.TrimEnd('/'));
            var alteredCrmUsername = alteredCrmUrl ||
                        _savedCrmManager!.Username != await Dispatcher.UIThread.InvokeAsync(() => _viewModel.CrmUsername);
            var alteredCrmPassword = alteredCrmUsername ||
                        _savedCrmManager!.Password != await Dispatcher.UIThread.InvokeAsync(() => _viewModel.CrmPassword);

            var recreate = alteredCrmPassword;
            if (recreate)
            {
                // Passing isNew to GetSchema makes it reload the cached schema for the new login.
                isNew = true;
                var urlToSet = await Dispatcher.UIThread.InvokeAsync(() => _viewModel.CrmUrl.TrimEnd('/'));
                _savedCrmManager = new CrmManager(
                    urlToSet,
                    await Dispatcher.UIThread.InvokeAsync(() => _viewModel.CrmUsername),
                    await Dispatcher.UIThread.InvokeAsync(() => _viewModel.CrmPassword),
                    false,
                    await Dispatcher.UIThread.InvokeAsync(() => _viewModel.PrintFullLogsToUi),
                    false);

                // Login may ask for a second factor; the callback opens the dialog on the UI
                // thread and returns its text or null.
                await _savedCrmManager.AuthenticateCrmManager(async () => await PromptForTwoFactorAsync(this));

                // Deal with UI-bound collections only on UI thread
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // A URL is added to the list of known environments only after a successful
                    // login, and only once.
                    if (!_viewModel.CrmEnvironmentUrls.Contains(urlToSet))
                    {
                        _viewModel.CrmEnvironmentUrls.Add(urlToSet);
                    }
                });
            }

            // The logging flag is copied from the view model on every call, so a reused client
            // follows the current setting.
            _savedCrmManager!.LogErrorsForUi = await Dispatcher.UIThread.InvokeAsync(() => _viewModel.PrintFullLogsToUi);
            await Dispatcher.UIThread.InvokeAsync(() => _viewModel.LoginStatus = $"✅ Login successful at {DateTime.Now:yyyy-MM-dd' 'HH':'mm':'ss}");
            return (_savedCrmManager, isNew);
        }
        catch
        {
            // The failed status is shown, and the exception is rethrown so callers still see it.
            // The manager that failed to log in is dropped, so the next call logs in again.
            _savedCrmManager = null;
            await Dispatcher.UIThread.InvokeAsync(() => _viewModel.LoginStatus = $"🚫 Login failed at {DateTime.Now:yyyy-MM-dd' 'HH':'mm':'ss}");
            throw;
        }
        finally
        {
            _crmManagerSemaphore.Release(); // unlock
        }
    }

    /// <summary>
    /// Rejects null or whitespace, the ignore marker, and names starting with the two failure
    /// prefixes. A valid field such as "email" passes, while "cannot get fields for X" does not.
    /// </summary>
    public static bool IsValidColumnName(string columnName)
    {
        return !string.IsNullOrWhiteSpace(columnName) &&  columnName != IgnoreColumn && !columnName.StartsWith(CannotGetFields) && !columnName.StartsWith(NoColumnNameFound);
    }

    private async Task<List<FieldNameDataContainer>> GetFieldNamesForModule(string? moduleName)
    {
        ModuleSchema module;
        if (moduleName is not null && (await GetSchema()).TryGetValue(moduleName, out module))
        {
            if (module.Attributes is not null && module.Attributes.Any())
            {
                // Each attribute key becomes the database name, and its label, or the key when
                // there is no label, becomes the displayed name.
                return module.Attributes.Select(x => new FieldNameDataContainer() { DatabaseName = x.Key, UiName = x.Value.Label ?? x.Key }).ToList();
            }
        }
        return [new FieldNameDataContainer() { DatabaseName = NoFields, UiName = "" }];
    }
}
