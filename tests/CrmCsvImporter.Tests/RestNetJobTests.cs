/*
 * Calls RestNet as a caller would, against the CRM server fixture. The attributed types map
 * properties to CRM fields and relations. Typed saves and searches therefore exercise the same
 * paths as untyped CrmObject records. The manager is authenticated in the constructor, which xUnit
 * runs for each test. Each test uses its own names or ids, because records stay on the server
 * between tests.
 */
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using RestNet;
using RestNet.Authenticators;
using RestNet.Core;
using RestNet.DataObjects;
using RestNet.Managers;
using RestSharp;

namespace CrmCsvImporter.Tests;

[CrmModule(Module.Accounts)]
public class TestAccount
{
    [CrmFieldName("id")] public int? Id { get; set; }
    [CrmFieldName("name")] public string? Name { get; set; }
}

[CrmModule(Module.Tickets)]
public class TestTicket
{
    [CrmFieldName("id")] public int? Id { get; set; }
    [CrmFieldName("title")] public string? Title { get; set; }
    [CrmFieldName("contact_id")] public int? ContactId { get; set; }
}

/// <summary>
/// Tags is stored as one field split on ';'. The BsonElement names let expression filters on
/// Builders&lt;TestContact&gt; render the CRM field names.
/// </summary>
[CrmModule(Module.Contacts)]
public class TestContact
{
    [CrmFieldName("id")] public int? Id { get; set; }
    [CrmFieldName("first_name"), BsonElement("first_name")] public string? FirstName { get; set; }
    [CrmFieldName("last_name"), BsonElement("last_name")] public string? LastName { get; set; }
    [CrmFieldName("full_name")] public string? FullName { get; set; }
    [CrmFieldName("account_id")] public int? AccountId { get; set; }
    [CrmFieldName("tags"), CrmSplitConvert(";")] public List<string> Tags { get; set; } = [];
    [CrmRelation("account")] public TestAccount? Account { get; set; }
    [CrmRelation("tickets")] public List<TestTicket> Tickets { get; set; } = [];
}

/// <summary>
/// RestNet's public calls, made as a caller makes them, against the stand-in CRM server.
/// </summary>
public class RestNetJobTests : IClassFixture<CrmServerFixture>
{
    private readonly CrmManagerBase _crm = new();

    public RestNetJobTests(CrmServerFixture server) =>
        _crm.Authenticate(server.Url, new CrmAuthenticator(CrmServerFixture.Username, CrmServerFixture.Password));

    /// <summary>
    /// Null values are stored as given, so a field can be sent as empty. Returns the record as
    /// saved, including its CrmId.
    /// </summary>
    private CrmObject Save(Module module, params (string field, string? value)[] fields)
    {
        var record = new CrmObject { Module = module };
        foreach (var (field, value) in fields)
            record.Fields[field] = value!;
        return _crm.BulkEntitySave(record)!;
    }

    [Fact]
    public void SchemaCallsReadTheModules()
    {
        // With no module, the schema lists the modules; with one, it lists that module's fields.
        Assert.Contains("\"contacts\"", _crm.LoadSchema());
        Assert.Contains("\"last_name\"", _crm.LoadSchema("contacts"));
        Assert.Equal("First name", _crm.GetFieldsFromSchema("contacts")["first_name"].Label);
        Assert.True(_crm.GetEditableFieldsFromSchema("contacts")["email"].Editable);
    }

    [Fact]
    public void CrmObjectSaveCreatesUpdatesAndAppliesSchemaRules()
    {
        // Results come back in input order: index 1 is the account and index 2 is the contact.
        var created = _crm.BulkEntitySave(
        [
            new CrmObject { Module = Module.Users, Fields = { ["name"] = "No formulas here" } },
            new CrmObject { Module = Module.Accounts, Fields = { ["name"] = null!, ["city"] = new string('x', 70) } },
            new CrmObject { Module = Module.Contacts, Fields = { ["first_name"] = "Grace", ["last_name"] = "Hopper" } },
        ], "en_us", true, true);

        // The null name comes back as "" and the 70-character city is cut to 60. Both follow the
        // schema rules.
        Assert.Equal("", created[1].Fields["name"]);
        Assert.Equal(60, created[1].Fields["city"].Length);
        Assert.Equal("Grace Hopper", created[2].Fields["full_name"]);

        // Saving a record that has a CrmId updates it and recalculates full_name from the new
        // first name.
        created[2].Fields["first_name"] = "Rear Admiral Grace";
        var updated = _crm.BulkEntitySave(created[2], "en_us");
        Assert.Equal(created[2].CrmId, updated!.CrmId);
        Assert.Equal("Rear Admiral Grace Hopper", updated.Fields["full_name"]);
    }

