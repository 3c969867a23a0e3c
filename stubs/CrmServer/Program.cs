// Stand-in for the CRM's REST API (JSON:API style, under /api/v1/), which can't be had here.
// It keeps its records in memory and answers only the requests that the two clients send: login
// (sessions, PIN, bearer token), schema, paged filtered reads with includes, counts, create,
// update, delete, relations, field formulas, files and module tools. Its login comes from
// crmserver.json or the command line, its modules from schema.json.
// Start: dotnet run --project stubs/CrmServer -- --urls http://127.0.0.1:5080 [--pin 1234]
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CrmServer;

public static class CrmStandIn
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "crmserver.json"), optional: true);
        builder.Configuration.AddCommandLine(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var crm = new Crm(app.Configuration);

        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            var open = path is "/api/v1/sessions" or "/api/v1/pin" or "/api/v1/auth";
            if (!open && !crm.IsValidToken(ctx.Request.Headers.Authorization.ToString()))
            {
                await Send(ctx, Crm.Error(401, "Missing or expired bearer token"));
                return;
            }
            await next();
        });

        app.MapPost("/api/v1/sessions", async ctx => await Send(ctx, crm.CreateSession(ctx, await Body(ctx))));
        app.MapPost("/api/v1/pin", async ctx => await Send(ctx, crm.ConfirmPin(ctx, await Body(ctx))));
        app.MapPost("/api/v1/auth", async ctx => await Send(ctx, crm.IssueToken(ctx, await Body(ctx))));
        app.MapGet("/api/v1/schema", async ctx => await Send(ctx, (200, crm.Schema)));
        app.MapGet("/api/v1/schema/{module}", async (HttpContext ctx, string module) => await Send(ctx, crm.ModuleSchema(module)));
        app.MapPost("/api/v1/reporting", async ctx => await Send(ctx, crm.Count(await Body(ctx))));
        app.MapPost("/api/v1/fieldformulas", async ctx => await Send(ctx, crm.RunFormulas(await Body(ctx))));
        app.MapGet("/api/v1/files/{id:int}", async (HttpContext ctx, int id) => await Send(ctx, crm.FileInfo(ctx, id)));
        app.MapGet("/api/v1/files/{id:int}/download", async (HttpContext ctx, int id) => await crm.Download(ctx, id));
        app.MapPost("/api/v1/crm2/run_module_tools/{module}/{id:int}/{toolId:int}", async (HttpContext ctx, string module, int id, int toolId) =>
            await Send(ctx, crm.RunModuleTool(module, id, toolId, ctx.Request.Query["lang"])));
        app.MapGet("/api/v1/{module}", async (HttpContext ctx, string module) => await Send(ctx, crm.Read(ctx.Request.Query, module, null, null)));
        app.MapGet("/api/v1/{module}/{id:int}", async (HttpContext ctx, string module, int id) => await Send(ctx, crm.Read(ctx.Request.Query, module, id, null)));
        app.MapGet("/api/v1/{root}/{id:int}/{module}", async (HttpContext ctx, string root, int id, string module) => await Send(ctx, crm.Read(ctx.Request.Query, module, id, root)));
        app.MapPost("/api/v1/{module}", async (HttpContext ctx, string module) => await Send(ctx, crm.Save(module, null, await Body(ctx))));
        app.MapMethods("/api/v1/{module}/{id:int}", ["PATCH"], async (HttpContext ctx, string module, int id) => await Send(ctx, crm.Save(module, id, await Body(ctx))));
        app.MapDelete("/api/v1/{module}/{id:int}", async (HttpContext ctx, string module, int id) => await Send(ctx, crm.Delete(module, id)));
        app.MapPost("/api/v1/{module}/{id:int}/relationships/{other}", async (HttpContext ctx, string module, int id, string other) =>
            await Send(ctx, crm.Relate(module, id, other, await Body(ctx))));
        app.MapPost("/api/v1/{module}/{id:int}/files", async (HttpContext ctx, string module, int id) => await Send(ctx, await crm.Upload(ctx, module, id)));
        return app;
    }

    private static async Task<JObject> Body(HttpContext ctx)
    {
        var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
    }

    private static async Task Send(HttpContext ctx, (int status, JToken body) answer)
    {
        ctx.Response.StatusCode = answer.status;
        ctx.Response.ContentType = "application/vnd.api+json";
        await ctx.Response.WriteAsync(answer.body.ToString(Formatting.None));
    }
}

