/*
 * Turns the loaded CSV rows into CRM records and sends them to the CRM, reading and writing the
 * shared view model throughout. A local routine parses the file, settles each row's id by the
 * chosen matching mode, creates placeholder related records when a looked-up id is absent,
 * evaluates formula columns and stores the result as the records to create. Each pass of the outer
 * loop first runs that routine when CanSave or CanRestart is set. It then picks the skipped or
 * erred rows, sends each row to the CRM in its own task under a semaphore, and totals the outcome
 * for the log and notifications. The pass ends by handing the skipped rows and SaveFile to
 * Common.ValidateSkippedRows, and the loop repeats while CanRestart is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CrmCsvImporterAvalonia.ViewModels;
using CrmCsvImporterLibrary;
using Timer = System.Threading.Timer;
using File = System.IO.File;
using Avalonia.Platform;
using System.Threading.Tasks;
using Avalonia.Threading;
using System.Buffers;
using System.Dynamic;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

namespace CrmCsvImporterAvalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both exits return true. A failed CRM login, a row error while PauseOnException is set, a
    /// failed schema fetch or a failed placeholder creation end the method by exception instead.
    /// </summary>
    private async Task<bool> ValidateAsync()
    {
        // Caps the passes: it drops by one at the start of each pass and the loop goes on only
        // while it is at least 0, so from 100 at most 101 passes run (pass 101 leaves it at -1).
        int limit = 100;
        // A token that never cancels; it is passed to the file parse and to the row tasks, so
        // neither can be stopped through it.
        CancellationToken ct = CancellationToken.None;

        // Each getter reads the view model when it is called, not when it is made, so a value
        // changed in the window between awaits is seen by the next call.
        Func<List<ColumnNameSelectable>> fetchPreviewGridColumns = () => _viewModel.PreviewGridColumns.ToList();

        Func<bool> getFirstRowIsHeader = () => _viewModel.FirstRowIsHeader;

        Func<string> getSelectedCrmModule = () => _viewModel.SelectedCrmModule;

        Func<bool> getPauseOnException = () => _viewModel.PauseOnException;

        Func<bool> getUpdateOnly = () => _viewModel.UpdateOnly;

        Func<bool> getCreateOnly = () => _viewModel.CreateOnly;

        Func<bool> getUpdateAndCreate = () => _viewModel.UpdateAndCreate;

        Func<bool> getUpdateIfExactlyOneMatching = () => _viewModel.UpdateIfExactlyOneMatching;

        Func<bool> getUpdateAllMatching = () => _viewModel.UpdateAllMatching;

        Func<bool> getUpdateFirstMatching = () => _viewModel.UpdateFirstMatching;

        Func<bool> getRunFieldFormulas = () => _viewModel.RunFieldFormulas;

        // Sets Importing to false and returns false, the assigned value, each time it is called.
        Func<bool> importingFalse = () => _viewModel.Importing = false;

        // Rebuilds the records to create from the file: it caches the schema of each relation
        // module that may need placeholder records, parses every row, applies the id and matching
        // rules, and stores the collected bag in RecordsToCreate. A row error with
        // PauseOnException set, a schema fetch failure or a failed placeholder creation ends it
        // with an exception, leaving RecordsToCreate unchanged.
        async Task LoadProgressDataSave()
        {
            // Create CRM manager to fetch module schemas
            var (crm, _) = await Common.CreateCrmManagerAsync();
            // Holds one schema per relation module, keyed by module name; the placeholder step and
            // the matching helpers below read it.
            var moduleSchemas = new Dictionary<string, ModuleSchema>();

            foreach (var col in _viewModel.PreviewGridColumns)
            {
                if (col.CreateDummyDataIfIdNotFound && !string.IsNullOrEmpty(col.SelectedRelationModule))
                {
                    // Several columns can point at the same module; the first fetch is reused, so
                    // each module is asked for only once.
                    if (moduleSchemas.ContainsKey(col.SelectedRelationModule))
                        continue;

                    var moduleFieldsResponse = await crm.GetModuleFields(col.SelectedRelationModule);

                    // A schema is needed to build placeholders, so the whole load stops: Importing
                    // is cleared, CriticalError is set and the exception leaves ValidateAsync.
                    if (moduleFieldsResponse.Success == false)
                    {
                        _viewModel.AddLogPaneText("Error", "Could not get module fields for module " + col.SelectedRelationModule);
                        _viewModel.Importing = false;
                        _viewModel.CriticalError = true;
                        throw new ImportException("Error Importing",
                            $"Could not get module fields for module {col.SelectedRelationModule} because of the following error: {moduleFieldsResponse.Message}");
                    }

                    // The null-forgiving operator relies on a successful response carrying a
                    // schema.
                    moduleSchemas.Add(col.SelectedRelationModule, moduleFieldsResponse.ModuleSchema!);
                }
            }

            // Header names line up with PreviewGridColumns by position; the placeholder step reads
            // defaultHeaders[index] for column index.
            var defaultHeaders = await Common.GetDefaultHeaders(crm, fetchPreviewGridColumns(), getFirstRowIsHeader(),
                getSelectedCrmModule());
            // A thread-safe bag whose order is not kept, so records later leave it in no fixed row
            // order.
            var recordsToCreate = new ConcurrentBag<CrmObjectV2>();

            await foreach (var result in crm.ParseDataWithProgress(_viewModel.File, defaultHeaders, getFirstRowIsHeader(), ct))
            {
                // With PauseOnException set and no critical error yet, the first row error is
                // logged with its line and rethrown, stopping the load; otherwise errors are only
                // logged and the row is still processed.
                if (getPauseOnException() && result.Exception is not null && _viewModel.CriticalError is false)
                {
                    _viewModel.AddLogPaneText("Error", result.Exception + $" on line {result.Index}");
                    throw result.Exception;
                }
                else if (result.Exception is not null)
                {
                    _viewModel.AddLogPaneText("Error", result.Exception + $" on line {result.Index}");
                }

                var record = result.Record;
                // A row that already carries an id is handled here unless UpdateOnly is set: in
                // create-only mode it is dropped, otherwise its id is cleared through reflection.
                if (record?["id"] is not null && getUpdateOnly() is false)
                {
                    if (getCreateOnly() is false)
                        record.GetType().GetProperty("id")?.SetValue(record, null);
                    else
                        continue;
                }

                // Check if any columns have "CreateDummyDataIfIdNotFound" set
                for (var index = 0; index < _viewModel.PreviewGridColumns.Count; index++)
                {
                    // Only rows that parsed into a record can hold relation ids to check.
                    if (result.Record is null)
                        continue;

                    var col = _viewModel.PreviewGridColumns[index];
                    // For a flagged column the cell value is taken as a relation id; a missing
                    // value skips the column.
                    if (col.CreateDummyDataIfIdNotFound && record is not null)
                    {
                        // Get the value of the column
                        record.TryGetPropertyValue(defaultHeaders[index], out var relationIdValue);

                        if (relationIdValue is null)
                            continue;

                        // Fetch the record from the relation module
                        var getRelationRecordResponce =
                            await crm.ApiClient.GetRecordAsync(relationIdValue.ToString(), col.SelectedRelationModule);

                        // A successful lookup means the related record exists, so no placeholder
                        // is made.
                        if (getRelationRecordResponce.Success is true)
                            continue;

                        // Create dummy data for the related record
                        CrmObjectV2? dummyRecord = null;
                        // Only the cached schema of this column's relation module is used; it goes
                        // through Common.FilterOutReadOnlyFieldsAndFormulas before dummy values
                        // are generated from it.
                        foreach (var (moduleName, values) in moduleSchemas)
                        {
                            if(moduleName != col.SelectedRelationModule)
                                continue;

                            var dummyRecordGoodFields = await Common.FilterOutReadOnlyFieldsAndFormulas(
                                moduleName,
                                values,
                                crm, col.SelectedRelationModule);

                            // Keeps the first record that CreateDummyData returns.
                            dummyRecord = crm.CreateDummyData(dummyRecordGoodFields, values, out _, 0)[0];

                            // The placeholder takes the missing relation id as both its id and
                            // Name, so the row's reference resolves once it is created.
                            dummyRecord.Model["id"] = relationIdValue.ToString();
                            dummyRecord.Model["Name"] = relationIdValue.ToString();
                        }

                        var result2 = await crm.ApiClient.CreateRecordAsync(relationIdValue.ToString(),
                            col.SelectedRelationModule, dummyRecord!.Model);

                        // A failed placeholder stops the whole load with an exception.
                        if (result2.Success is false)
                        {
                            throw new Exception("Could not create dummy data for related record");
                        }
                    }
                }

                // In exactly-one mode a failed lookup drops the row, no match logs an error and
                // drops it, and a single match gives the row that id before it goes on to
                // formulas.
                switch (getUpdateIfExactlyOneMatching())
                {
                    case true:
                        var (success, id) = await Common.HandleUpdateIfExactlyOneMatching(defaultHeaders, record!, crm, getSelectedCrmModule());
                        if (success is false)
                            continue;

                        if (id is null)
                        {
                            _viewModel.AddLogPaneText("Error", $"No update record found for line {result.Index}");
                            continue;
                        }

                        // The record goes on to the formulas and is added once, at the end.
                        record.GetType()
                            .GetProperty("id")?
                            .SetValue(record, id);
                        break;
                    case false:
                        break;
                }

                // In all-matching mode every true path ends the row with continue, so these rows
                // skip the formula step and the final add below.
                switch (getUpdateAllMatching())
                {
                    case true:
                        var (success, idList) = await Common.HandleUpdateAllMatching(defaultHeaders, record!, crm, moduleSchemas, getSelectedCrmModule());
                        if (success is false)
                            continue;

                        // Since && binds tighter than ||, this reads: list is null, or list is
                        // empty with CreateOnly off. A null list always ends here.
                        if (idList is null || idList.Count == 0 && getCreateOnly() is false)
                        {
                            _viewModel.AddLogPaneText("Error", $"No update record found for line {result.Index}");
                            continue;
                        }

                        // Reached only with an empty list and CreateOnly on: the row is queued as
                        // a new record without an id.
                        if (idList is null || idList.Count == 0 && getCreateOnly() is true)
                        {
                            record.GetType()
                                .GetProperty("id")?
                                .SetValue(record, null);
                            recordsToCreate.Add(record);
                            continue;
                        }

                        // The copy is a JSON serialize-deserialize round trip; for example three
                        // matching ids queue three records, none of them the original row.
                        foreach (var id2 in idList)
                        {
                            // Each matching id gets a copy of its own, so the ids are not overwritten.
                            var newRecord = JsonSerializer.Deserialize<CrmObjectV2>(JsonSerializer.Serialize(record));

                            if (newRecord is not null)
                            {
                                newRecord.GetType()
                                    .GetProperty("id")?
                                    .SetValue(newRecord, id2);

                                recordsToCreate.Add(newRecord);
                            }
                        }

                        continue;
                    case false:
                        break;
                }

                // First-matching mode works like exactly-one mode, except that with no match and
                // CreateOnly on, the row is queued without an id and skips formulas.
                switch (getUpdateFirstMatching())
                {
                    case true:
                        var (success, id) = await Common.HandleUpdateFirstMatching(defaultHeaders, record!, crm, moduleSchemas, getSelectedCrmModule());
                        if (success is false)
                            continue;

                        if (id is null && getCreateOnly() is false)
                        {
                            _viewModel.AddLogPaneText("Error", $"No update record found for line {result.Index}");
                            continue;
                        }

                        if (id is null && getCreateOnly() is true)
                        {
                            record.GetType().GetProperty("id")?.SetValue(record, null);
                            recordsToCreate.Add(record);
                            continue;
                        }

                        // The record goes on to the formulas and is added once, at the end.
                        record.GetType()
                            .GetProperty("id")?
                            .SetValue(record, id);
                        break;
                    case false:
                        break;
                }

                // The earlier all-matching block ends every true path with continue, so this
                // block's true case runs only if the flag reads true here after reading false
                // above; its steps are the same.
                switch (getUpdateAllMatching())
                {
                    case true:
                        var (success, idList) = await Common.HandleUpdateAllMatching(defaultHeaders, record!, crm, moduleSchemas, getSelectedCrmModule());
                        if (success is false)
                            continue;

                        if (idList is null || idList.Count == 0 && getCreateOnly() is false)
                        {
                            _viewModel.AddLogPaneText("Error", $"No update record found for line {result.Index}");
                            continue;
                        }

                        if (idList is null || idList.Count == 0 && getCreateOnly() is true)
                        {
                            record.GetType()
                                .GetProperty("id")?
                                .SetValue(record, null);
                            recordsToCreate.Add(record);
                            continue;
                        }

                        foreach (var id2 in idList)
                        {
                            // Each matching id gets a copy of its own, so the ids are not overwritten.
                            var newRecord = JsonSerializer.Deserialize<CrmObjectV2>(JsonSerializer.Serialize(record));

                            if (newRecord is not null)
                            {
                                newRecord.GetType()
                                    .GetProperty("id")?
                                    .SetValue(newRecord, id2);

                                recordsToCreate.Add(newRecord);
                            }
                        }

                        continue;
                    case false:
                        break;
                }

                // Each property whose name ends in -EXECUTE-FORMULA holds a formula; its evaluated
                // value goes to the property with that suffix removed, so "Total-EXECUTE-FORMULA"
                // writes "Total", and the formula property is taken out.
                if (getRunFieldFormulas())
                {
                    try
                    {
                        foreach (var (property, value2) in record!)
                        {

                            if (property.EndsWith("-EXECUTE-FORMULA"))
                            {
                                try
                                {
                                    var formulaResponse = await crm.EvaluateFormula(value2.GetString()!);

                                    if (formulaResponse.Success)
                                    {
                                        record[property.Replace("-EXECUTE-FORMULA", "")] = formulaResponse.ViewRecordValue;

                                        record!.TryRemoveFromObject(property);
                                    }
                                    else
                                    {
                                        // A formula the CRM rejects leaves the target property as
                                        // an empty string rather than absent.
                                        record[property.Replace("-EXECUTE-FORMULA", "")] = "";

                                        record!.TryRemoveFromObject(property);
                                    }

                                    if (property.EndsWith("-EXECUTE-FORMULA-IF-BLANK"))
                                    {
                                        if (record.TryGetPropertyValue(
                                            property.Replace("-EXECUTE-FORMULA-IF-BLANK", ""), out var value))
                                        {
                                            if (value?.ToString() != "")
                                            {
                                                record![property.Replace("-EXECUTE-FORMULA-IF-BLANK", "")] = value;
                                            }
                                            else
                                            {
                                                var blankFormulaResponse = await crm.EvaluateFormula(value!.ToString()!);

                                                if (blankFormulaResponse.Success)
                                                {
                                                    record![property.Replace("-EXECUTE-FORMULA-IF-BLANK", "")] =
                                                        blankFormulaResponse.ViewRecordValue;
                                                }
                                                else
                                                {
                                                    record![property.Replace("-EXECUTE-FORMULA-IF-BLANK", "")] = "";
                                                }
                                            }
                                        }

                                        record!.TryRemoveFromObject(property);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // An error in one formula is rewrapped with the formula text
                                    // and caught by the outer handler, which ends formula work for
                                    // this row.
                                    _viewModel.Importing = false;
                                    throw new ImportException("Error Importing", $"Could not execute formula {value2} because of the following error: {e.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Formula errors are only logged here; the row still reaches the add below
                        // with whatever formulas ran before the error.
                        _viewModel.AddLogPaneText("Error", $"Could not execute formula {result.Record?["id"]} because of the following error: {e.Message}");
                    }
                }

                // Every row that was neither dropped nor queued above is queued here once.
                recordsToCreate.Add(record);
            }

            // The with-expression copies RecordsToCreate with only Records replaced, keeping its
            // other values such as FileName.
            _viewModel.RecordsToCreate = _viewModel.RecordsToCreate with { Records = recordsToCreate };
        }

        // Each pass works on the rows left from the last: the skipped set is trimmed as rows
        // succeed, and ValidateSkippedRows runs at the end of every pass.
        do
        {
            limit -= 1;
            // CanSave reloads the file and makes every collected record the skipped set, with an
            // empty erred set, so the pass below sends all of them.
            switch (_viewModel.CanSave)
            {
                case true:
                {
                    _viewModel.AddLogPaneText("Debug", "Loading progress data & saving");

                    await LoadProgressDataSave();

                    // Counters and sets are reset only after the load succeeds; an exception from
                    // it leaves them as they were.
                    _viewModel.SkipCount = 0;

                    _viewModel.FileSkippedRows = _viewModel.RecordsToCreate;
                    _viewModel.FileErredRows = new FileErredRows(new ConcurrentBag<CrmObjectV2>(),
                        new Dictionary<int, string?>());

                    // Cleared so the next pass does not reload unless the flag is set again.
                    _viewModel.CanSave = false;
                    break;
                }
            }

            // CanRestart reloads too, but leaves the skipped and erred sets as they were; clearing
            // it here means the loop repeats only if CanRestart is set true again during the pass.
            switch (_viewModel.CanRestart)
            {
                case true:
                {
                    _viewModel.AddLogPaneText("Debug", "Loading progress data & restarting");
                    await LoadProgressDataSave();

                    _viewModel.CanRestart = false;
                    break;
                }
            }

            _viewModel.AddLogPaneText("Debug", "Verifying data");

            // With neither set built there is nothing to send, and the method returns before
            // contacting the CRM.
            if (_viewModel.FileSkippedRows is
                { Records: null } && _viewModel.FileErredRows is { FailedImports: null })
            {
                _viewModel.AddLogPaneText("Debug", "No records to parse");
                return true;
            }

            // Skipped rows are chosen first; erred rows, when there are any, replace them, so
            // erred rows win when both exist.
            if (_viewModel.FileSkippedRows is { Records.IsEmpty: false })
            {
                _viewModel.RecordsToCreate = _viewModel.FileSkippedRows;
                _viewModel.AddLogPaneText("Debug", "Parsing skipped rows");
            }

            if (_viewModel.FileErredRows is { FailedImports.Count: > 0 })
            {
                _viewModel.RecordsToCreate = _viewModel.FileErredRows;
                _viewModel.AddLogPaneText("Debug", "Parsing erred rows");
            }

            // A fresh CRM manager is made for each pass; an invalid one stops the import with an
            // exception after flagging the error.
            var (crm, crmManagerValid) = await Common.CreateCrmManagerAsync();

            if (crmManagerValid is false)
            {
                _viewModel.Importing = false;
                _viewModel.AddLogPaneText("Error", "Could not validate CRM credentials");
                _viewModel.CriticalError = true;
                throw new ImportException("Error Importing",
                    "Could not validate CRM credentials or the API client is not initialized.\n" +
                    "Please check your credentials and try again.");
            }

            // The Import.Products module uses a fixed pair of header names; every other module
            // takes them from the preview columns.
            var defaultHeaders = getSelectedCrmModule() is "Import.Products"
                ? new[] { "Price Book Name", "Tax Percentage" }
                : await Common.GetDefaultHeaders(crm, fetchPreviewGridColumns(), getFirstRowIsHeader(),
                    getSelectedCrmModule());

            // Shared by the row tasks, so they are changed only through Interlocked.
            var skipCount = 0;
            var failedCount = 0;
            var tasks = new List<Task>();
            // PauseOnException runs rows one at a time; otherwise up to three run at once.
            var maxConcurrency = _viewModel.PauseOnException ? 1 : 3;
            var semaphore = new SemaphoreSlim(maxConcurrency);
            var cancellation = new CancellationTokenSource();
            var skippedRowsGate = new object();

            // A handled row leaves the skipped set. Up to three row tasks do this at once, so the
            // set is replaced under a lock, keeping every other row.
            void RemoveFromSkippedRows(CrmObjectV2 row)
            {
                lock (skippedRowsGate)
                {
                    // ConcurrentBag cannot remove a given item, so a new bag holding every other
                    // row replaces the set; without the lock two tasks could each build from the
                    // old set and one removal would be lost.
                    if (_viewModel.FileSkippedRows.Records is { } rows)
                        _viewModel.FileSkippedRows = _viewModel.FileSkippedRows with { Records = new ConcurrentBag<CrmObjectV2>(rows.Where(x => x != row)) };
                }
            }

            // Records come from the skipped or erred set picked above, or from RecordsToCreate as
            // left by the last load.
            foreach (var record in _viewModel.RecordsToCreate.Records!)
            {
                // Waits for a free slot before starting a row; the slot is given back in the
                // continuation, after the row finishes or fails.
                await semaphore.WaitAsync(cancellation.Token);

                var task = Task.Run(async () =>
                {
                    // The line label defaults to one past the largest column IntValue for the
                    // loaded file; for any other FileName the text from index 3 on is parsed, so
                    // "abc17" gives 17.
                    var line = _viewModel.RecordsToCreate.FileName == _viewModel.File?.Name
                         ? fetchPreviewGridColumns().Max(x => x.IntValue) + 1
                         : int.Parse(_viewModel.RecordsToCreate.FileName[3..]);

                    // A DebugInfo property changes reporting: a non-empty value replaces the line
                    // number, and the row returns its response through HandleResult instead of
                    // only logging it.
                    var debugInfo = record.TryGetProperty("DebugInfo", out var debugInfoValue);

                    // A row without an id, outside UpdateOnly, takes the create path.
                    if (record?["id"] is null && record is not null && getUpdateOnly() is false)
                    {
                        // Call the CreateOnly action
                        if (debugInfo)
                            line = debugInfoValue.ToString() is ""
                                ? line
                                : int.Parse(debugInfoValue.ToString()!);

                        // Active users are fetched only for the Quotes module; other modules pass
                        // an empty list.
                        var usersOfModule = getSelectedCrmModule() is "Quotes" ? await crm.GetUsers("Active") : [];

                        string? matchesFound = null;
                        var createRecord = await Common.HandleNoCrmId(crm, record, defaultHeaders, _viewModel.UploadOption,
                            getSelectedCrmModule(), usersOfModule, removeId: true);

                        // For Import.Products the product handler's outcome replaces the generic
                        // response, wrapped as a 201 response whose details hold the product id.
                        if (getSelectedCrmModule() is "Import.Products")
                        {
                            var createProductId = await CreateOrUpdateProductHandler(record, crm);

                            createRecord = new RecordResponse(createProductId, 201)
                            {
                                InnerDetails =
                                {
                                    ["details"] = new
                                    {
                                        id = createProductId.Value
                                    }
                                }
                            };
                        }

                        if (debugInfo)
                            return HandleResult(createRecord, line, "Create", _viewModel.File, matchesFound);

                        if (createRecord.Success)
                            _viewModel.AddLogPaneText("Information", $"Record {record["Name"]} created successfully");
                        else
                            _viewModel.AddLogPaneText("Error",
                                $"Could not create record {record["Name"]}. Error: {createRecord.Message ?? "Unknown error"}");

                        // Without DebugInfo the result is only logged, so the continuation passes
                        // null on and the summary does not count this row.
                        return null;
                    }

                    // Rows that reach the update paths take their line number from DebugInfo here
                    // as well.
                    if (debugInfo)
                        line = debugInfoValue.ToString() is ""
                            ? line
                            : int.Parse(debugInfoValue.ToString()!);

                    // Check if any column has `CreateDummyDataIfIdNotFound` set
                    if (_viewModel.PreviewGridColumns.Any(x => x.CreateDummyDataIfIdNotFound))
                    {
                        // If the ID is there, we skip
                        var moduleToCheck = _viewModel.PreviewGridColumns
                            .FirstOrDefault(x => x is { CreateDummyDataIfIdNotFound: true, Key: "id" })
                            ?.SelectedRelationModule;

                        // Only the column flagged for placeholders whose Key is id names a module
                        // to check; the row's first value is the id looked up there.
                        if (moduleToCheck is not null)
                        {
                            // When that first value is the empty Guid, as text or as a Guid, null
                            // is sent as the id for both the lookup and the create below.
                            var isAllZeros = (record[0] is string strValue &&
                                              Guid.TryParse(strValue, out var guidValue) &&
                                              guidValue == Guid.Empty) ||
                                             (record[0] is Guid guid && guid == Guid.Empty);

                            var statement = isAllZeros
                                ? await crm.ApiClient.GetRecordAsync(null!, moduleToCheck)
                                : await crm.ApiClient.GetRecordAsync(record[0].ToString()!, moduleToCheck);

                            // An existing record means the row is skipped: counted atomically,
                            // logged, published to SkipCount and taken out of the skipped set.
                            if (statement.Success is true)
                            {
                                Interlocked.Increment(ref skipCount);
                                _viewModel.AddLogPaneText("Warning",
                                    $"Record {record[0]} already exists in {getSelectedCrmModule()}, record {record[0]} of {_viewModel.RecordsToCreate.Records.Count}");
                                _viewModel.SkipCount = skipCount;

                                // This row, and no other, leaves the skipped set.
                                RemoveFromSkippedRows(record);
                                return null;
                            }

                            _viewModel.AddLogPaneText("Information",
                                $"Record {record[0]} not found in {moduleToCheck}, creating it...");

                            // The related record is built with only id and Name, both from the
                            // row's first value.
                            var recordToCreate = new CrmObjectV2()
                            {
                                Model =
                                {
                                    ["id"] = isAllZeros ? null! : record[0].ToString(),
                                    ["Name"] = record[0].ToString()!
                                }
                            };

                            Console.WriteLine($"Record to create: {recordToCreate}");

                            var relationRecordCreated = await crm.ApiClient.CreateRecordAsync(
                                isAllZeros ? null! : record[0].ToString(), moduleToCheck, recordToCreate.Model);
                            // If the related record cannot be made, the row stops here and stays
                            // in the skipped set.
                            if (relationRecordCreated.Success is false)
                            {
                                _viewModel.SkipCount = skipCount;
                                _viewModel.AddLogPaneText("Error",
                                    $"Could not create record {record[0]} in {moduleToCheck}. Error: {relationRecordCreated.Message ?? "Unknown error"}");

                                return null;
                            }

                            _viewModel.AddLogPaneText("Information",
                                $"Record {record[0]} created successfully in {moduleToCheck}, record {record[0]} of {_viewModel.RecordsToCreate.Records.Count}");
                        }
                    }

                    // The id is normalized with Common.ExtractRecordId and written back through
                    // reflection; the null-forgiving GetProperty means the record type must have
                    // an id property.
                    record.GetType().GetProperty("id")!
                        .SetValue(record, Common.ExtractRecordId(record["id"].ToString()));

                    // UploadOption picks the send path: UpdateOnly updates through
                    // Common.HandleExistingCrmId, and every other value creates or updates
                    // depending on whether the id already exists.
                    switch (_viewModel.UploadOption)
                    {
                        case "UpdateOnly":
                            var usersOfModule = getSelectedCrmModule() is "Quotes" ? await crm.GetUsers("Active") : [];
                            // The relation modules of all columns that have one are logged and
                            // passed to the update helper.
                            var selectedRelationModules = _viewModel.PreviewGridColumns
                                .Where(x => !string.IsNullOrEmpty(x.SelectedRelationModule))
                                .Select(x => x.SelectedRelationModule)
                                .ToList();
                            _viewModel.AddLogPaneText("Debug",
                                $"Selected relation modules: {string.Join(", ", selectedRelationModules)}");
                            var moduleFields = (await crm.GetModuleFields(getSelectedCrmModule())).ModuleSchema!;
                            // The stored Unit_Price of the existing record is passed on, or an
                            // empty string when there is none.
                            var unitPriceOfProductForProducts =
                                (await crm.GetModuleRecord(record["id"].ToString()!, getSelectedCrmModule()))
                                .Item2?.Model["Unit_Price"];
                            _viewModel.AddLogPaneText("Verbose",
                                $"Unit price of product: {unitPriceOfProductForProducts}");
                            var updateRecord = await Common.HandleExistingCrmId(crm, record, defaultHeaders,
                                getSelectedCrmModule(), usersOfModule, selectedRelationModules!, moduleFields,
                                unitPriceOfProductForProducts ?? "");

                            // With DebugInfo the row's AdditionalData travels with the response to
                            // HandleResult.
                            if (debugInfo)
                                return HandleResult(updateRecord, line, "Update", _viewModel.File,
                                    record["AdditionalData"]?.ToString());

                            if (updateRecord.Success)
                                _viewModel.AddLogPaneText("Information",
                                    $"Record {record["id"]} updated successfully, record {line} of {_viewModel.File?.File.StreamsCount}, record {record["id"]} of {_viewModel.RecordsToCreate.Records.Count}");
                            else
                                _viewModel.AddLogPaneText("Error",
                                    $"Could not update record {record["id"]}. Error: {updateRecord.Message ?? "Unknown error"}, {updateRecord.InnerDetails["message"]}, {updateRecord.TrueApiResponse}, {updateRecord.TrueRawApiResponse}");

                            // This path logs but does not take the row out of the skipped set.
                            return null;
                        default:
                            // Without an id column this path cannot work, so it throws; the
                            // continuation counts that as a failed row.
                            if (_viewModel.PreviewGridColumns.All(x => x.Key != "id"))
                                throw new Exception("No ID column found in CSV file");

                            if (record is null) return null;

                            var getRecordDetailsResponse =
                                await crm.ApiClient.GetRecordAsync(record["id"].ToString()!, getSelectedCrmModule());
                            // A failed lookup leads to a create with the row's id; a successful
                            // one leads to an update.
                            var createOrUpdateRecord = getRecordDetailsResponse.Success is false
                                ? await crm.ApiClient.CreateRecordAsync(record["id"].ToString()!, getSelectedCrmModule(),
                                    record.Model)
                                : await crm.ApiClient.UpdateRecordAsync(record["id"].ToString()!, getSelectedCrmModule(),
                                    record.Model);

                            if (debugInfo)
                                return HandleResult(createOrUpdateRecord, line, "Create or Update", _viewModel.File);

                            if (createOrUpdateRecord.Success)
                            {
                                // Only a success removes the row from the skipped set; failed rows
                                // stay for the next pass.
                                RemoveFromSkippedRows(record);

                                _viewModel.AddLogPaneText("Information",
                                    $"Record {record["id"]} created/updated successfully, record {record["id"]} of {_viewModel.File?.File.StreamsCount}, record {record["id"]} of {_viewModel.RecordsToCreate.Records.Count}");
                            }
                            else
                            {
                                _viewModel.AddLogPaneText("Error",
                                    $"Could not create/update record {record["id"]}. Error: {createOrUpdateRecord.Message ?? "Unknown error"}");
                            }

                            return null;
                    }
                }, ct).ContinueWith(t =>
                {
                    // A fault from the row task is counted atomically and published to
                    // CurrentFailedImports; it does not stop the other rows.
                    if (t.IsFaulted)
                    {
                        if (t.Exception?.InnerException is Exception ex)
                        {
                            Interlocked.Increment(ref failedCount);
                            _viewModel.AddLogPaneText("Error", $"Error processing record: {ex.Message}");
                            _viewModel.CurrentFailedImports = failedCount;
                        }
                    }

                    // Release runs for every row, faulted or not, so a failing row never keeps its
                    // slot and the loop is not blocked.
                    semaphore.Release();

                    // The row's result is handed on, so the summary below can count it.
                    return t.IsCompletedSuccessfully ? t.Result : null;
                }, ct);

                tasks.Add(task);
            }

            // Waits for every continuation, so all counters are final before they are read.
            await Task.WhenAll(tasks);

            // Clear the numbers

            _viewModel.SkipCount = 0;
            // Both live counters are zeroed; skipCount and failedCount keep their totals for the
            // messages below.
            _viewModel.CurrentFailedImports = 0;


            #region Import Completed Notification

            // Collects failed responses whose details are a JSON element, paired with the
            // display_value of its first item.
            List<(string, RecordResponse)> errors = [];

            // Only tasks that returned a response count; rows that returned null after logging are
            // left out of both totals.
            foreach (var response in tasks.Where(x => x is Task<RecordResponse> task &&
                                                      task.Result?.Success is false).Cast<Task<RecordResponse>>())
            {
                // Every task is already complete, so awaiting just reads its result.
                var result = await response;

                switch (result.InnerDetails["details"])
                {
                    case JsonElement details:
                        errors.Add((details[0].GetProperty("display_value").GetString()!,
                            result));
                        break;
                }
            }

            // A display_value that parses to a number in this list counts as a known error; the
            // rest are reported as unknown.
            int[] knownErrors =
            [
                9998, // Failure to take action
            ];

            (string, RecordResponse)[] otherErrors =
            [
                ..errors.Where(x => !knownErrors.Contains(int.Parse(x.Item1)))
            ];

            // Counts responses marked successful; the count is taken again for each message that
            // uses it.
            var processedRecords = tasks.Where(x => x is Task<RecordResponse> task &&
                                                    task.Result?.Success is true);

            _viewModel.AddLogPaneText("Information",
                $"Import completed, processed {processedRecords.Count()} records successfully, {errors.Count} records failed out of {_viewModel.RecordsToCreate.Records.Count} skipped rows, with {otherErrors.Length} unknown errors");

            // Importing is cleared before the notifications are awaited.
            _viewModel.Importing = false;

            // NotifyAfter above 0 sends the summary notification; above 1 it also sends the longer
            // one with the failure counts.
            if (_viewModel.PrimarySettings.Import.NotifyAfter > 0)
            {
                await MainNotification(
                    $"Import completed, processed {processedRecords.Count()} records successfully, skipped {skipCount} records that already exist, failed to process {errors.Count} records, with {otherErrors.Length} unknown errors and do not exist or could not be resolved as duplicates");

                if (_viewModel.PrimarySettings.Import.NotifyAfter > 1)
                    await _viewModel.TalkativeNotification(
                        $"{skipCount} records skipped due to already existing, {failedCount} records failed to process, {errors.Count} records failed out of {_viewModel.RecordsToCreate.Records.Count} skipped rows, with {otherErrors.Length} unknown errors and do not exist or could not be resolved as duplicates");
            }

            #endregion

            // Each pass ends by passing the skipped set, the headers, two of the getters and
            // SaveFile to Common.ValidateSkippedRows.
            await Common.ValidateSkippedRows(_viewModel.FileSkippedRows, defaultHeaders, fetchPreviewGridColumns,
                getFirstRowIsHeader, SaveFile);
        } while ((bool)_viewModel.CanRestart && limit >= 0);

        // Reached after the last pass, including when the limit ends the loop.
        return true;
    }
}