    [Fact]
    public void CrmObjectSearchFiltersIncludesPagesSortsAndLimits()
    {
        // The name holds &, quotes, + and #, so the byName search below only finds it if the
        // filter is encoded correctly.
        var account = Save(Module.Accounts, ("name", "Search & \"Co\" + #1"));
        var owner = _crm.BulkEntitySave(new CrmObject { Module = Module.Users, Fields = { ["name"] = "Owner" } })!;
        for (var i = 1; i <= 5; i++)
            Save(Module.Contacts, ("last_name", "Searched"), ("first_name", $"N{i}"), ("account_id", account.CrmId.ToString()),
                ("owner_id", i == 1 ? owner.CrmId.ToString() : null));
        var searched = Builders<CrmObject>.Filter.Eq("last_name", "Searched");

        // Buffer is the page size. ExtendedSearch gathers every page, here 2 + 2 + 1 = 5 contacts,
        // each with its account included.
        var all = _crm.ExtendedSearch(new CrmSearch { Module = Module.Contacts, Buffer = 2, CrmRelations = [new CrmRelation(TicketsRelations.Account)] }, searched);
        // The yielding form returns the pages themselves, so five records come back as pages of 2,
        // 2 and 1.
        var pages = _crm.ExtendedSearchYield(new CrmSearch { Module = Module.Contacts, Buffer = 2 }, searched).ToList();
        var sorted = _crm.ExtendedSearch(new CrmSearch { Module = Module.Contacts, Buffer = 2, SortOrder = new CrmSortOrder { Order = SearchOrder.Desc, Field = ["first_name"] } }, searched);
        var either = _crm.ExtendedSearch(new CrmSearch { Module = Module.Contacts },
            searched & Builders<CrmObject>.Filter.Or(Builders<CrmObject>.Filter.Eq("first_name", "N1"), Builders<CrmObject>.Filter.Eq("first_name", "N4")));
        // Limit 3 with pages of 2 stops after 2 + 1 records.
        var limited = _crm.ExtendedSearchYield(new CrmSearch { Module = Module.Contacts, Limit = 3, Buffer = 2 }, searched).SelectMany(x => x).ToList();
        // Builds a new CrmSearch for each call, so both calls start from the same settings. Each
        // must return N1 to N3 in ascending order.
        CrmSearch SortedFirstThree() => new() { Module = Module.Contacts, Limit = 3, Buffer = 2, SortOrder = new CrmSortOrder { Field = ["first_name"] } };
        var sortedLimited = _crm.ExtendedSearchYield(SortedFirstThree(), searched).SelectMany(x => x).Concat(_crm.ExtendedSearch(SortedFirstThree(), searched));
        // Id picks one record, and Fields limits the attributes read.
        var one = _crm.ExtendedSearch<CrmObject>(new CrmSearch { Module = Module.Accounts, Id = account.CrmId, Fields = ["name"] });
        var byName = _crm.ExtendedSearch(new CrmSearch { Module = Module.Accounts }, Builders<CrmObject>.Filter.Eq("name", "Search & \"Co\" + #1"));
        // With RootModule and Id, the search reads the contacts under that account, which are the
        // five saved above.
        var nested = _crm.ExtendedSearch<CrmObject>(new CrmSearch { Module = Module.Contacts, RootModule = Module.Accounts, Id = account.CrmId });

        Assert.Equal(5, all.Count);
        Assert.All(all, x => Assert.Equal(account.CrmId, x.Included.Single().CrmId));
        Assert.Equal([2, 2, 1], pages.Select(x => x.Count));
        Assert.Equal(["N5", "N4", "N3", "N2", "N1"], sorted.Select(x => x.Fields["first_name"]));
        Assert.Equal(["N1", "N4"], either.Select(x => x.Fields["first_name"]));
        Assert.Equal(3, limited.Count);
        Assert.Equal(["N1", "N2", "N3", "N1", "N2", "N3"], sortedLimited.Select(x => x.Fields["first_name"]));
        Assert.Equal(account.CrmId, one.Single().CrmId);
        Assert.Equal(account.CrmId, byName.Single().CrmId);
        Assert.Equal(5, nested.Count);
    }

