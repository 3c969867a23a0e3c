/*
 * Checks how RestNet builds search URLs and filters, reads nested relation includes from typed
 * classes, and attaches included records to list results, mostly without a server. It also covers
 * the Newtonsoft converters for CRM dates and split lists, and parsing module names. The last two
 * tests use the server fixture: one calls endpoints registered by address, one applies the schema
 * rules for null and too long strings.
 */
using MongoDB.Driver;
using Newtonsoft.Json;
using RestNet;
using RestNet.Authenticators;
using RestNet.Core;
using RestNet.DataObjects;
using RestNet.Helper;
using RestNet.Managers;

namespace CrmCsvImporter.Tests;

[CrmModule(Module.Users)]
public class RuleUser
{
    [CrmFieldName("name")] public string? Name { get; set; }
}

[CrmModule(Module.Accounts)]
public class RuleAccount
{
    [CrmFieldName("name")] public string? Name { get; set; }
    [CrmFieldName("city")] public string? City { get; set; }
    [CrmFieldName("description")] public string? Description { get; set; }
    [CrmFieldName("not_in_schema")] public string? NotInSchema { get; set; }
    [CrmRelation("owner")] public RuleUser? Owner { get; set; }
}

[CrmModule(Module.Contacts)]
public class RuleContact
{
    [CrmFieldName("last_name")] public string? LastName { get; set; }
    [CrmRelation("account")] public RuleAccount? Account { get; set; }
}

[CrmModule(Module.Tickets)]
public class RuleTicket
{
    [CrmFieldName("title")] public string? Title { get; set; }
    [CrmRelation("contact")] public RuleContact? Contact { get; set; }
}

public class RuleDates
{
    [JsonConverter(typeof(InvalidDateTimeConverter))] public DateTime? At { get; set; }
    [JsonConverter(typeof(ListConverter), ";")] public List<string> Parts { get; set; } = [];
}

/// <summary>
/// The rules RestNet's jobs rest on: URL and filter building, the converters, module names, and
/// the schema rules for empty and too long strings.
/// </summary>
public class RestNetRuleTests : IClassFixture<CrmServerFixture>
{
    private readonly CrmServerFixture _server;

    public RestNetRuleTests(CrmServerFixture server) => _server = server;

    /// <summary>
    /// Takes the text after filter= up to the next &amp; and unescapes it. This works only because
    /// an &amp; inside the filter value is percent-encoded.
    /// </summary>
    private static string Filter(string url) => Uri.UnescapeDataString(url.Split("filter=")[1].Split('&')[0]);

    [Fact]
    public void SearchUrlCarriesModuleIncludeFieldsSortAndPage()
    {
        var search = new CrmSearch
        {
            Module = Module.Contacts,
            Fields = ["first_name", "email"],
            CrmRelations = [new CrmRelation(TasksRelations.Owner)],
            SortOrder = new CrmSortOrder { Order = SearchOrder.Desc, Field = ["last_name"] },
            Buffer = 20,
            PageNumber = 2,
        };

        var url = UrlHelper.CreateSearchUrl<CrmObject>(search).ToString();

        // The descending sort becomes a leading '-'. The owner relation becomes include=owner.
        Assert.Equal("/contacts?include=owner&fields[contacts]=first_name,email&sort=-last_name&page[size]=20&page[number]=2", url);
    }

    [Fact]
    public void FiltersKeepEveryConditionAndPageOnFromTheLastId()
    {
        var f = Builders<CrmObject>.Filter;
        // LastId = 1 adds id > 1 to the filter, and the URL then sorts by id with a page size of
        // 100.
        var search = new CrmSearch { Module = Module.Contacts, LastId = 1 };

        var url = UrlHelper.CreateSearchUrl(search, null, f.Eq("a", "x & \"y\"") & f.Or(f.Eq("b", 2), f.Gt("c", 3))).ToString();

        // Conditions joined with & merge into one object. The quotes inside the value stay
        // escaped, and Gt keeps the {field: {$gt: value}} shape.
        Assert.Equal("{ \"$eq\" : [\"a\", \"x & \\\"y\\\"\"], \"$or\" : [{ \"$eq\" : [\"b\", 2] }, { \"c\" : { \"$gt\" : 3 } }], \"id\" : { \"$gt\" : 1 } }",
            Filter(url));
        Assert.EndsWith("&sort=id&page[size]=100", url);
    }

    [Fact]
    public void TypedSearchIncludesNestedRelationsUnderTheirParent()
    {
        var info = Utility.GetObjectInfo(typeof(RuleContact));

        // Relations nested in the type become dotted includes under their parent: account, then
        // account.owner. Each related type gets its own fields list.
        var url = UrlHelper.CreateSearchUrl<RuleContact>(new CrmSearch { Fields = info.GetCrmFields() }, info).ToString();

        Assert.StartsWith("/contacts?include=account,account.owner&fields[contacts]=last_name&fields[account]=name,city,description,not_in_schema&fields[users]=name", url);
        // Three levels down from tickets give contact, contact.account and contact.account.owner.
        Assert.StartsWith("/tickets?include=contact,contact.account,contact.account.owner&", UrlHelper.CreateSearchUrl<RuleTicket>(new CrmSearch(), Utility.GetObjectInfo(typeof(RuleTicket))).ToString());
    }

