/*
 * Builds and manages the CSV import preview, and saves and loads settings.
 * SetDefaultTableColumnsData turns CSV header names into ColumnNameSelectable entries, each with a
 * preselected CRM field taken from the selected module's schema. DrawPreviewTableColumns then
 * turns those entries into grid columns, and CreatePreviewTableRows supplies rows whose Cells line
 * up with the columns by index. Settings are saved and loaded by reflecting over view-model
 * properties marked with SaveSettingAttribute (per-file) or SaveSettingGlobalAttribute (a fixed
 * file under the app directory). The global file's CrmEnvironmentUrls list is merged with earlier
 * saves.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Diagnostics;
using System.Text.Json;
using CrmCsvImporterAvalonia.ViewModels;
using Serilog.Events;
using Avalonia.Threading;
using CrmCsvImporterLibrary;
using System.Reflection;
using System.Linq;
using System;
using System.IO;
using System.Collections.ObjectModel;
using CsvHelper;
using System.Threading.Tasks;
using System.Collections.Generic;
using Avalonia.Platform.Storage;
using Velopack;
using System.Dynamic;

namespace CrmCsvImporterAvalonia.Views;

public partial class MainWindow : Window
{
  public async Task SetDefaultTableColumnsData(List<string> columns)
  {
    // Every path below fills this list: with real schema fields, or with one placeholder entry
    // whose DatabaseName explains why no fields could be fetched.
    List<FieldNameDataContainer> possibleFields = [];

    if (!string.IsNullOrEmpty(_viewModel.SelectedCrmModule))
    {
      try
      {
        ModuleSchema moduleSchema;
        var moduleNamesAndSchemas = await GetSchema();

        if (
          moduleNamesAndSchemas.TryGetValue(_viewModel.SelectedCrmModule, out moduleSchema)
          && moduleSchema.Attributes is Dictionary<string, AttributeDefinition> attributes
          && attributes.Any()
        )
        {
          possibleFields = [.. attributes
              .Select(x => new FieldNameDataContainer()
              {
                DatabaseName = x.Key,
                UiName = x.Value.Label ?? x.Key,
              })];
        }
        else
        {
          possibleFields = [
            new FieldNameDataContainer(){
            DatabaseName = $"cannot get fields: got invalid schema data, most likely bad code",
            UiName="",
           }
          ];
        }
      }
      catch
      {

        possibleFields = [
          new FieldNameDataContainer(){
            DatabaseName = $"cannot get fields: cannot get schema, most likely wrong credentials",
            UiName="",
           }
          ];
      }
    }
    else
    {
      possibleFields = [
      new FieldNameDataContainer(){
        DatabaseName = $"cannot get fields: no module selected",
        UiName="",
       }
      ];
    }

    // Fields are sorted by DatabaseName and the two special entries are put in front. Because each
    // Prepend goes to the very start, IgnoreColumn ends up first: fields "name","email" become
    // [Ignore, ManyToMany, email, name].
    var possibleFieldsWithMtMAtTheStart = possibleFields
      .OrderBy(x => x.DatabaseName)
      .Prepend(new FieldNameDataContainer() { DatabaseName = ManyToManyColumn, UiName = "" })
      .Prepend(new FieldNameDataContainer()
      {
        DatabaseName = IgnoreColumn,
        UiName = "",
      })
      .ToList();

    _viewModel.PreviewGridColumns = new(columns
        .Select(x =>
        {
          // Each CSV column gets its own copy of the list, so a "NO FIELD FOUND" entry prepended
          // below appears only in that column's choices.
          var possibleFieldsInner = possibleFieldsWithMtMAtTheStart.ToList();

          // Try match into database names
          var selectedFieldName = possibleFieldsInner.FirstOrDefault(y => y.DatabaseName == x);

          // If cant, try match into UI names
          if (selectedFieldName is null)
          {
            selectedFieldName = possibleFieldsInner.FirstOrDefault(y => y.UiName == x);
          }

          // If did not find anything with that name, create a new container for you
          if (selectedFieldName is null)
          {
            selectedFieldName = new FieldNameDataContainer()
            {
              DatabaseName = $"NO FIELD FOUND WITH NAME \"{x}\"",
              UiName = ""
            };
            possibleFieldsInner = possibleFieldsInner.Prepend(selectedFieldName).ToList();
          }

          return new ColumnNameSelectable
          {
            PossibleFieldNames = new ObservableCollection<FieldNameDataContainer>(possibleFieldsInner),
            SelectedFieldNameDataContainer = selectedFieldName,
            OriginalNameInCsvFile = x
          };
        }).ToList());

    // Runs after PreviewGridColumns is replaced, so the freshly created columns receive the module
    // list and per-module fields.
    await SetModuleNames();
  }
  public async Task DrawPreviewTableColumns()
  {
    // Grid columns are rebuilt from scratch on every call, for example after loading settings.
    PreviewGrid.Columns.Clear();

    // We initially want a column that has the current row number (as in, second line in csv etc)
    PreviewGrid.Columns.Add(new DataGridTextColumn
    {
      Header = new TextBlock { Text = "Row", Margin = new Thickness(0, 10, 0, 0), },
      Binding = new Avalonia.Data.Binding("RowNumber")
    });


    var headerTemplate = (Avalonia.Controls.Templates.IDataTemplate?)Resources["ColumnHeaderTemplate"];

    for (int colIndex = 0; colIndex < _viewModel.PreviewGridColumns.Count; colIndex++)
    {
      ColumnNameSelectable columnViewModel = _viewModel.PreviewGridColumns[colIndex];

      DataGridTextColumn columnActual = new DataGridTextColumn
      {
        Header = columnViewModel,
        HeaderTemplate = headerTemplate,
        Binding = new Avalonia.Data.Binding($"Cells[{colIndex}]")
      };

      columnViewModel.PropertyChanged += (_, e) =>
      {
        if (e.PropertyName == nameof(ColumnNameSelectable.IsAdvancedOpen))
        {
          if (!columnViewModel.IsAdvancedOpen)
          {
            // The width reset is posted to the UI thread rather than applied inside the
            // property-change callback, then the grid is re-measured so the column shrinks back to
            // fit once the advanced panel closes.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
              columnActual.Width = DataGridLength.Auto;
              PreviewGrid.InvalidateMeasure();
              PreviewGrid.InvalidateArrange();
            });
          }
        }
      };

      PreviewGrid.Columns.Add(columnActual);
    }
  }

  public async Task CreatePreviewTableRows(
    List<CsvRowCreationData> rows
    )
  {
    // Existing rows are cleared first, so the preview shows only the rows passed in. Each CsvRow
    // copies the cell values in order, keeping Cells[i] aligned with column i.
    _viewModel.PreviewGridItemsSource.Clear();
    foreach (var row in rows)
    {
      var csvRow = new CsvRow { RowNumber = row.RowNumber };
      foreach (var cell in row.CellValues)
      {
        csvRow.Cells.Add(cell);
      }

      _viewModel.PreviewGridItemsSource.Add(csvRow);
    }
  }
  private async void OpenFileButton_Clicked(object sender, RoutedEventArgs args)
  {
    try
    {
      var provider = TopLevel.GetTopLevel(this)?.StorageProvider ?? throw new Exception("Could not find TopLevel");
      // AllowMultiple is false, so anything other than exactly one result (for example a cancelled
      // picker returning none) leaves the current selection unchanged.
      var result = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
      {
        Title = "Open CSV file",
        AllowMultiple = false,
        FileTypeFilter = [new FilePickerFileType("CSV files") { Patterns = ["*.csv"] }]
      });
      if (result.Count == 1)
      {
        var storageFile = result[0];

        var fullPath = storageFile.TryGetLocalPath() ?? throw new InvalidOperationException("Selected file has no local path");

        // The content is read only to prove the file can be opened. A locked file throws here and
        // reaches the catch before CsvFileFullPath is changed.
        await File.ReadAllTextAsync(fullPath);
        _viewModel.CsvFileFullPath = fullPath;
        _viewModel.FileSelectWarning = "";
      }
    }
    catch (Exception e)
    {
      _viewModel.CsvFileFullPath = NoFileSelectedString;
      _viewModel.FileSelectWarning = "🚫 File cannot be opened. Please make sure it isn't open in an \"exclusive editing application\" like Microsoft Excel.";
      await LogCustom(LogEventLevel.Error, e.ToString(), true);
    }
  }

  /// <summary>
  /// Takes the RowNumber of the first item that ReadCsv yields; includeHeader maps to 1 or 0 for
  /// its third argument.
  /// </summary>
  private async Task<int> GetCsvRowCount(bool includeHeader) => (await ReadCsv(false, true, includeHeader ? 1 : 0).ToListAsync()).First().RowNumber;

  public static string GetLogFolderPath()
  {
    // Logs live in a "Logs" folder beside the application binaries.
    var baseDirectory = AppContext.BaseDirectory;
    var path = Path.Combine(baseDirectory, "Logs");
    return path;
  }
  private async void ComboBox_DropDownOpened(object sender, EventArgs e)
  {
    try
    {
      await SetModuleNames();
    }
    catch (Exception ex)
    {
      await LogCustom(LogEventLevel.Error, ex.ToString(), true);
    }
  }

  /// <summary>
  /// Module names are fetched first, then every module's fields are fetched concurrently with
  /// Task.WhenAll, sorted by DatabaseName. ToDictionary throws if the same module name appears
  /// twice.
  /// </summary>
  public async Task SetModuleNames()
  {
    _viewModel.CrmModules = await GetModuleNames();
    var crmFieldsByModule = (await Task.WhenAll(_viewModel.CrmModules.Select(async module =>
    {
      var fields = await GetFieldNamesForModule(module);
      return new
      {
        Module = module,
        Fields = fields.OrderBy(e => e.DatabaseName).ToList()
      };
    }))).ToDictionary(x => x.Module, x => x.Fields);

    // finally update our stuff
    foreach (var col in _viewModel.PreviewGridColumns)
    {
      // All columns share the same CrmModules and CrmFieldsByModule instances.
      col.CrmModules = _viewModel.CrmModules;
      col.CrmFieldsByModule = crmFieldsByModule;
    }
  }

  /// <summary>
  /// Builds the filter that finds the existing CRM record for one CSV row. It throws when no column
  /// is marked for update matching, or when the row has no value for any marked column.
  /// </summary>
  private Dictionary<string, object?> GetFilterFromPreviewColumns(List<ColumnNameSelectable> columns, Dictionary<string, JsonElement> rowDataByColumn)
  {
    List<ColumnNameSelectable> columnsSelectedForMatching = [.. columns.Where(x => x.IsUpdateMatchColumn)];
    if (columnsSelectedForMatching.Count <= 0)
    {
      throw new Exception("No columns are selected for update matching, please select at least one column.");
    }

    // Match columns missing from this row are dropped. With match columns email and id and a row
    // holding only email, the filter becomes And(Eq(email, value)).
    List<ColumnNameSelectable> matchColumnsWithData = [.. columnsSelectedForMatching.Where(x => rowDataByColumn.ContainsKey(Helpers.EnsureNotNull(x.SelectedFieldNameDataContainer, "x.SelectedFieldNameDataContainer").DatabaseName))];
    if (matchColumnsWithData.Count <= 0)
    {
      throw new Exception("A csv row did not have a value for any update matching column. Make sure that your csv data is valid.");
    }

    object[] matchRowFilters = [.. matchColumnsWithData.Select(column =>
    {
      return SqlFilter.Eq(column.SelectedFieldNameDataContainer!.DatabaseName, rowDataByColumn[column.SelectedFieldNameDataContainer.DatabaseName]);
    })];

    return SqlFilter.And(matchRowFilters);
  }
  private async void OpenLogFolderButton_Clicked(object? sender, RoutedEventArgs e)
  {
    try
    {
      // UseShellExecute with a folder path lets the operating system open the folder in its file
      // manager.
      Process.Start(new ProcessStartInfo { FileName = GetLogFolderPath(), UseShellExecute = true });
    }
    catch (Exception ex)
    {
      await LogCustom(LogEventLevel.Error, ex.ToString(), true);
    }
  }
  private string GetCurrentSettingsFilePath()
  {
    return Path.Combine(AppContext.BaseDirectory, _currentSettingsFileName);
  }
  private string GetGlobalSettingsFilePath()
  {
    return Path.Combine(AppContext.BaseDirectory, _crmOptionsHistoryFileName);
  }
  private async void SaveSettingsButton_Clicked(object? sender, RoutedEventArgs e)
  {
    try
    {
      var provider = TopLevel.GetTopLevel(this)?.StorageProvider ?? throw new Exception("Could not find TopLevel");
      var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
      {
        Title = "Save current settings as...",
        SuggestedFileName = $"CSV_import_settings_{DateTime.Now:yyyy'-'MM'-'dd'-'HH'-'mm'-'ss}.json", // Format optimized to sort nicely in folders
        FileTypeChoices = [new FilePickerFileType("JSON files") { Patterns = ["*.json"] }]
      });
      // A null file means the save dialog was cancelled, so nothing is written.
      if (file is null)
      {
        return;
      }

      var path = file.TryGetLocalPath() ?? throw new Exception("No local path available");

      await SaveCurrentSettings(path);
    }
    catch (Exception ex)
    {
      await LogCustom(LogEventLevel.Error, ex.ToString(), true);
    }
  }
  private async void LoadSettingsButton_Clicked(object? sender, RoutedEventArgs e)
  {
    try
    {
      var provider = TopLevel.GetTopLevel(this)?.StorageProvider ?? throw new Exception("Could not find TopLevel");
      var result = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
      {
        Title = "Select settings file to load settings from",
        AllowMultiple = false,
        FileTypeFilter = [new FilePickerFileType("JSON files") { Patterns = ["*.json"] }]
      });
      if (result.Count == 1)
      {
        var path = result[0].TryGetLocalPath() ?? throw new InvalidOperationException("Selected file has no local path");
        await LoadSavedSettings(path);
      }
    }
    catch (Exception ex)
    {
      await LogCustom(LogEventLevel.Error, ex.ToString(), true);
    }
  }

  /// <summary>
  /// Writes every property marked SaveSettingAttribute as indented JSON keyed by property name,
  /// then refreshes the global settings file as well.
  /// </summary>
  public async Task SaveCurrentSettings(string filePathToSaveTo)
  {
    Dictionary<string, JsonElement> dataToSave = [];
    foreach (var prop in _viewModel.GetType().GetProperties())
    {
      var attrSave = prop.GetCustomAttribute<SaveSettingAttribute>();
      if (attrSave is not null)
      {
        // TryAdd keeps the first value when two reflected properties share a name.
        dataToSave.TryAdd(prop.Name, JsonSerializer.SerializeToElement(prop.GetValue(_viewModel)));
      }
    }
    File.WriteAllText(filePathToSaveTo, JsonSerializer.Serialize(dataToSave, new JsonSerializerOptions { WriteIndented = true }));
    SaveGlobalVariables();
  }

  /// <summary>
  /// Collects properties marked SaveSettingGlobalAttribute and overwrites the global settings file
  /// under AppContext.BaseDirectory.
  /// </summary>
  public void SaveGlobalVariables()
  {
    Dictionary<string, JsonElement> dataToSave = [];
    foreach (var prop in _viewModel.GetType().GetProperties())
    {
      var attrSaveGlobal = prop.GetCustomAttribute<SaveSettingGlobalAttribute>();
      if (attrSaveGlobal is not null)
      {
        dataToSave.TryAdd(prop.Name, JsonSerializer.SerializeToElement(prop.GetValue(_viewModel)));
      }
    }

    // Set global CrmEnvironmentUrls to include all old ones; we never lose older data
    if (LoadSavedGlobalSettings(false) is Dictionary<string, JsonElement> savedValues && savedValues.TryGetValue(nameof(MainWindowViewModel.CrmEnvironmentUrls), out var oldCrmEnvs))
    {
      if (dataToSave.TryGetValue(nameof(MainWindowViewModel.CrmEnvironmentUrls), out var currentCrmEnvs))
      {
        // Current URLs come first and Distinct keeps first occurrences. Current [A,B] with old
        // [B,C] is saved as [A,B,C].
        var crmEnvironmentDataToSaveInCaseSomeAreMissing = (JsonSerializer.Deserialize<ObservableCollection<string>>(currentCrmEnvs) ?? [])
          .Concat(JsonSerializer.Deserialize<ObservableCollection<string>>(oldCrmEnvs) ?? [])
          .Distinct()
          .ToList();

        dataToSave[nameof(MainWindowViewModel.CrmEnvironmentUrls)] = JsonSerializer.SerializeToElement(new ObservableCollection<string>(crmEnvironmentDataToSaveInCaseSomeAreMissing));
      }
      else
      {
        // When the view model supplies no current URL list, the previously saved list is carried
        // over unchanged.
        dataToSave.TryAdd(nameof(MainWindowViewModel.CrmEnvironmentUrls), oldCrmEnvs);
      }
    }
    File.WriteAllText(GetGlobalSettingsFilePath(), JsonSerializer.Serialize(dataToSave, new JsonSerializerOptions { WriteIndented = true }));
  }


  /// <summary>
  /// Restores properties marked SaveSettingAttribute from a JSON file written by
  /// SaveCurrentSettings. Properties absent from the file keep their current values.
  /// </summary>
  public async Task LoadSavedSettings(string filePathToLoadFrom)
  {
    // Loading is refused during an import, so settings cannot change under a running import.
    if (_viewModel.Importing)
    {
      await LogCustom(LogEventLevel.Warning, "Cannot load settings while importing. Ensure an import is not underway before loading new settings.", true);
      return;
    }

    // A missing file or JSON that deserializes to null returns without changes or any message.
    if (!File.Exists(filePathToLoadFrom))
    {
      return;
    }
    var fileData = File.ReadAllText(filePathToLoadFrom);
    if (JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(fileData) is not Dictionary<string, JsonElement> savedData)
    {
      return;
    }

    foreach (var prop in _viewModel.GetType().GetProperties())
    {
      var attrSave = prop.GetCustomAttribute<SaveSettingAttribute>();
      if (attrSave is not null && savedData.TryGetValue(prop.Name, out var jsonValue))
      {
        // Each value is deserialized to the property's declared type, so a stored shape that
        // doesn't fit that type throws here.
        prop.SetValue(_viewModel, JsonSerializer.Deserialize(jsonValue, prop.PropertyType));
      }
    }
    // The columns are redrawn because loaded settings may have replaced PreviewGridColumns, and
    // the grid only reflects it after a rebuild.
    await DrawPreviewTableColumns();
  }
}
