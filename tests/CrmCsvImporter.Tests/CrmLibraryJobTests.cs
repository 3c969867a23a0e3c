/*
 * Drives CrmManager end to end against the fixture's CRM server: logging in with and without a
 * pin, creating and updating records with and without formula results, paged queries with filters,
 * includes, limits and counts, many-to-many links, file download, config loading and request
 * logging. All tests share one server, so records made by one test stay visible to the others,
 * which is why queries filter on a fresh account id or a distinctive title. Tests needing a pin
 * start a second server through StartAsync and use the URL it returns. One test replaces
 * CrmManager.HttpClient with a handler that fakes endless paging, copying over the original
 * Authorization header. The logging test replaces the global Serilog logger and inspects the
 * rendered messages.
 */
using System.Net;
using System.Text.Json;
using CrmCsvImporterLibrary;
using RestNet.Core;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace CrmCsvImporter.Tests;

/// <summary>
/// The library's public calls, made as a caller makes them, against the stand-in CRM server.
/// </summary>
public class CrmLibraryJobTests : IClassFixture<CrmServerFixture>
{
    private readonly CrmServerFixture _server;

    public CrmLibraryJobTests(CrmServerFixture server) => _server = server;

    /// <summary>
    /// Builds a manager with true as the last argument and never calls AuthenticateCrmManager,
    /// unlike the tests below that pass false and authenticate explicitly.
    /// </summary>
    private CrmManager Login(string? url = null, bool logRequests = false) =>
        new(url ?? _server.Url, CrmServerFixture.Username, CrmServerFixture.Password, logRequests, false, true);

    /// <summary>
    /// Turns each pair into a JsonElement through ToJsonHelper; a repeated field name makes
    /// ToDictionary throw.
    /// </summary>
    private static Dictionary<string, JsonElement> Values(params (string field, string value)[] values) =>
        values.ToDictionary(x => x.field, x => x.value.ToJsonHelper());

    /// <summary>
    /// Drains the whole async stream into a list; limit -1 is the default here, and null fills the
    /// argument between parallelDegree and limit.
    /// </summary>
    private static async Task<List<CrmObjectV2>> Query(CrmManager crm, string module, Dictionary<string, object>? filter = null,
        List<CrmRelation>? include = null, int parallelDegree = 1, int limit = -1, bool logProgress = false) =>
        await crm.QueryAsyncYield(module, CancellationToken.None, filter, include, logProgress, parallelDegree, null, limit).ToListAsync();

    [Fact]
    public async Task LoginWithoutPinOpensTheApi()
    {
        var schema = await Login().GetSchema();

        Assert.False(schema!["contacts"].Attributes!["last_name"].Nullable);
        Assert.Equal(50, schema["contacts"].Attributes!["first_name"].Size);
    }

    [Fact]
    public async Task LoginWithPinSendsThePinFromTheGetter()
    {
        var url = await _server.StartAsync("--pin", "4321");
        var crm = new CrmManager(url, CrmServerFixture.Username, CrmServerFixture.Password, false, false, false);
        var asked = 0;

        // The getter must be called exactly once for a pin-protected server.
        await crm.AuthenticateCrmManager(() => { asked++; return Task.FromResult("4321"); });

        Assert.Equal(1, asked);
        Assert.NotNull(await crm.GetSchema());
    }

    [Fact]
    public async Task LoginRefusesWrongPasswordBlankPinAndWrongPin()
    {
        var wrongPassword = new CrmManager(_server.Url, CrmServerFixture.Username, "wrong", false, false, false);
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => wrongPassword.AuthenticateCrmManager());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

        var url = await _server.StartAsync("--pin", "4321");
        var blank = new CrmManager(url, CrmServerFixture.Username, CrmServerFixture.Password, false, false, false);
        // A whitespace-only pin counts as blank. ThrowsAsync needs the exact type, so this must be
        // a plain Exception, not a subclass.
        var noPin = await Assert.ThrowsAsync<Exception>(() => blank.AuthenticateCrmManager(() => Task.FromResult(" ")));
        Assert.Equal("no pin code entered", noPin.Message);