internal sealed class Record
{
    public int Id;
    public string Type = "";
    public JObject Attributes = new();
    // Links stored through the relationships endpoint, by relationship name.
    public Dictionary<string, List<(string type, int id)>> Links = new();
}

internal sealed class StoredFile
{
    public string Name = "";
    public string ContentType = "";
    public byte[] Bytes = [];
}

internal sealed class Crm
{
    private readonly object _gate = new();
    private readonly string _username, _password, _pin;
    private readonly TimeSpan _tokenLifetime;
    private readonly Dictionary<string, DateTime> _tokens = new();
    private readonly Dictionary<string, bool> _sessions = new(); // session id -> PIN confirmed
    private readonly Dictionary<string, SortedDictionary<int, Record>> _records = new();
    private readonly Dictionary<int, StoredFile> _files = new();
    private int _nextId = 1;

    public readonly JObject Schema;

    public Crm(IConfiguration config)
    {
        _username = config["username"] ?? "";
        _password = config["password"] ?? "";
        _pin = config["pin"] ?? "";
        _tokenLifetime = TimeSpan.FromMinutes(double.Parse(config["tokenMinutes"] ?? "60", CultureInfo.InvariantCulture));
        Schema = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.json")));
        foreach (var module in Schema.Properties())
            _records[module.Name] = new SortedDictionary<int, Record>();
    }

    public static (int, JToken) Error(int status, string detail) =>
        (status, new JObject { ["errors"] = new JArray(new JObject { ["status"] = status.ToString(), ["detail"] = detail }) });

    // ---- login ----------------------------------------------------------------------------

    private bool IsLogin(JToken? email, JToken? password) => (string?)email == _username && (string?)password == _password;

    public (int, JToken) CreateSession(HttpContext ctx, JObject body)
    {
        var attributes = body["data"]?["attributes"];
        if (!IsLogin(attributes?["email"], attributes?["password"]))
            return Error(401, "Invalid username or password");

        var sessionId = Guid.NewGuid().ToString("N");
        lock (_gate) _sessions[sessionId] = _pin == "";
        ctx.Response.Cookies.Append("crm_session", sessionId);
        var meta = _pin == "" ? new JObject() : new JObject
        {
            ["authentication"] = new JObject { ["type"] = "pin", ["required"] = true, ["message"] = "Enter the PIN code" }
        };
        return (200, new JObject
        {
            ["data"] = new JObject
            {
                ["type"] = "sessions", ["id"] = sessionId,
                ["attributes"] = new JObject { ["expires_at"] = DateTime.UtcNow.Add(_tokenLifetime).ToString("s"), ["language"] = "en_us" },
            },
            ["meta"] = meta,
        });
    }

    public (int, JToken) ConfirmPin(HttpContext ctx, JObject body)
    {
        var sessionId = ctx.Request.Cookies["crm_session"] ?? "";
        lock (_gate)
        {
            if (!_sessions.ContainsKey(sessionId))
                return Error(401, "No session: log in first");
            if (_pin == "" || (string?)body["pin"] != _pin)
                return Error(401, "Invalid PIN code");
            _sessions[sessionId] = true;
        }
        return (200, new JObject { ["meta"] = new JObject { ["authenticated"] = true } });
    }

    public (int, JToken) IssueToken(HttpContext ctx, JObject body)
    {
        bool allowed;
        lock (_gate)
        {
            if (string.IsNullOrEmpty((string?)body["email"]) && string.IsNullOrEmpty((string?)body["password"]))
                allowed = _sessions.TryGetValue(ctx.Request.Cookies["crm_session"] ?? "", out var confirmed) && confirmed;
            else
                allowed = IsLogin(body["email"], body["password"]) && _pin == "";
        }
        if (!allowed)
            return Error(401, _pin == "" ? "Invalid username or password" : "Log in with a session and its PIN code");

        var token = Guid.NewGuid().ToString("N");
        lock (_gate) _tokens[token] = DateTime.UtcNow.Add(_tokenLifetime);
        return (200, new JValue(token));
    }

    public bool IsValidToken(string header)
    {
        var token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : "";
        lock (_gate) return _tokens.TryGetValue(token, out var expires) && expires > DateTime.UtcNow;
    }

    // ---- schema and records ---------------------------------------------------------------

    public (int, JToken) ModuleSchema(string module) =>
        Schema[module] is JObject definition ? (200, definition) : Error(404, $"Unknown module {module}");

