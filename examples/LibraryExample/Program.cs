// Example of the CRM client library: log in, read the schema, create, query with a filter,
// update, relate. Usage: dotnet run --project examples/LibraryExample -- <crm address> <user> <password>
using CrmCsvImporterLibrary;

// The three arguments are read by position, so running with fewer than three throws before any
// request is sent.
var (url, user, password) = (args[0], args[1], args[2]);
var crm = new CrmManager(url, user, password, false, false, false);
// The callback prompts for a PIN on the console. Console.ReadLine gives null once input has ended,
// and the callback then answers an empty string.
await crm.AuthenticateCrmManager(async () => { Console.Write("PIN: "); return Console.ReadLine() ?? ""; });

var schema = await crm.GetSchema();
// The ! only silences the null warning; a null schema would throw at Keys.
Console.WriteLine("Modules: " + string.Join(", ", schema!.Keys));

var account = await crm.CreateEntity("accounts", new() { ["name"] = "Example Ltd".ToJsonHelper() }, CancellationToken.None, false);
var contact = await crm.CreateEntity("contacts", new()
{
    ["first_name"] = "Ada".ToJsonHelper(),
    ["last_name"] = "Lovelace".ToJsonHelper(),
}, CancellationToken.None, true);
Console.WriteLine($"Created account {account.CrmId} and contact {contact.CrmId}");

await foreach (var found in crm.QueryAsyncYield("contacts", CancellationToken.None, SqlFilter.Eq("last_name", "Lovelace")))
    Console.WriteLine($"Found contact {found.CrmId}: {found.Fields.GetValueOrDefault("full_name")}");

var updated = await crm.UpdateEntity("contacts", contact.CrmId, new() { ["email"] = "ada@example.com".ToJsonHelper() }, CancellationToken.None, false);
Console.WriteLine($"Updated contact {updated.CrmId}: {updated.Fields["email"]}");

await crm.CreateManyToManyRelation("contacts", "accounts", contact.CrmId, account.CrmId);
Console.WriteLine($"Related contact {contact.CrmId} to account {account.CrmId}");