        // A wrong pin is rejected by the server, which surfaces as HttpRequestException; the same
        // manager is reused after the blank-pin attempt.
        await Assert.ThrowsAsync<HttpRequestException>(() => blank.AuthenticateCrmManager(() => Task.FromResult("1111")));
    }

    [Fact]
    public async Task CreateAndUpdateSendWhatTheFormulasGive()
    {
        var crm = Login();

        // With false the response has no full_name; with true it is first and last name joined by
        // a space, so "Ada" and "Lovelace" give "Ada Lovelace".
        var plain = await crm.CreateEntity("contacts", Values(("first_name", "Ada"), ("last_name", "Plain")), CancellationToken.None, false);
        var computed = await crm.CreateEntity("contacts", Values(("first_name", "Ada"), ("last_name", "Lovelace")), CancellationToken.None, true);
        // Only first_name is sent, yet full_name becomes "Augusta Lovelace", so the stored
        // last_name is combined with the new value.
        var updated = await crm.UpdateEntity("contacts", computed.CrmId, Values(("first_name", "Augusta")), CancellationToken.None, true);
        var updatedPlain = await crm.UpdateEntity("contacts", plain.CrmId, Values(("email", "ada@example.com")), CancellationToken.None, false);

        Assert.False(plain.Fields.ContainsKey("full_name"));
        Assert.Equal("Ada Lovelace", computed.Fields["full_name"].GetString());
        Assert.Equal("Augusta Lovelace", updated.Fields["full_name"].GetString());
        Assert.Equal("ada@example.com", updatedPlain.Fields["email"].GetString());
        // Queries again to show the computed value was stored, not only returned in the update
        // response.
        var stored = (await Query(crm, "contacts", SqlFilter.Eq("id", computed.CrmId))).Single();
        Assert.Equal("Augusta Lovelace", stored.Fields["full_name"].GetString());
    }

    [Fact]
    public async Task QueryReadsEveryPageWithFilterLimitIncludeAndCount()
    {
        var crm = Login();
        var account = await crm.CreateEntity(Module.Accounts, Values(("name", "Paging Ltd")), CancellationToken.None);
        // 260 tickets alternate status, so even i from 0 to 258 gives 130 open ones. Every ticket
        // points at this new account, so tickets from other tests are not counted.
        for (var i = 0; i < 260; i++)
            await crm.CreateEntity("tickets", Values(("title", $"Paging {i}"), ("status", i % 2 == 0 ? "open" : "closed"), ("account_id", account.CrmId)), CancellationToken.None, false);
        var open = SqlFilter.And(SqlFilter.Eq("account_id", account.CrmId), SqlFilter.Eq("status", "open"));

        var all = await Query(crm, "tickets", SqlFilter.Eq("account_id", account.CrmId), parallelDegree: 3, logProgress: true);
        var openOnes = await Query(crm, "tickets", open, [new CrmRelation(TicketsRelations.Account)]);
        // Eight workers must still stop at 3 records.
        var limited = await Query(crm, "tickets", open, limit: 3, parallelDegree: 8);

        Assert.Equal(260, all.Count);
        // The distinct count shows that three parallel workers neither repeated nor skipped a
        // page.
        Assert.Equal(260, all.Select(x => x.CrmId).Distinct().Count());
        Assert.Equal(130, openOnes.Count);
        // Including the Account relation gives each open ticket exactly one included record, the
        // account.
        Assert.All(openOnes, x => Assert.Equal("Paging Ltd", x.Included.Single().Fields["name"].GetString()));
        Assert.Equal(3, limited.Count);
        Assert.Equal(130, await crm.GetCountForFilter("tickets", open));
    }

    /// <summary>
    /// Sends every page request as a request for page 1, so the pages never run out, after a delay.
    /// </summary>
    private sealed class EndlessPages(TimeSpan delay) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Incremented with Interlocked because query workers send requests concurrently.
        /// </summary>
        public int Requests;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Interlocked.Increment(ref Requests);
            await Task.Delay(delay, ct);
            // Rewrites page[number]=N, with the bracket raw or encoded as %5D, to 1 and keeps the
            // prefix through ${1}, so the server keeps returning the first page.
            request.RequestUri = new Uri(System.Text.RegularExpressions.Regex.Replace(request.RequestUri!.AbsoluteUri, @"(number(\]|%5D)=)\d+", "${1}1"));
            return await base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task QueryStopsItsWorkersWhenLeftEarlyAndFailsOnPagesThatTimeOut()
    {
        var crm = Login();
        var auth = crm.HttpClient.DefaultRequestHeaders.Authorization;
        await crm.CreateEntity("tickets", Values(("title", "Endless")), CancellationToken.None, false);
        var endless = new EndlessPages(TimeSpan.Zero);
        crm.HttpClient = new HttpClient(endless) { DefaultRequestHeaders = { Authorization = auth } };

        await foreach (var _ in crm.QueryAsyncYield("tickets", CancellationToken.None, SqlFilter.Eq("title", "Endless"), null, false, 3))
            break;
        // Waits for requests already in flight, then checks that no new request arrives during the
        // next 500 ms.
        await Task.Delay(100);
        var afterStop = endless.Requests;
        await Task.Delay(500);
        Assert.Equal(afterStop, endless.Requests);

        // The handler never answers, so the 50 ms client timeout cancels the request. That shows
        // up as an OperationCanceledException subtype, hence ThrowsAnyAsync.
        crm.HttpClient = new HttpClient(new EndlessPages(Timeout.InfiniteTimeSpan)) { Timeout = TimeSpan.FromMilliseconds(50), DefaultRequestHeaders = { Authorization = auth } };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Query(crm, "tickets"));
    }

    [Fact]
    public async Task FilterValuesWithUrlCharactersMatch()
    {
        var crm = Login();
        // The name contains &, + and #, which have meaning in a URL query; one exact match shows
        // the filter value reached the server intact.
        await crm.CreateEntity("accounts", Values(("name", "Smith & Sons + Co #1")), CancellationToken.None, false);

        var found = await Query(crm, "accounts", SqlFilter.Eq("name", "Smith & Sons + Co #1"));

        Assert.Single(found);
    }

    [Fact]
    public async Task ManyToManyRelationLinksBothRecords()
    {
        var crm = Login();
        var contact = await crm.CreateEntity("contacts", Values(("last_name", "Related")), CancellationToken.None, false);
        var account = await crm.CreateEntity("accounts", Values(("name", "Related Ltd")), CancellationToken.None, false);

        await crm.CreateManyToManyRelation("contacts", "accounts", contact.CrmId, account.CrmId);
        var read = (await Query(crm, "contacts", SqlFilter.Eq("id", contact.CrmId), [new CrmRelation("accounts")])).Single();

        Assert.Equal(account.CrmId, read.Included.Single().CrmId);
        // A whitespace-only id is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => crm.CreateManyToManyRelation("contacts", "accounts", contact.CrmId, " "));
    }

    [Fact]
    public async Task FileComesBackByteForByte()
    {
        var crm = Login();
        var contact = await crm.CreateEntity("contacts", Values(("last_name", "Filed")), CancellationToken.None, false);
        // Includes 0, 250, 255, LF and CR, bytes that text decoding or line-ending handling would
        // alter.
        byte[] bytes = [0, 1, 2, 250, 255, 10, 13];
        using var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "data.bin" } };
        // Uploads through the manager's authorized HttpClient and reads the new file's id from
        // data.id in the JSON response.
        var upload = await crm.HttpClient.PostAsync($"{crm.GetApiBaseUrl()}/contacts/{contact.CrmId}/files", form);
        var fileId = JsonDocument.Parse(await upload.Content.ReadAsStringAsync()).RootElement.GetProperty("data").GetProperty("id").GetString();

        Assert.Equal(bytes, await crm.GetActualFileBytesByCrmId(int.Parse(fileId!)));
    }

    [Fact]
    public void ConfigListKeepsActiveEntriesAndLogsIn()
    {
        // Writes configs.json into the test output directory with one active and one inactive
        // entry; only the active one must be returned.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "configs.json"), JsonSerializer.Serialize(new[]
        {
            new { Active = true, Name = "on", CrmUrl = _server.Url, CrmUsername = CrmServerFixture.Username, CrmPassword = CrmServerFixture.Password },
            new { Active = false, Name = "off", CrmUrl = _server.Url, CrmUsername = "x", CrmPassword = "y" },
        }));

        var configs = Config.GetConfigList(true);

        Assert.Equal("on", Assert.Single(configs).Name);
        // A set Authorization header shows that GetCrmManager logged in.
        Assert.NotNull(configs[0].GetCrmManager().HttpClient.DefaultRequestHeaders.Authorization);
    }

    private sealed class Capture : ILogEventSink
    {
        public readonly List<string> Lines = [];
        /// <summary>
        /// Locked because events may be emitted from several threads; the assertion reads under the
        /// same lock.
        /// </summary>
        public void Emit(LogEvent logEvent) { lock (Lines) Lines.Add(logEvent.RenderMessage()); }
    }

    [Fact]
    public async Task RequestLoggingWritesEachExchange()
    {
        var capture = new Capture();
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(capture).CreateLogger();

        await Login(logRequests: true).CreateEntity("accounts", Values(("name", "Logged Ltd")), CancellationToken.None, false);

        lock (capture.Lines)
            Assert.Contains(capture.Lines, x => x.Contains("POST") && x.Contains("/api/v1/accounts") && x.Contains("Logged Ltd") && x.Contains("201"));
    }
}