    [Fact]
    public void TypedEntitiesSaveAndSearchWithRelationsAndSplitLists()
    {
        // A typed save returns the typed entity with its Id filled in.
        var account = _crm.BulkEntitySave(new TestAccount { Name = "Typed Ltd" });
        var contact = _crm.BulkEntitySave(new TestContact { FirstName = "Alan", LastName = "Typed", AccountId = account.Id, Tags = ["a", "b"] }, "en_us");
        _crm.BulkEntitySave([new TestTicket { Title = "First", ContactId = contact.Id }, new TestTicket { Title = "Second", ContactId = contact.Id }]);
        contact.FirstName = "Alan M.";
        var updated = _crm.BulkEntitySave(contact, "en_us");

        // The expression filter uses LastName's CRM field. Account and Tickets are filled from the
        // relations named on the type.
        var found = _crm.ExtendedSearch<TestContact>(x => x.LastName == "Typed").Single();
        // Returns pages of records, so Single().Single() means one page holding one contact.
        var yielded = _crm.ExtendedSearchYield(new CrmSearch(), Builders<TestContact>.Filter.Eq(x => x.FirstName, "Alan M.")).Single().Single();

        Assert.Equal(contact.Id, updated.Id);
        Assert.Equal("Alan M. Typed", found.FullName);
        Assert.Equal(["a", "b"], found.Tags);
        Assert.Equal("Typed Ltd", found.Account!.Name);
        Assert.Equal(["First", "Second"], found.Tickets.Select(x => x.Title).Order());
        Assert.Equal(contact.Id, yielded.Id);
    }

    [Fact]
    public void UploadDeleteModuleToolAndRawRequest()
    {
        var contact = Save(Module.Contacts, ("last_name", "Tools"));
        // A unique temp file holding "hello", which is 5 bytes and is checked as file_size below.
        var path = Path.Combine(Path.GetTempPath(), $"restnet-{Guid.NewGuid():N}.txt");
        File.WriteAllText(path, "hello");

        var uploaded = _crm.UploadFiles([new FileUpload(contact.CrmId!.Value, Module.Contacts, path)]).Single();
        var tool = _crm.RunModuleTool(contact.CrmId.Value, Module.Contacts, 7, "en_us");
        var raw = _crm.RestRequest(Method.Get, $"/files/{uploaded.data.id}", "");
        _crm.DeleteEntity(Module.Contacts, contact.CrmId.ToString()!);

        Assert.Equal("5", uploaded.data.attributes["file_size"]);
        Assert.Contains("\"tool_id\":\"7\"", tool);
        Assert.True(raw.IsSuccessful);
        // After the delete, both the list and the yielding search must find nothing for that id.
        Assert.Empty(_crm.ExtendedSearch<CrmObject>(new CrmSearch { Module = Module.Contacts, Id = contact.CrmId }));
        Assert.Empty(_crm.ExtendedSearchYield<CrmObject>(new CrmSearch { Module = Module.Contacts, Id = contact.CrmId }));
    }

    [Fact]
    public void CreateWithRowFormulasSavesTheEntityAndItsRows()
    {
        var quote = new CrmObject { Module = Module.Quotes, Fields = { ["subject"] = "Rows" } };
        quote.Included.Add(new CrmObject { Module = Module.Quote_Rows, Fields = { ["product_name"] = "Bolt", ["quantity"] = "3" } });
        // Rows go in Included and are saved with the quote. The second row also sends an empty
        // entity_id.
        quote.Included.Add(new CrmObject { Module = Module.Quote_Rows, Fields = { ["product_name"] = "Nut", ["quantity"] = "5", ["entity_id"] = "" } });

        var id = RestManager.CreateWithRowFormulas(_crm.ApiUrl, quote, "quote_rows", "en_us");

        var saved = _crm.ExtendedSearch<CrmObject>(new CrmSearch { Module = Module.Quotes, Id = id, CrmRelations = [new CrmRelation(QuotesRelations.Rows)] }).Single();
        // The reference is derived from the subject, and each row's description from its quantity
        // and product ("3 x Bolt").
        Assert.Equal("Q-Rows", saved.Fields["reference"]);
        Assert.Equal(["3 x Bolt", "5 x Nut"], saved.Included.Select(x => x.Fields["description"]).Order());
    }
}
