/*
 * Holds the main window's state for importing CSV rows into a CRM: CSV parsing options, CRM login
 * fields, import mode flags, a row range, preview grid data and import progress. The toolkit
 * generates a notifying property for each annotated field, and NotifyPropertyChangedFor makes a
 * change to an input also re-raise the computed enablement properties that read it, so bound
 * controls enable and disable without extra code. Fields tagged SaveSetting or SaveSettingGlobal
 * are marked for persistence by code outside this class. Log text is read from
 * Program.LogsToShowInUi on demand, so the view refreshes only after UpdateLog is called.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CrmCsvImporterAvalonia.Views;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Timers;

namespace CrmCsvImporterAvalonia.ViewModels;

public partial class MainWindowViewModel : ViewModelBase {
	[ObservableProperty] [property: SaveSettingGlobal]
	private ObservableCollection<string> crmEnvironmentUrls = [];
	[ObservableProperty] [property: SaveSetting]
	private List<string> crmModules = ["loading..."];
	[ObservableProperty] [property: SaveSetting]
	private bool saveSettingsToFileOnClose = false;
	/// <summary>
	/// Starts as null, so PreviewTableEnabled, ImportFunctionsEnabled and ImportCanStart are all
	/// false until a module is chosen.
	/// </summary>
	[ObservableProperty] [property: SaveSetting]
	[NotifyPropertyChangedFor(nameof(PreviewTableEnabled))]
	[NotifyPropertyChangedFor(nameof(ImportFunctionsEnabled))]
	[NotifyPropertyChangedFor(nameof(ImportCanStart))]
	private string selectedCrmModule;
	[ObservableProperty] [property: SaveSetting]
	private bool firstRowIsHeader = false;
	[ObservableProperty] [property: SaveSetting]
	private bool pauseOnException = false;
	[ObservableProperty]
	private string loginStatus = "❓Not logged in yet...";
	[ObservableProperty] private string fileSelectWarning = "";

	[ObservableProperty]
	private List<string> delimeterOptions = [",", ";", "|", "\t (TAB)"];
	[ObservableProperty] [property: SaveSetting]
	private string selectedDelimeter = ",";
	[ObservableProperty] [property: SaveSetting] [NotifyPropertyChangedFor(nameof(CommentSymbolComboBoxEnabled))]
	private bool allowComments = false;
	[ObservableProperty]
	private List<string> quotationMarkOptions = ["\"", "'"];
	[ObservableProperty] [property: SaveSetting]
	private string selectedQuotationMark = "\"";
	[ObservableProperty]
	private List<string> escapeSymbolOptions = ["\"", "\\"];
	[ObservableProperty] [property: SaveSetting]
	private string selectedEscapeSymbol = "\"";
	[ObservableProperty] [property: SaveSetting]
	private bool printFullLogsToUi = false;
	[ObservableProperty] [property: SaveSetting]
	private bool throwExceptionOnVaryingColumnCount = false;

	[ObservableProperty]
	private List<string> commentSymbolOptions = ["#", "@", "%"];
	[ObservableProperty] [property: SaveSetting]
	private string selectedCommentSymbol = "#";

	[ObservableProperty] [property: SaveSettingGlobal]
	private double uiScale = 1;
	[ObservableProperty]
	private string currentVersion = "unknown";

	/// <summary>
	/// These three matching flags are independent bools here, so this class lets more than one be
	/// true.
	/// </summary>
	[ObservableProperty] [property: SaveSetting]
	private bool updateIfExactlyOneMatching = true;
	[ObservableProperty] [property: SaveSetting]
	private bool updateAllMatching = false;
	[ObservableProperty] [property: SaveSetting]
	private bool updateFirstMatching = false;
	[ObservableProperty] [property: SaveSetting]
	private bool runFieldFormulas = false;
	[ObservableProperty] [property: SaveSetting]
	private int rangeStartInt = 1;
	[ObservableProperty] [property: SaveSetting]
	private int rangeEndInt = 100;

	/// <summary>
	/// UpdateEnabled depends on createOnly, updateOnly and updateAndCreate, so each of the three
	/// re-raises it.
	/// </summary>
	[ObservableProperty] [property: SaveSetting] [NotifyPropertyChangedFor(nameof(UpdateEnabled))]
	private bool createOnly = true;

	[ObservableProperty] [property: SaveSetting] [NotifyPropertyChangedFor(nameof(CrmImportSettingsEnabled))] [NotifyPropertyChangedFor(nameof(ImportFunctionsEnabled))]
	private string crmUrl = "";
	[ObservableProperty] [property: SaveSetting] [NotifyPropertyChangedFor(nameof(CrmImportSettingsEnabled))] [NotifyPropertyChangedFor(nameof(ImportFunctionsEnabled))] 
	private string crmUsername = "";
	[ObservableProperty] [property: SaveSetting] [NotifyPropertyChangedFor(nameof(CrmImportSettingsEnabled))] [NotifyPropertyChangedFor(nameof(ImportFunctionsEnabled))]
	private string crmPassword = "";

	/// <summary>
	/// The default text is a sentinel that CrmImportSettingsEnabled and ImportCanStart compare
	/// literally, so changing one string means changing the others. A blank path counts as no file too.
	/// </summary>
	[ObservableProperty] [property: SaveSetting] [NotifyPropertyChangedFor(nameof(CrmImportSettingsEnabled))] [NotifyPropertyChangedFor(nameof(ImportFunctionsEnabled))] [NotifyPropertyChangedFor(nameof(ImportCanStart))]
	private string csvFileFullPath = "NO FILE IS SELECTED";
	/// <summary>
	/// Rebuilds the whole string from the shared log collection on every read.
	/// </summary>
	public string LogsText {
		get { return string.Join(Environment.NewLine, Program.LogsToShowInUi); }
	}
	/// <summary>
	/// Raises the change that makes bindings read LogsText again.
	/// </summary>
	public void UpdateLog() {
		OnPropertyChanged(nameof(LogsText));
	}
	[ObservableProperty]
	public ObservableCollection<CsvRow> previewGridItemsSource = [];
	[ObservableProperty] [property: SaveSetting]
	private ObservableCollection<ColumnNameSelectable> previewGridColumns = [];

	/// <summary>
	/// Importing and paused together drive the four start, pause, continue and cancel states, for
	/// example importing true with paused false gives pause and cancel enabled, start and continue
	/// disabled.
	/// </summary>
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(ImportCanStart))] [NotifyPropertyChangedFor(nameof(ImportCanPause))] [NotifyPropertyChangedFor(nameof(ImportCanContinue))] [NotifyPropertyChangedFor(nameof(ImportCanCancel))]
	private bool importing = false;
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(ImportCanStart))] [NotifyPropertyChangedFor(nameof(ImportCanPause))] [NotifyPropertyChangedFor(nameof(ImportCanContinue))] [NotifyPropertyChangedFor(nameof(ImportCanCancel))]
	private bool paused = false;
	[ObservableProperty] [property: SaveSetting] [NotifyPropertyChangedFor(nameof(UpdateEnabled))]
	private bool updateOnly = false;
	[ObservableProperty] [property: SaveSetting] [NotifyPropertyChangedFor(nameof(UpdateEnabled))]
	private bool updateAndCreate = false;

	public bool CommentSymbolComboBoxEnabled {
		get { return AllowComments; }
	}

	public bool CrmImportSettingsEnabled {
		get {
			// For example, a chosen file with URL and username filled but a blank password gives
			// false.
			return !string.IsNullOrWhiteSpace(CsvFileFullPath) && CsvFileFullPath != "NO FILE IS SELECTED" &&
				!string.IsNullOrWhiteSpace(CrmUrl) &&
				!string.IsNullOrWhiteSpace(CrmUsername) &&
				!string.IsNullOrWhiteSpace(CrmPassword);
		}
	}
	public bool PreviewTableEnabled {
		get { return !string.IsNullOrWhiteSpace(SelectedCrmModule); }
	}
	public bool ImportFunctionsEnabled {
		get { return CrmImportSettingsEnabled && PreviewTableEnabled; }
	}
	public bool ImportCanStart {
		// Unlike CrmImportSettingsEnabled, this checks only module, file and that no import is
		// running, not the URL or credentials.
		get { return !string.IsNullOrWhiteSpace(SelectedCrmModule) && !string.IsNullOrWhiteSpace(CsvFileFullPath) && CsvFileFullPath != "NO FILE IS SELECTED" && !Importing; }
	}
	public bool ImportCanPause {
		get { return Importing && !Paused; }
	}
	public bool ImportCanContinue {
		get { return Importing && Paused; }
	}
	public bool ImportCanCancel {
		get { return Importing; }
	}

	public bool UpdateEnabled {
		// With CreateOnly true this is false whatever the other flags hold; with CreateOnly false
		// it needs UpdateOnly or UpdateAndCreate, so all three false also gives false.
		get { return !CreateOnly && (UpdateOnly || UpdateAndCreate); }
	}

	/// <summary>
	/// The error text of a failed import run.
	/// </summary>
	public string ImportErrorText { get; set; } = "";
	/// <summary>
	/// Holds DateTime's default value until a run sets it.
	/// </summary>
	public DateTime ImportStartTime { get; set; }
	/// <summary>
	/// Rows the import has handled.
	/// </summary>
	[ObservableProperty]
	private int progressValue = 0;
	/// <summary>
	/// The increment runs synchronously through the generated setter, which raises the change; the
	/// completed task only lets this fit a Task-returning callback.
	/// </summary>
	public Task ProgressValueAddOne() {
		ProgressValue++;
		return Task.CompletedTask;
	}
	/// <summary>
	/// Where a finished import's settings are saved, beside ErrorRows.csv.
	/// </summary>
	public string ErrorRowsExportFilePath => Program.GetExecutableFilePath("ErrorRowsImportSettings.json");

	/// <summary>
	/// All defaults come from the field initializers above.
	/// </summary>
	public MainWindowViewModel() {
	}
}
