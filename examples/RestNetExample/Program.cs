// Example of RestNet: authenticate, save, search with a filter and an include, upload a file,
// delete. Usage: dotnet run --project examples/RestNetExample -- <crm address> <user> <password>
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using RestNet;
using RestNet.Authenticators;
using RestNet.Core;
using RestNet.DataObjects;

var crm = new CrmManagerBase();
// The CrmAuthenticator shown logs in on demand, when it signs the first request for this address.
// It keeps one bearer token per address, for 30 minutes by default, before logging in again.
crm.Authenticate(args[0], new CrmAuthenticator(args[1], args[2]));

// The ! asserts that the untyped save gave an object back; a null result would throw at
// account.CrmId on the next line.
var account = crm.BulkEntitySave(new CrmObject { Module = Module.Accounts, Fields = { ["name"] = "RestNet Ltd" } })!;
// AccountId carries the new account's id into the contact's account_id field, through the
// CrmFieldName attribute on that property.
var contact = crm.BulkEntitySave(new Contact { FirstName = "Grace", LastName = "Hopper", AccountId = account.CrmId }, "en_us");
Console.WriteLine($"Saved account {account.CrmId} and contact {contact.Id} ({contact.FullName})");

// The next loop reads the related records from Included. FirstOrDefault with ?. gives null for a
// contact with nothing included, so the name prints empty.
var search = new CrmSearch { Module = Module.Contacts, CrmRelations = [new CrmRelation(TicketsRelations.Account)] };
foreach (var found in crm.ExtendedSearch(search, Builders<CrmObject>.Filter.Eq("last_name", "Hopper")))
    Console.WriteLine($"Found contact {found.CrmId} of account {found.Included.FirstOrDefault()?.Fields["name"]}");

foreach (var typed in crm.ExtendedSearch<Contact>(x => x.LastName == "Hopper"))
    Console.WriteLine($"Found typed contact {typed.Id}: {typed.FullName} at {typed.Account?.Name}");

// GetTempFileName creates an empty temporary file and returns its name. Appending .txt names a
// second file, which WriteAllText then creates with the text.
var path = Path.GetTempFileName() + ".txt";
File.WriteAllText(path, "notes");
// contact.Id!.Value throws if the save gave no id, and Single throws unless exactly one upload
// result comes back.
var upload = crm.UploadFiles([new FileUpload(contact.Id!.Value, Module.Contacts, path)]).Single();
Console.WriteLine($"Uploaded file {upload.data.id}: {upload.data.links.download}");

crm.DeleteEntity(Module.Contacts, contact.Id.ToString()!);
Console.WriteLine($"Deleted contact {contact.Id}");

[CrmModule(Module.Accounts)]
public class Account
{
    [CrmFieldName("id")] public int? Id { get; set; }
    [CrmFieldName("name")] public string? Name { get; set; }
}

[CrmModule(Module.Contacts)]
public class Contact
{
    [CrmFieldName("id")] public int? Id { get; set; }
    [CrmFieldName("first_name"), BsonElement("first_name")] public string? FirstName { get; set; }
    [CrmFieldName("last_name"), BsonElement("last_name")] public string? LastName { get; set; }
    [CrmFieldName("full_name")] public string? FullName { get; set; }
    [CrmFieldName("account_id")] public int? AccountId { get; set; }
    [CrmRelation("account")] public Account? Account { get; set; }
}