    private JObject Fields(string module) => (JObject)Schema[module]!["attributes"]!;

    private JObject Relationships(string module) => Schema[module]?["relationships"] as JObject ?? new JObject();

    private Record? Find(string type, int id) =>
        _records.TryGetValue(type, out var table) && table.TryGetValue(id, out var record) ? record : null;

    private static JToken? Field(Record record, string name) => name == "id" ? new JValue(record.Id) : record.Attributes[name];

    /// <summary>
    /// The records a relationship of a record points at: through its own field (to-one), through a
    /// field of the other module (to-many), and through stored links.
    /// </summary>
    private (bool toMany, List<Record> records) Linked(Record record, string name)
    {
        var found = new List<Record>();
        var toMany = true;
        if (Relationships(record.Type)[name] is JObject definition)
        {
            var type = (string)definition["type"]!;
            if (definition["field"] is JValue field)
            {
                toMany = false;
                if (int.TryParse(Text(record.Attributes[(string)field!]), out var id) && Find(type, id) is Record one)
                    found.Add(one);
            }
            else if (definition["inverse"] is JValue inverse)
            {
                found.AddRange(_records[type].Values.Where(x => Text(x.Attributes[(string)inverse!]) == record.Id.ToString()));
            }
        }
        foreach (var (type, id) in record.Links.GetValueOrDefault(name) ?? [])
            if (Find(type, id) is Record linked && !found.Contains(linked))
                found.Add(linked);
        return (toMany, found);
    }

    private JObject Resource(Record record, Dictionary<string, HashSet<string>> sparse)
    {
        var attributes = sparse.TryGetValue(record.Type, out var wanted)
            ? new JObject(record.Attributes.Properties().Where(x => wanted.Contains(x.Name)))
            : (JObject)record.Attributes.DeepClone();
        var relationships = new JObject();
        foreach (var name in Relationships(record.Type).Properties().Select(x => x.Name).Union(record.Links.Keys))
        {
            var (toMany, linked) = Linked(record, name);
            var links = linked.Select(x => new JObject { ["type"] = x.Type, ["id"] = x.Id.ToString() });
            relationships[name] = new JObject { ["data"] = toMany ? new JArray(links) : (JToken?)links.FirstOrDefault() ?? JValue.CreateNull() };
        }
        return new JObject { ["id"] = record.Id.ToString(), ["type"] = record.Type, ["attributes"] = attributes, ["relationships"] = relationships };
    }

    public (int, JToken) Read(IQueryCollection query, string module, int? id, string? root)
    {
        lock (_gate)
        {
            if (!_records.TryGetValue(module, out var table) || (root != null && !_records.ContainsKey(root)))
                return Error(404, $"Unknown module {(root != null && !_records.ContainsKey(root) ? root : module)}");

            var sparse = query.Keys.Where(x => x.StartsWith("fields[") && x.EndsWith("]"))
                .ToDictionary(x => x[7..^1], x => query[x].ToString().Split(',').ToHashSet());

            IEnumerable<Record> rows;
            if (root != null)
            {
                var parent = Find(root, id!.Value);
                if (parent == null)
                    return Error(404, $"{root} {id} not found");
                rows = Relationships(root).Properties().Select(x => x.Name).Union(parent.Links.Keys)
                    .SelectMany(x => Linked(parent, x).records).Where(x => x.Type == module).Distinct();
            }
            else if (id != null)
            {
                if (!table.TryGetValue(id.Value, out var single))
                    return Error(404, $"{module} {id} not found");
                var document = new JObject { ["data"] = Resource(single, sparse) };
                AddIncluded(document, [single], query["include"], sparse);
                return (200, document);
            }
            else
            {
                rows = table.Values;
            }

            var filterText = query["filter"].ToString();
            if (filterText != "")
            {
                JToken filter;
                try { filter = JToken.Parse(filterText); }
                catch (JsonException e) { return Error(400, "Invalid filter: " + e.Message); }
                rows = rows.Where(x => Matches(x, filter));
            }

            var list = Sort(rows, query["sort"].ToString()).ToList();
            var size = int.TryParse(query["page[size]"], out var s) && s > 0 ? s : 100;
            var number = int.TryParse(query["page[number]"], out var n) && n > 0 ? n : 1;
            var page = list.Skip((number - 1) * size).Take(size).ToList();

            var result = new JObject
            {
                ["data"] = new JArray(page.Select(x => Resource(x, sparse))),
                ["meta"] = new JObject { ["results"] = list.Count },
            };
            AddIncluded(result, page, query["include"], sparse);
            return (200, result);
        }
    }

