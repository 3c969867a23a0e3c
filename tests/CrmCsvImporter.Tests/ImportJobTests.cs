/*
 * Drives the Avalonia main window headlessly against the in-process CRM server. Each test writes a
 * CSV, loads its header into a module, and sets column mappings and view-model options. It then
 * clicks a start button, waits for Importing to turn false, and reads the saved records back
 * through a CrmManager of its own. The server is shared by the window collection, so each test
 * filters on its own last name or city and ignores records other tests leave behind. Some outcomes
 * are checked in the log text and in the ErrorRows.csv file that the import writes.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CrmCsvImporterAvalonia.Views;
using CrmCsvImporterLibrary;
using RestNet.Core;
using static CrmCsvImporter.Tests.WindowHarness;

namespace CrmCsvImporter.Tests;

/// <summary>
/// The import job: START IMPORT and START TEST IMPORT through the real window, against the
/// stand-in CRM server, under each create/update choice, with pause, continue and cancel.
/// </summary>
[Collection(nameof(WindowCollection))]
public class ImportJobTests
{
    private readonly CrmServerFixture _server;
    /// <summary>
    /// A separate client from the window's own, used to seed records and to read back what an
    /// import saved.
    /// </summary>
    private readonly CrmManager _crm;

    public ImportJobTests(CrmServerFixture server)
    {
        _server = server;
        _crm = new CrmManager(server.Url, CrmServerFixture.Username, CrmServerFixture.Password, false, false, false);
    }

    /// <summary>
    /// Authenticates before every query, so any test can call this first. It collects all the
    /// contacts with that exact last name, plus any requested relations in Included.
    /// </summary>
    private async Task<List<CrmObjectV2>> Contacts(string lastName, List<CrmRelation>? include = null)
    {
        await _crm.AuthenticateCrmManager();
        return await _crm.QueryAsyncYield("contacts", CancellationToken.None, SqlFilter.Eq("last_name", lastName), include).ToListAsync();
    }

    /// <summary>
    /// Seeds a contact straight through the API, bypassing the window, so update tests have records
    /// to match.
    /// </summary>
    private async Task Create(string lastName, string email)
    {
        await _crm.AuthenticateCrmManager();
        await _crm.CreateEntity("contacts", new() { ["last_name"] = lastName.ToJsonHelper(), ["email"] = email.ToJsonHelper() }, CancellationToken.None, false);
    }

    /// <summary>
    /// Returns only when Importing is false again, which is the sign that the run started by the
    /// button has finished.
    /// </summary>
    private static async Task Import(MainWindow window, string button = "START IMPORT")
    {
        Click(window, button);
        await Until(() => !Vm(window).Importing);
    }

    [AvaloniaFact]
    public async Task CreateOnlyImportsEveryRowOfTheRangeWithFormulasAndItsOwnRelations()
    {
        await _crm.AuthenticateCrmManager();
        var acme = (await _crm.CreateEntity("accounts", new() { ["name"] = "Own Acme".ToJsonHelper() }, CancellationToken.None, false)).CrmId;
        var beta = (await _crm.CreateEntity("accounts", new() { ["name"] = "Own Beta".ToJsonHelper() }, CancellationToken.None, false)).CrmId;
        var window = Open(_server.Url);
        // The CSV has four data rows, but RangeEndInt = 3 below stops after the third, so the
        // Edsger row must never be saved.
        await LoadHeader(window, WriteCsv("first_name,last_name,company\nAda,Created,Own Acme\nGrace,Created,Own Beta\nAlan,Created,Own Acme\nEdsger,Created,w\n"), "contacts");
        MapTo(window, "company", MainWindow.ManyToManyColumn);
        var company = Column(window, "company");
        (company.IsRelationChecked, company.SelectedRelationModule, company.IsRelationAllChecked, company.IsRelationFirstChecked) = (true, "accounts", true, false);
        company.SelectedFieldForModule = new() { DatabaseName = "name" };
        Vm(window).RunFieldFormulas = true;
        Vm(window).RangeEndInt = 3;
        Vm(window).PrintFullLogsToUi = true;

        await Import(window);

        // Sorted by full_name because the query order is not relied on. full_name only exists
        // because RunFieldFormulas was on, joining first and last name.
        var created = (await Contacts("Created", [new CrmRelation("accounts")])).OrderBy(x => x.Fields["full_name"].GetString()).ToList();
        Assert.Equal(["Ada Created", "Alan Created", "Grace Created"], created.Select(x => x.Fields["full_name"].GetString()));
        // Each contact must carry exactly the account whose name was in its row: Ada and Alan get
        // Own Acme, and Grace gets Own Beta.
        Assert.Equal([acme, acme, beta], created.Select(x => string.Join(",", x.Included.Select(account => account.CrmId))));
        // Polled rather than checked once, as the summary line is awaited in LogsText after the
        // run ends.
        await Until(() => Vm(window).LogsText.Contains("Imported rows: 3, Failed rows: 0"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task UpdateChoicesFollowTheMatchRule()
    {
        // Seeds one contact with one@ and two with dup@. This gives the CSV rows one, two and zero
        // matches on the email match column.
        foreach (var email in new[] { "one@upd.example", "dup@upd.example", "dup@upd.example" })
            await Create("Updated", email);
        var window = Open(_server.Url);
        await LoadHeader(window, WriteCsv("email,first_name,last_name,note\none@upd.example,Uno,Updated,n1\ndup@upd.example,Dos,Updated,n2\nnew@upd.example,Tres,Updated,n3\n"), "contacts");
        MapTo(window, "note", MainWindow.IgnoreColumn);
        Column(window, "email").IsUpdateMatchColumn = true;
        var vm = Vm(window);
        // The choices are separate flags, so CreateOnly is cleared before an update choice is set.
        vm.CreateOnly = false;

        vm.UpdateOnly = true;
        await Import(window);
        // Seeded contacts have no first_name, so a missing field reads as null. Only the row with
        // exactly one match may change.
        var afterExactlyOne = (await Contacts("Updated")).Select(x => x.Fields.TryGetValue("first_name", out var name) ? name.GetString() : null).ToList();
        // Read right after the run, because the next run rewrites the file.
        var errorRows = File.ReadAllText(AppFile("ErrorRows.csv"));

        (vm.UpdateOnly, vm.UpdateAndCreate) = (false, true);
        await Import(window);
        var afterCreateOrExactlyOne = (await Contacts("Updated")).Select(x => x.Fields.TryGetValue("first_name", out var name) ? name.GetString() : null).ToList();
        var createErrorRows = File.ReadAllText(AppFile("ErrorRows.csv"));

        (vm.UpdateIfExactlyOneMatching, vm.UpdateAllMatching) = (false, true);
        await Import(window);
        // The third pass updates both dup@ records to Dos. new@ now matches the contact the second
        // pass created, so it updates that record and adds none, leaving four.
        var afterAll = (await Contacts("Updated")).Select(x => x.Fields["first_name"].GetString()).ToList();

        Assert.Equal(["Uno", null, null], afterExactlyOne);
        // The refused row appears with its CSV values followed by the reason, here its two
        // matches.
        Assert.Contains("-;-;-;dup@upd.example;Dos;Updated;n2;Row 2: 2 records matched", errorRows);
        Assert.Contains("Row 3: 0 records matched", errorRows);
        Assert.Equal(["Uno", null, null, "Tres"], afterCreateOrExactlyOne);
        Assert.Contains("Row 2: 2 records matched", createErrorRows);
        Assert.Equal(["Uno", "Dos", "Dos", "Tres"], afterAll);
        window.Close();
    }

    [AvaloniaFact]
    public async Task RelationColumnOnTheNameFieldLooksUpByItsValue()
    {
        await _crm.AuthenticateCrmManager();
        var owner = (await _crm.CreateEntity("users", new() { ["name"] = "Name Owner".ToJsonHelper() }, CancellationToken.None, false)).CrmId;
        var window = Open(_server.Url);
        // The city is the only way to find the account afterwards, because the name column is
        // replaced by the relation lookup.
        await LoadHeader(window, WriteCsv("name,city\nName Owner,Name City\n"), "accounts");
        var name = Column(window, "name");
        (name.IsRelationChecked, name.SelectedRelationModule) = (true, "users");
        name.SelectedFieldForModule = new() { DatabaseName = "name" };

        await Import(window);

        var account = (await _crm.QueryAsyncYield("accounts", CancellationToken.None, SqlFilter.Eq("city", "Name City")).ToListAsync()).Single();
        // The account's name field holds the id of the user whose name matched the cell, not the
        // cell text.
        Assert.Equal(owner, account.Fields["name"].GetString());
        window.Close();
    }

    [AvaloniaFact]
    public async Task TestImportSavesOnlyTheFirstRowAndShowsItsFailure()
    {
        var window = Open(_server.Url);
        await LoadHeader(window, WriteCsv("first_name,last_name\nAda,Tested\nGrace,Tested\n"), "contacts");

        // Two rows are given, but the test run saves only the first.
        await Import(window, "START TEST IMPORT");
        Assert.Equal(["Ada"], (await Contacts("Tested")).Select(x => x.Fields["first_name"].GetString()));

        // Reloads a CSV whose first row has an empty last name. With empty-to-null set on that
        // column, that row is expected to fail.
        await LoadHeader(window, WriteCsv("first_name,last_name\nNoLastName,\nGrace,Refused\n"), "contacts");
        Column(window, "last_name").IsEmptyToNullChecked = true;
        await Import(window, "START TEST IMPORT");
        await Until(() => Vm(window).LogsText.Contains("Row Number 1: "));
        // The second row is never reached, because the test import stops after the first row.
        Assert.Empty(await Contacts("Refused"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ImportStartedFromSavedSettingsLogsInWithThePin()
    {
        // A second server that asks for a pin, so login during the import must go through the
        // dialog.
        var window = Open(await _server.StartAsync("--pin", "4321"));
        var vm = Vm(window);
        (vm.CsvFileFullPath, vm.FirstRowIsHeader, vm.SelectedCrmModule) = (WriteCsv("last_name\nPinned\n"), true, "contacts");
        vm.PreviewGridColumns = [new() { OriginalNameInCsvFile = "last_name", SelectedFieldNameDataContainer = new() { DatabaseName = "last_name" } }];

        Click(window, "START TEST IMPORT");
        // The pin dialog opens as a window owned by the main window once login starts.
        await Until(() => window.OwnedWindows.Any());
        var dialog = (TwoFactorAuthenticationWindow)window.OwnedWindows.Single();
        dialog.FindControl<TextBox>("PinBox")!.Text = "4321";
        Click(dialog, "OK");
        await Until(() => !vm.Importing);

        Assert.StartsWith("✅", vm.LoginStatus);
        window.Close();
    }

    [AvaloniaFact]
    public async Task PauseContinueAndCancelControlTheRun()
    {
        var window = Open(_server.Url);
        // 300 rows, so the run is still going when pause is clicked right after start.
        var rows = string.Concat(Enumerable.Range(1, 300).Select(i => $"P{i},Paused\n"));
        await LoadHeader(window, WriteCsv("first_name,last_name\n" + rows), "contacts");
        var vm = Vm(window);
        vm.RangeEndInt = 300;

        Click(window, "START IMPORT");
        Click(window, "PAUSE IMPORT");
        await Until(() => vm.Paused);
        // While paused, only continue and cancel are offered.
        Assert.True(vm.ImportCanContinue && vm.ImportCanCancel && !vm.ImportCanPause && !vm.ImportCanStart);
        var whilePaused = (await Contacts("Paused")).Count;
        await Task.Delay(300);
        // The contact count must not grow during 300 ms of pause.
        Assert.Equal(whilePaused, (await Contacts("Paused")).Count);
        Click(window, "CONTINUE IMPORT");
        await Until(() => !vm.Importing);
        Assert.Equal(300, (await Contacts("Paused")).Count);

        Click(window, "START IMPORT");
        Click(window, "PAUSE IMPORT");
        await Until(() => vm.Paused);
        Click(window, "CANCEL IMPORT");
        await Until(() => !vm.Importing && !vm.Paused);
        await Task.Delay(300);
        // The second run saves the same last name again and is cancelled while paused. The total
        // must therefore fall between the first 300 and short of a second full 300.
        Assert.InRange((await Contacts("Paused")).Count, 300, 599);
        Assert.True(vm.ImportCanStart);

        (vm.RangeEndInt, vm.PrintFullLogsToUi) = (250, true);
        Click(window, "START IMPORT");
        // Calls the window's ImportCsv with 0 through the harness while the clicked run is active.
        // The log must still report 250 imported rows and no failures.
        await Call<Task>(window, "ImportCsv", 0);
        await Until(() => vm.LogsText.Contains("Imported rows: 250, Failed rows: 0"));
        window.Close();
    }
}
