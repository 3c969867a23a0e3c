using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Serilog;
using Serilog.Events;
using CrmCsvImporterLibrary;
using RestNet;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Concurrent;
using CsvHelper;
using CsvHelper.Configuration;
using System.Text.Json;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using Velopack;
using Avalonia.Media;
using CrmCsvImporterAvalonia.Views;
using CrmCsvImporterAvalonia.ViewModels;
using System.IO;

namespace CrmCsvImporterAvalonia.Views;

public partial class MainWindow : Window
{
	/// <summary>
	/// Logs to the Serilog.
	/// If 'alwaysShowInUi' was set to 'true' then it will always show in the log text-box in the UI.
	/// Otherwise, only if 'UiVerboseEnabled' is 'true' will it show in the UI.
	/// </summary>
	private async Task LogCustom(LogEventLevel logEventLevel, string logTextLine, bool alwaysShowInUi = false)
	{
		try
		{
			Log.ForContext(Helpers.ShowInUi, alwaysShowInUi == true || UiVerboseEnabled == true)
				.Write(logEventLevel, logTextLine);
		}
		catch { }
	}
	private async void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
	{
		try
		{
			e.Cancel = true; // This Closing event appears to be async fire-and-forget, so make it blocking first.

			if (_viewModel.SaveSettingsToFileOnClose == true)
				await SaveCurrentSettings(GetCurrentSettingsFilePath());
			else // Remove settings from file-system.
				if (File.Exists(GetCurrentSettingsFilePath()))
					File.Delete(GetCurrentSettingsFilePath());

			await LogCustom(LogEventLevel.Information, "CRM CSV Importer program closed successfully.", true);
		}
		catch (Exception ex)
		{
			await LogCustom(LogEventLevel.Error, ex.ToString(), true);
		}
		finally
		{
			// Unhook before closing so this handler does not cancel the close again.
			// The window closes even when the settings could not be saved or deleted.
			this.Closing -= MainWindow_Closing;
			this.Close();
		}
	}

	public async IAsyncEnumerable<CsvRowData> ReadCsv(bool getOnlyHeader = false, bool getOnlyTotalCount = false, int skip = 0, int limit = 0)
	{
		// To get access to the headers across all platforms securely, need to do this.
		string? path = null;
		CsvConfiguration? config = null;
		await Dispatcher.UIThread.InvokeAsync(async () =>
		{
			path = _viewModel.CsvFileFullPath;
			config = GetCsvConfiguration();
		}); 

		using FileStream fs = File.OpenRead(path.EnsureNotNull(nameof(path)));
		using StreamReader sr = new(fs);
		using CsvReader csv = new(sr, config.EnsureNotNull(nameof(config)));

		CsvRowData? row = null;
		// The first read places the reader on the first line, which ReadHeader and Parser.Count
		// need.
		await csv.ReadAsync();

		// The header is a special case that uses an empty values list.
		List<string> headersList = new();
		if(config.HasHeaderRecord == true)
		{
			csv.ReadHeader();
			headersList = csv.HeaderRecord.EnsureNotNull($"csv.HeaderRecord").ToList();
		}
		else
			headersList = Enumerable.Range(1, csv.Parser.Count).Select(x => $"field {x}").ToList();
		if (getOnlyHeader == true)
		{
			row = new CsvRowData(headersList, new List<string>(), 0);
			yield return row;
			yield break;
		}
        else
		{
			// Standard reading. 
			int currentRecordIndex = 0; int returnedRecordCount = 0;
			while (true)
			{
				currentRecordIndex++;
				// With a header the header line is index 1 and is never returned; skip counts it
				// too, so skip 2 drops the header and the first record.
				if (getOnlyTotalCount == false &&
				(skip < currentRecordIndex && !(currentRecordIndex == 1 && config.HasHeaderRecord == true)))
				{
					List<string> values = new ();
					for(int i = 0; i < csv.Parser.Count; i++)
						values.Add(csv.GetField(i));
					// Data records are numbered from 1 whichever way the file starts, e.g. with a
					// header, index 3 gives record 2.
					int currentRecordNum = currentRecordIndex - (config.HasHeaderRecord == true ? 1 : 0);
					row = new CsvRowData(headersList, values, currentRecordNum);
					yield return row;
					returnedRecordCount++;
					// A limit of zero or below means no limit.
					if (limit > 0 && returnedRecordCount >= limit)
						yield break;
				}
				if (await csv.ReadAsync() == false)
				{
					if (getOnlyTotalCount == true) // Used for detecting total record count.
					{
						// Count-only result: empty headers and values, with the data record total
						// as its number, e.g. a header plus 10 records gives 10.
						row = new CsvRowData(new List<string>(), new List<string>(), currentRecordIndex - (config.HasHeaderRecord == true ? 1 : 0));
						yield return row;
						yield break;
					}
					else
						yield break;
				}
			} // while
		} // else
	}
}
