/*
 * Tests the rules under MainWindow's jobs by calling its helpers directly. It checks which column
 * names can be imported, how CSV headers are matched to CRM fields, and how ReadCsv applies the
 * header, skip, limit, count, delimiter, comment and quote settings. It also checks how one row's
 * values are changed before import, how the update-match filter is built, and which rows an import
 * takes. Helpers reached through Call surface a synchronous exception wrapped in
 * TargetInvocationException, while one that returns a task reports its exception through that
 * task. Tests that create CRM records use distinct names, so their queries find only their own
 * records.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using CrmCsvImporterAvalonia.ViewModels;
using CrmCsvImporterAvalonia.Views;
using CrmCsvImporterLibrary;
using static CrmCsvImporter.Tests.WindowHarness;

namespace CrmCsvImporter.Tests;

/// <summary>
/// The rules the window's jobs rest on: header matching, column names, CSV reading, the value
/// steps of the import, its update-match filter and its row range.
/// </summary>
[Collection(nameof(WindowCollection))]
public class WindowRuleTests
{
    private readonly CrmServerFixture _server;

    public WindowRuleTests(CrmServerFixture server) => _server = server;

    /// <summary>
    /// ReadCsv takes the file and the header choice from the view model, so both are set before it
    /// runs. Delimiter, comment and quote settings also stay on the view model between calls.
    /// ToListAsync drains the async sequence.
    /// </summary>
    private static async Task<List<CsvRowData>> Read(MainWindow window, string csv, bool header, bool onlyHeader = false, bool count = false, int skip = 0, int limit = 0)
    {
        Vm(window).CsvFileFullPath = WriteCsv(csv);
        Vm(window).FirstRowIsHeader = header;
        return await window.ReadCsv(onlyHeader, count, skip, limit).ToListAsync();
    }

    /// <summary>
    /// Real field names and the many-to-many marker can be imported. The ignore marker, the
    /// not-found and no-module placeholders, and a blank name cannot.
    /// </summary>
    [Theory]
    [InlineData("email", true)]
    [InlineData(MainWindow.ManyToManyColumn, true)]
    [InlineData(MainWindow.IgnoreColumn, false)]
    [InlineData("NO FIELD FOUND WITH NAME \"x\"", false)]
    [InlineData("cannot get fields: no module selected", false)]
    [InlineData(" ", false)]
    public void ColumnNamesThatCanBeImported(string name, bool valid) => Assert.Equal(valid, MainWindow.IsValidColumnName(name));

    [AvaloniaFact]
    public async Task HeaderMatchingListsPlaceholdersFirstAndKeepsUnmatchedNamesPerColumn()
    {
        var window = Open(_server.Url);
        // This first call happens with no module selected, so there are no CRM fields to match
        // against.
        await window.SetDefaultTableColumnsData(["Phone", "unknown"]);
        var noModule = Vm(window).PreviewGridColumns[0].PossibleFieldNames.Select(x => x.DatabaseName).ToList();
        Vm(window).SelectedCrmModule = "contacts";

        await window.SetDefaultTableColumnsData(["Phone", "unknown"]);
        var columns = Vm(window).PreviewGridColumns;

        // Without a module, the list starts with the column's own not-found placeholder, then the
        // ignore and many-to-many markers, then the no-module placeholder.
        Assert.Equal(["NO FIELD FOUND WITH NAME \"Phone\"", MainWindow.IgnoreColumn, MainWindow.ManyToManyColumn, "cannot get fields: no module selected"], noModule);
        // "Phone" matched the phone field despite the case difference.
        Assert.Equal("phone", columns[0].SelectedFieldNameDataContainer!.DatabaseName);
        // A matched column has no not-found entry. Its list starts with the two markers, followed
        // by CRM fields, here with account_id first.
        Assert.Equal([MainWindow.IgnoreColumn, MainWindow.ManyToManyColumn, "account_id"], columns[0].PossibleFieldNames.Take(3).Select(x => x.DatabaseName));
        // Each unmatched column gets its own placeholder at the top, and that placeholder appears
        // in no other column's list.
        Assert.Equal("NO FIELD FOUND WITH NAME \"unknown\"", columns[1].PossibleFieldNames[0].DatabaseName);
        Assert.DoesNotContain(columns[0].PossibleFieldNames, x => x.DatabaseName.Contains("unknown"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ReadCsvFollowsHeaderSkipLimitCountAndReadingSettings()
    {
        var window = Open(_server.Url);
        const string csv = "a,b\n1,2\n3,4\n5,6\n";

        // With only the header requested, a file with a header yields its names. A file without
        // one yields generated names "field 1" and "field 2".
        var header = (await Read(window, csv, true, onlyHeader: true)).Single();
        var noHeader = (await Read(window, csv, false, onlyHeader: true)).Single();
        // Skip 2 with limit 1 returns one row, numbered 2, with values 3 and 4. Skip therefore
        // acts as a 1-based starting row, not a count of rows dropped.
        var skipped = await Read(window, csv, true, skip: 2, limit: 1);
        // With count on, the single result carries the number of data rows in RowNumber: 3 for
        // this file.
        var count = (await Read(window, csv, true, count: true)).Single();
        Vm(window).SelectedDelimeter = ";";
        Vm(window).AllowComments = true;
        // With ";" as the delimiter and comments allowed, the "#note" line is dropped. Under the
        // default quote mark, single quotes are plain text, so p;q is split into two values.
        var semicolons = await Read(window, "x;y\n#note\n'p;q';r\n", false);
        // Making the single quote the quote mark keeps p;q as one value, without its quotes.
        Vm(window).SelectedQuotationMark = "'";
        var quoted = await Read(window, "x;y\n#note\n'p;q';r\n", false);

        Assert.Equal(["a", "b"], header.ColumnNames);
        Assert.Equal(["field 1", "field 2"], noHeader.ColumnNames);
        Assert.Equal(2, skipped.Single().RowNumber);
        Assert.Equal(["3", "4"], skipped.Single().RowValues);
        Assert.Equal(3, count.RowNumber);
        Assert.Equal([["x", "y"], ["'p", "q'", "r"]], semicolons.Select(x => x.RowValues));
        Assert.Equal(["p;q", "r"], quoted[1].RowValues);
        window.Close();
    }

    [AvaloniaFact]
    public async Task RowValuesGoThroughRegexTruncationRelationEmptyRuleAndSerialization()
    {
        var window = Open(_server.Url);
        // Item1 is the CRM manager; the second tuple item is not needed here.
        var crm = (await Call<Task<(CrmManager, bool)>>(window, "GetCrmManager")).Item1;
        // One account gets a unique name and two share a name, so a lookup by name finds one match
        // in the first case and two in the second.
        var acme = await crm.CreateEntity("accounts", new() { ["name"] = "Rule Acme".ToJsonHelper() }, CancellationToken.None, false);
        var twins = new[] { "Rule Twin", "Rule Twin" };
        foreach (var twin in twins)
            await crm.CreateEntity("accounts", new() { ["name"] = twin.ToJsonHelper() }, CancellationToken.None, false);
        var schema = (await window.GetSchema())["contacts"].Attributes!;
        var nameField = new FieldNameDataContainer { DatabaseName = "name" };
        ColumnNameSelectable Col(string field) => new() { SelectedFieldNameDataContainer = new() { DatabaseName = field } };
        // The columns line up with the row's values by index. The first column is ignored, so its
        // value never reaches the output.
        var columns = new List<ColumnNameSelectable>
        {
            new() { SelectedFieldNameDataContainer = new() { DatabaseName = MainWindow.IgnoreColumn } },
            Col("email").With(x => { x.IsRegexChecked = true; x.RegexString = MainWindow.EmailRegex; }),
            Col("first_name").With(x => { x.IsRegexChecked = true; x.RegexString = "[a-z]+"; x.IsRegexAllChecked = true; x.IsRegexFirstChecked = false; x.IsTruncateChecked = true; }),
            Col("account_id").With(x => { x.IsRelationChecked = true; x.SelectedRelationModule = "accounts"; x.SelectedFieldForModule = nameField; }),
            Col("owner_id").With(x => { x.IsRelationChecked = true; x.SelectedRelationModule = "accounts"; x.SelectedFieldForModule = nameField; x.IsRelationNoneChecked = true; x.IsRelationFirstChecked = false; }),
            Col(MainWindow.ManyToManyColumn).With(x => { x.IsRelationChecked = true; x.SelectedRelationModule = "accounts"; x.SelectedFieldForModule = nameField; x.IsRelationAllChecked = true; x.IsRelationFirstChecked = false; }),
            Col("phone").With(x => { x.IsEmptyToCustomStringChecked = true; x.EmptyReplacementString = "none"; }),
            Col("description").With(x => x.IsEmptyIgnoreChecked = true),
            Col("tags").With(x => x.IsSerializationArrayChecked = true),
        };
        // The row has no column names, nine values in column order, and row number 1.
        var row = new CsvRowData([], ["skipped", "Mail <ada@example.com>", new string('a', 30) + " " + new string('b', 30), "Rule Acme", "Rule Twin", "Rule Twin", "", "", "[\"x\",1]"], 1);

        var (values, manyToMany) = await Call<Task<(Dictionary<string, JsonElement>, Dictionary<string, List<string>>)>>(
            window, "GetValuesToSetForCsvRowData", row, columns, schema, crm, CancellationToken.None);

        Assert.Equal("ada@example.com", values["email"].GetString());
        Assert.Equal(50, values["first_name"].GetString()!.Length);
        Assert.Equal(acme.CrmId, values["account_id"].GetString());
        Assert.Equal(JsonValueKind.Null, values["owner_id"].ValueKind);
        Assert.Equal(2, manyToMany["accounts"].Count);
        Assert.Equal("none", values["phone"].GetString());
        Assert.False(values.ContainsKey("description"));
        Assert.Equal(JsonValueKind.Array, values["tags"].ValueKind);
        Assert.False(values.ContainsKey(MainWindow.ManyToManyColumn));
        // Once a column mapped to a not-found placeholder is added, the call fails with
        // ArgumentException. The method returns a task, so the exception comes through that task
        // rather than being wrapped by reflection.
        columns.Add(Col("NO FIELD FOUND WITH NAME \"x\""));
        await Assert.ThrowsAsync<ArgumentException>(() => Call<Task<(Dictionary<string, JsonElement>, Dictionary<string, List<string>>)>>(
            window, "GetValuesToSetForCsvRowData", row, columns, schema, crm, CancellationToken.None));
        window.Close();
    }

    [AvaloniaFact]
    public void UpdateMatchFilterNeedsAMatchColumnWithAValue()
    {
        var window = Open(_server.Url);
        var email = new ColumnNameSelectable { SelectedFieldNameDataContainer = new() { DatabaseName = "email" } };
        var values = new Dictionary<string, JsonElement> { ["email"] = "a@example.com".ToJsonHelper() };
        // This filter method is called synchronously through reflection, so its exceptions arrive
        // as TargetInvocationException and their messages are read from InnerException.
        Dictionary<string, object?> Filter(Dictionary<string, JsonElement> rowValues) => Call<Dictionary<string, object?>>(window, "GetFilterFromPreviewColumns", new List<ColumnNameSelectable> { email }, rowValues);

        // With no column marked for update matching, building the filter throws.
        var none = Assert.Throws<System.Reflection.TargetInvocationException>(() => Filter(values));
        email.IsUpdateMatchColumn = true;
        // A match column whose row has no value for it also throws.
        var empty = Assert.Throws<System.Reflection.TargetInvocationException>(() => Filter([]));

        Assert.StartsWith("No columns are selected for update matching", none.InnerException!.Message);
        Assert.StartsWith("A csv row did not have a value", empty.InnerException!.Message);
        // The filter is an $and list holding one $eq pair of field name and value per match
        // column.
        Assert.Equal("{\"$and\":[{\"$eq\":[\"email\",\"a@example.com\"]}]}", JsonSerializer.Serialize(Filter(values)));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ImportTakesTheChosenRangeWithAndWithoutHeader()
    {
        var window = Open(_server.Url);
        var crm = (await Call<Task<(CrmManager, bool)>>(window, "GetCrmManager")).Item1;
        var vm = Vm(window);
        // With a header, range 2 to 3 takes the second and third data rows, whose first_name
        // values are 2 and 3.
        await LoadHeader(window, WriteCsv("last_name,first_name\nRangeH,1\nRangeH,2\nRangeH,3\nRangeH,4\n"), "contacts");
        (vm.RangeStartInt, vm.RangeEndInt) = (2, 3);
        Click(window, "START IMPORT");
        // The import is finished once Importing turns false, and only then does the second import
        // begin.
        await Until(() => !vm.Importing);
        // Without a header the first line is row 1, so the same range again imports the values 2
        // and 3. The columns mapped from the earlier header still apply by position.
        vm.CsvFileFullPath = WriteCsv("RangeN,1\nRangeN,2\nRangeN,3\n");
        vm.FirstRowIsHeader = false;
        Click(window, "START IMPORT");
        await Until(() => !vm.Importing);

        // Filters by last_name so the test sees only the rows it imported, and sorts them so the
        // CRM's return order does not matter.
        async Task<IEnumerable<string?>> Imported(string name) => (await crm.QueryAsyncYield("contacts", CancellationToken.None, SqlFilter.Eq("last_name", name)).ToListAsync())
            .Select(x => x.Fields["first_name"].GetString()).Order();
        Assert.Equal(["2", "3"], await Imported("RangeH"));
        Assert.Equal(["2", "3"], await Imported("RangeN"));
        window.Close();
    }
}

/// <summary>
/// Lets a column be built and configured inside one expression: the action runs on the column and
/// the same column is returned.
/// </summary>
internal static class ColumnSetup
{
    public static ColumnNameSelectable With(this ColumnNameSelectable column, Action<ColumnNameSelectable> set)
    {
        set(column);
        return column;
    }
}