    [Fact]
    public void ListRecordsTakeOnlyTheIncludedRecordsOfTheirRelationsTypeAndId()
    {
        // Included holds users and accounts with the same id 7, and users and tickets with id 8.
        const string withIncluded = "{\"data\":[{\"type\":\"contacts\",\"id\":\"1\",\"attributes\":{\"last_name\":\"A\"},\"relationships\":{\"account\":{\"data\":{\"type\":\"accounts\",\"id\":\"7\"}},\"tickets\":{\"data\":[{\"type\":\"tickets\",\"id\":\"8\"}]}}}]," +
            "\"included\":[{\"type\":\"users\",\"id\":\"7\",\"attributes\":{\"name\":\"U\"}},{\"type\":\"accounts\",\"id\":\"7\",\"attributes\":{\"name\":\"Acc\"}},{\"type\":\"users\",\"id\":\"8\",\"attributes\":{\"name\":\"V\"}},{\"type\":\"tickets\",\"id\":\"8\",\"attributes\":{\"title\":\"T\"}}]}";

        var record = CrmObject.CreateDynamicData<CrmObject>(null, Module.Contacts, withIncluded).Single();
        // The same JSON cut just before "included" must still parse, giving an empty Included.
        var withoutIncluded = CrmObject.CreateDynamicData<CrmObject>(null, Module.Contacts, withIncluded.Split(",\"included\"")[0] + "}").Single();

        // Only the included records whose type and id match a relationship are attached: Acc and
        // T, not U or V.
        Assert.Equal(["Acc", "T"], record.Included.Select(x => x.Fields.TryGetValue("name", out var name) ? name : x.Fields["title"]));
        Assert.Equal("A", withoutIncluded.Fields["last_name"]);
        Assert.Empty(withoutIncluded.Included);
    }

    [Fact]
    public void EndpointsAnswerByTheirPlainAddressAndWithoutAnAuthenticator()
    {
        var plain = _server.Url.Replace("127.0.0.1", "localhost");
        RestManager.Register(plain, new CrmAuthenticator(CrmServerFixture.Username, CrmServerFixture.Password));
        // The same host under /open, registered with no authenticator. A POST through it must
        // throw UnknownException.
        var open = RestManager.NormalizeBaseUrl(plain + "/open");
        RestManager.Register(open, null!);

        Assert.Contains("\"data\"", RestManager.GetRequest(plain, "accounts"));
        Assert.Throws<UnknownException>(() => RestManager.PostPatchRequest(open, "accounts", RestSharp.Method.Post, "{}", null!));
    }

    [Fact]
    public void ConvertersReadCrmTextAndModuleNames()
    {
        // A zero date reads as null. "a;;b" splits on ';' with the empty part dropped.
        var read = JsonConvert.DeserializeObject<RuleDates>("{\"At\":\"0000-00-00 00:00:00\",\"Parts\":\"a;;b\"}")!;
        // A negative-year date also reads as null, and an empty string gives an empty list.
        var negative = JsonConvert.DeserializeObject<RuleDates>("{\"At\":\"-0001-11-30 00:00:00\",\"Parts\":\"\"}")!;
        var valid = JsonConvert.DeserializeObject<RuleDates>("{\"At\":\"2024-05-06 07:08:09\"}")!;

        Assert.Null(read.At);
        Assert.Equal(["a", "b"], read.Parts);
        Assert.Null(negative.At);
        Assert.Empty(negative.Parts);
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), valid.At);
        // A fresh RuleDates, with Parts an empty list, still writes both values as null.
        Assert.Equal("{\"At\":null,\"Parts\":null}", JsonConvert.SerializeObject(new RuleDates()));
        Assert.Equal(Module.Quote_Rows, EnumHelper.ParseModule("quote_rows"));
        // An unknown module name gives null.
        Assert.Null(EnumHelper.ParseModule("no_such_module"));
    }

    [Fact]
    public void SchemaRulesFillNonNullableStringsAndCutOnlySizedStrings()
    {
        var crm = new CrmManagerBase();
        crm.Authenticate(_server.Url, new CrmAuthenticator(CrmServerFixture.Username, CrmServerFixture.Password));
        // Name is left null, the 70-character city is over its size, and the 500-character
        // description is checked for its length.
        var accounts = new List<RuleAccount> { new() { City = new string('c', 70), Description = new string('d', 500) } };

        Utility.ReplaceNullStringsWithEmptyStringsSchemaCheckRecursive(crm.ApiUrl, accounts);
        Utility.TruncateStringsThatAreTooLongSchemaCheckRecursive(crm.ApiUrl, accounts);

        Assert.Equal("", accounts[0].Name);
        // not_in_schema has no schema entry, so the null-to-empty rule leaves it null.
        Assert.Null(accounts[0].NotInSchema);
        Assert.Equal(60, accounts[0].City!.Length);
        // The description is not shortened by the truncate rule, so its 500 characters stay.
        Assert.Equal(500, accounts[0].Description!.Length);
    }
}