    private void AddIncluded(JObject document, List<Record> records, string? include, Dictionary<string, HashSet<string>> sparse)
    {
        if (string.IsNullOrWhiteSpace(include))
            return;
        var included = new List<Record>();
        foreach (var path in include.Split(','))
        {
            var current = records;
            foreach (var name in path.Trim().Split('.'))
            {
                current = current.SelectMany(x => Linked(x, name).records).Distinct().ToList();
                included.AddRange(current.Where(x => !included.Contains(x)));
            }
        }
        document["included"] = new JArray(included.Select(x => Resource(x, sparse)));
    }

    private static IEnumerable<Record> Sort(IEnumerable<Record> rows, string sort)
    {
        var keys = sort == "" ? ["id"] : sort.Split(',');
        IOrderedEnumerable<Record>? ordered = null;
        foreach (var key in keys)
        {
            var field = key.TrimStart('-');
            var comparer = Comparer<Record>.Create((a, b) => Compare(Field(a, field), Field(b, field)));
            ordered = key.StartsWith('-')
                ? ordered == null ? rows.OrderDescending(comparer) : ordered.ThenByDescending(x => x, comparer)
                : ordered == null ? rows.Order(comparer) : ordered.ThenBy(x => x, comparer);
        }
        return ordered!.ThenBy(x => x.Id);
    }

    // ---- filters --------------------------------------------------------------------------

    /// <summary>
    /// Both filter forms: {"$op":[field, args...]} with $and/$or lists, and {field:{"$op":value}}
    /// or {field:value}, where several keys of one object must all hold.
    /// </summary>
    private static bool Matches(Record record, JToken filter)
    {
        if (filter is JArray all)
            return all.All(x => Matches(record, x));
        if (filter is not JObject conditions)
            return true;

        foreach (var condition in conditions.Properties())
        {
            var holds = condition.Name switch
            {
                "$and" => condition.Value.All(x => Matches(record, x)),
                "$or" => condition.Value.Any(x => Matches(record, x)),
                _ when condition.Name.StartsWith('$') && condition.Value is JArray args =>
                    Test(condition.Name, Field(record, (string)args[0]!), args.Skip(1).ToList()),
                _ when condition.Value is JObject operators && operators.Properties().All(x => x.Name.StartsWith('$')) =>
                    operators.Properties().All(x => Test(x.Name, Field(record, condition.Name), [x.Value])),
                _ => Test("$eq", Field(record, condition.Name), [condition.Value]),
            };
            if (!holds)
                return false;
        }
        return true;
    }

    private static bool Test(string op, JToken? value, List<JToken> args) => op switch
    {
        "$eq" => Compare(value, args[0]) == 0,
        "$ne" => Compare(value, args[0]) != 0,
        "$lt" => Compare(value, args[0]) < 0,
        "$lte" => Compare(value, args[0]) <= 0,
        "$gt" => Compare(value, args[0]) > 0,
        "$gte" => Compare(value, args[0]) >= 0,
        "$between" => Compare(value, args[0]) >= 0 && Compare(value, args[1]) <= 0,
        "$in" => args[0].Any(x => Compare(value, x) == 0),
        "$nin" => !args[0].Any(x => Compare(value, x) == 0),
        "$like" => Text(value) is string text && Regex.IsMatch(text,
            "^" + Regex.Escape(Text(args[0]) ?? "").Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline),
        _ => throw new BadHttpRequestException("Unknown filter operator " + op),
    };

    private static string? Text(JToken? token) => token == null || token.Type == JTokenType.Null
        ? null
        : token.Type switch
        {
            JTokenType.String => (string)token!,
            JTokenType.Boolean => (bool)token ? "1" : "0",
            JTokenType.Integer or JTokenType.Float => Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture),
            _ => token.ToString(Formatting.None),
        };

    /// <summary>
    /// Numbers compare as numbers, other values as text without regard to case; null is lowest.
    /// </summary>
    private static int Compare(JToken? a, JToken? b)
    {
        string? x = Text(a), y = Text(b);
        if (x == null || y == null)
            return x == null ? (y == null ? 0 : -1) : 1;
        if (decimal.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var dx) &&
            decimal.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out var dy))
            return dx.CompareTo(dy);
        return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
    }

    public (int, JToken) Count(JObject body)
    {
        var module = (string?)body["from"] ?? "";
        lock (_gate)
        {
            if (!_records.TryGetValue(module, out var table))
                return Error(404, $"Unknown module {module}");
            var where = body["where"];
            var count = table.Values.Count(x => where == null || where.Type == JTokenType.Null || Matches(x, where));
            return (200, new JObject { ["data"] = new JArray(new JObject { ["value"] = count.ToString() }), ["meta"] = new JObject { ["results"] = 1 } });
        }
    }

    // ---- writing --------------------------------------------------------------------------

    /// <summary>
    /// Refuses a write as the CRM does: an unknown field, a value longer than its field's size, or
    /// a non-nullable field left null or, on create, left out.
    /// </summary>
    private string? Refusal(string module, JObject attributes, bool create)
    {
        var fields = Fields(module);
        foreach (var attribute in attributes.Properties())
        {
            if (fields[attribute.Name] is not JObject field)
                return $"Unknown field '{attribute.Name}' for {module}";
            if ((bool?)field["nullable"] == false && attribute.Value.Type == JTokenType.Null)
                return $"Field '{attribute.Name}' cannot be empty";
            if ((string?)field["_type"] == "string" && (int?)field["size"] is int size && (Text(attribute.Value)?.Length ?? 0) > size)
                return $"Value of field '{attribute.Name}' is too long (max {size} characters)";
        }
        if (create)
            foreach (var field in fields.Properties().Where(x => (bool?)x.Value["nullable"] == false && attributes[x.Name] == null))
                return $"Field '{field.Name}' is required";
        return null;
    }

    public (int, JToken) Save(string module, int? id, JObject body)
    {
        var attributes = body["data"]?["attributes"] as JObject ?? new JObject();
        lock (_gate)
        {
            if (!_records.TryGetValue(module, out var table))
                return Error(404, $"Unknown module {module}");
            Record? record = null;
            if (id != null && !table.TryGetValue(id.Value, out record))
                return Error(404, $"{module} {id} not found");
            if (Refusal(module, attributes, record == null) is string refusal)
                return Error(422, refusal);

            if (record == null)
            {
                record = new Record { Id = _nextId++, Type = module };
                table[record.Id] = record;
            }
            record.Attributes.Merge(attributes, new JsonMergeSettings { MergeNullValueHandling = MergeNullValueHandling.Merge });
            return (id == null ? 201 : 200, new JObject { ["data"] = Resource(record, new()) });
        }
    }

    public (int, JToken) Delete(string module, int id)
    {
        lock (_gate)
        {
            if (!_records.TryGetValue(module, out var table) || !table.Remove(id))
                return Error(404, $"{module} {id} not found");
            return (200, new JObject { ["meta"] = new JObject { ["deleted"] = id.ToString() } });
        }
    }

    /// <summary>
    /// Links the record to each given record, and each of those back to it.
    /// </summary>
    public (int, JToken) Relate(string module, int id, string other, JObject body)
    {
        lock (_gate)
        {
            var record = Find(module, id);
            if (record == null)
                return Error(404, $"{module} {id} not found");
            foreach (var link in body["data"] as JArray ?? [])
            {
                var type = (string?)link["type"] ?? other;
                if (!int.TryParse((string?)link["id"], out var otherId) || Find(type, otherId) is not Record target)
                    return Error(404, $"{type} {link["id"]} not found");
                Add(record, other, target);
                Add(target, module, record);
            }
            return (200, new JObject { ["data"] = Resource(record, new())["relationships"]![other]!["data"] });
        }

        static void Add(Record from, string name, Record to)
        {
            var links = from.Links.TryGetValue(name, out var list) ? list : from.Links[name] = [];
            if (!links.Contains((to.Type, to.Id)))
                links.Add((to.Type, to.Id));
        }
    }

    // ---- field formulas -------------------------------------------------------------------

    /// <summary>
    /// The given values with every formula field of the module computed over them; on save of an
    /// existing record its stored values fill what was not given.
    /// </summary>
    private JObject Formulas(string module, JObject values, string? id)
    {
        var known = new JObject();
        lock (_gate)
            if (int.TryParse(id, out var recordId) && Find(module, recordId) is Record record)
                known.Merge(record.Attributes);
        known.Merge(values);

        var result = (JObject)values.DeepClone();
        foreach (var field in Schema[module]?["attributes"] is JObject fields ? fields.Properties() : [])
            if ((string?)field.Value["formula"] is string formula)
                result[field.Name] = Regex.Replace(formula, @"\{\{(\w+)\}\}", m => Text(known[m.Groups[1].Value]) ?? "").Trim();
        return result;
    }

    /// <summary>
    /// Two request forms: {event:{type},context:{id,values,type}}, and a JSON:API document with
    /// meta.formula_type whose included rows take their values from meta.rows.
    /// </summary>
    public (int, JToken) RunFormulas(JObject body)
    {
        if (body["context"] is JObject context)
        {
            var module = (string?)context["type"] ?? "";
            if (Schema[module] == null)
                return Error(422, $"Unknown module {module}");
            var id = (string?)context["id"];
            var attributes = Formulas(module, context["values"] as JObject ?? new JObject(), id);
            return (200, new JObject { ["data"] = new JObject { ["id"] = string.IsNullOrEmpty(id) ? null : id, ["type"] = module, ["attributes"] = attributes } });
        }

        var data = body["data"] as JObject;
        var type = (string?)data?["type"] ?? "";
        if (data == null || Schema[type] == null)
            return Error(422, $"Unknown module {type}");
        var result = new JObject { ["data"] = data.DeepClone() };
        result["data"]!["attributes"] = Formulas(type, data["attributes"] as JObject ?? new JObject(), (string?)data["id"]);
        if (body["included"] is JArray rows)
        {
            var rowValues = body["meta"]?["rows"]?.First as JArray ?? new JArray();
            result["included"] = new JArray(rows.Select((row, i) => new JObject
            {
                ["type"] = row["type"],
                ["attributes"] = Formulas((string?)row["type"] ?? "", rowValues.ElementAtOrDefault(i) as JObject ?? new JObject(), null),
            }));
        }
        return (200, result);
    }

    // ---- files and module tools -----------------------------------------------------------

    private JObject FileResource(HttpContext ctx, int id, StoredFile file)
    {
        var self = $"{ctx.Request.Scheme}://{ctx.Request.Host}/api/v1/files/{id}";
        return new JObject
        {
            ["id"] = id.ToString(), ["type"] = "files",
            ["attributes"] = new JObject { ["file_name"] = file.Name, ["content_type"] = file.ContentType, ["file_size"] = file.Bytes.Length },
            ["links"] = new JObject { ["self"] = self, ["inline"] = self + "/download", ["download"] = self + "/download" },
        };
    }

    public async Task<(int, JToken)> Upload(HttpContext ctx, string module, int id)
    {
        if (!ctx.Request.HasFormContentType || (await ctx.Request.ReadFormAsync()).Files["file"] is not IFormFile upload)
            return Error(422, "A multipart part named 'file' is required");
        using var copy = new MemoryStream();
        await upload.CopyToAsync(copy);
        lock (_gate)
        {
            if (Find(module, id) == null)
                return Error(404, $"{module} {id} not found");
            var file = new StoredFile { Name = upload.FileName, ContentType = upload.ContentType ?? "application/octet-stream", Bytes = copy.ToArray() };
            var fileId = _nextId++;
            _files[fileId] = file;
            var resource = FileResource(ctx, fileId, file);
            return (201, new JObject { ["data"] = resource, ["links"] = new JObject { ["self"] = resource["links"]!["self"] } });
        }
    }

    public (int, JToken) FileInfo(HttpContext ctx, int id)
    {
        lock (_gate)
            return _files.TryGetValue(id, out var file) ? (200, new JObject { ["data"] = FileResource(ctx, id, file) }) : Error(404, $"File {id} not found");
    }

    public async Task Download(HttpContext ctx, int id)
    {
        StoredFile? file;
        lock (_gate) _files.TryGetValue(id, out file);
        if (file == null)
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        ctx.Response.ContentType = file.ContentType;
        await ctx.Response.Body.WriteAsync(file.Bytes);
    }

    /// <summary>
    /// The stand-in runs no tool; it checks the record and answers what it was asked to run.
    /// </summary>
    public (int, JToken) RunModuleTool(string module, int id, int toolId, string? lang)
    {
        lock (_gate)
            return Find(module, id) == null
                ? Error(404, $"{module} {id} not found")
                : (200, new JObject { ["meta"] = new JObject { ["module"] = module, ["id"] = id.ToString(), ["tool_id"] = toolId.ToString(), ["lang"] = lang, ["result"] = "ran" } });
    }
}
