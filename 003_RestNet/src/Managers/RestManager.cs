/*
 * Wraps a CRM JSON:API REST service over RestSharp. Callers register each API root with an
 * authenticator first; every request method then finds that endpoint by normalized URL and lets
 * its authenticator decorate the request before executing it. Schemas are fetched from the schema
 * resource, stripped of virtual fields, frozen into case-insensitive read-only snapshots and
 * cached per endpoint until the next full UTC hour. Create and update calls can first run the
 * server's field formulas (on_create, then on_save) and merge the caller's values back in before
 * the real POST or PATCH. CreateWithRowFormulas chains formula calls, an entity POST and one
 * SaveManager save per child row.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestNet.DataObjects;
using static RestNet.DataObjects.Schema;
using RestNet.Helper;
using RestNet.Core;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;

namespace RestNet.Managers
{
    public static class RestManager
    {
        private static readonly ConcurrentDictionary<string, Endpoint> _endpoints =
            new ConcurrentDictionary<string, Endpoint>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Schema cache keyed by Endpoint.BaseUrl. Each SchemaCacheItem carries its own lock
        /// object, snapshot and expiry time, so a slow schema load for one endpoint does not block
        /// readers of another endpoint.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SchemaCacheItem> _schemas =
            new ConcurrentDictionary<string, SchemaCacheItem>(StringComparer.OrdinalIgnoreCase);

        // Resolve by any client URL, normalize, throw if missing
        private static Endpoint GetEndpoint(string url)
        {
            // Normalizing first lets a caller pass either the site root or the API root, and both
            // reach the same key. Null or blank input fails inside NormalizeBaseUrl with
            // ArgumentException before the lookup. It behaves the same as GetEndpointOrThrow.
            var baseUrl = NormalizeBaseUrl(url);
            if (_endpoints.TryGetValue(baseUrl, out var endpoint))
                return endpoint;

            throw new InvalidOperationException($"Endpoint '{baseUrl}' is not registered.");
        }

        private static Endpoint GetEndpointOrThrow(string baseOrAnyUrl)
        {
            var baseUrl = NormalizeBaseUrl(baseOrAnyUrl);
            if (_endpoints.TryGetValue(baseUrl, out var endpoint))
                return endpoint;

            throw new InvalidOperationException($"Endpoint '{baseUrl}' is not registered.");
        }

        /// <summary>
        /// Downloads the complete schema (module null) and turns it into module name → field name →
        /// DatabaseColumnAttributes. It expects a top-level object with one property per module,
        /// whose value contains an "attributes" object that holds one property per field.
        /// </summary>
        private static Dictionary<string, Dictionary<string, DatabaseColumnAttributes>> LoadAndParseSchema(Endpoint endpoint)
        {
            var jsonText = LoadSchema(endpoint.BaseUrl, null);
            var obj = JObject.Parse(jsonText);

            // Only non-virtual attributes
            bool IsNonvirtual(JToken y) =>
                !y.Children().Children().Any(z => ((JProperty)z).Name == "_type"
                    && z.First().Value<string>() == "virtual");

            // Trace: {"accounts":{"attributes":{"name":{…},"sum":{"_type":"virtual",…}}}} yields
            // accounts → {name}, because a field is dropped only when its own object has a "_type"
            // property equal to "virtual". A module value without an "attributes" property makes
            // First throw InvalidOperationException. Two module names that differ only in case
            // make ToDictionary throw. The inner maps use the default case-sensitive comparer,
            // which FreezeDeep later replaces.
            return obj.Children().ToDictionary(
                tokenChild => ((JProperty)tokenChild).Name,                   // module
                tokenChild => tokenChild
                    .First()
                    .First(y => ((JProperty)y).Name == "attributes")
                    .First()                                                    // -> attributes     
                    .Where(IsNonvirtual)
                    .ToDictionary(
                        y => ((JProperty)y).Name,                                 // field key
                        y => y.First().ToObject<DatabaseColumnAttributes>()       // DTO
                    ),
                StringComparer.OrdinalIgnoreCase
            );
        }

        // region SCHEMA -------------------------------------------------------------------

        /// <summary>
        /// Get schema from client root url /api/v1/schema, or /api/v1/schema/{module} when a module is given.
        /// </summary>
        /// <param name="baseUrl">Crm base url.</param>
        /// <param name="module">Module name, or null for the complete schema.</param>
        /// <returns>Json in text format.</returns>
        public static string LoadSchema(string baseUrl, string module)
        {
            // Endpoint.BaseUrl always ends in "/api/v1/", so the relative resource lands under the
            // API root. Module "Accounts" becomes ".../api/v1/schema/accounts", and a null or
            // blank module requests ".../api/v1/schema".
            var endpoint = GetEndpointOrThrow(baseUrl);

            using var rest = new RestClient(endpoint.BaseUrl);
            var request = new RestRequest(string.IsNullOrWhiteSpace(module) ? "schema" : "schema/" + module.ToLowerInvariant())
            {
                RequestFormat = DataFormat.Json
            };
            request.AddHeader("Accept", "application/vnd.api+json");

            // Auth is optional: an endpoint registered with a null authenticator sends the request
            // without any authentication.
            endpoint.Auth?.Authenticate(rest, request, endpoint.BaseUrl);

            var response = rest.Execute(request);
            // A non-2xx response throws CrmException with the numeric status and the raw body. A
            // success with null content returns an empty string, which JObject.Parse in
            // LoadAndParseSchema would then reject.
            if (!response.IsSuccessful)
                throw new CrmException($"Schema request failed ({(int)response.StatusCode}): {response.Content}");
            return response.Content ?? string.Empty;
        }

        /// <summary>
        /// Builds a new outer map that keeps the source's comparer, and copies each inner map under
        /// OrdinalIgnoreCase. It then wraps both levels read-only, so a cached snapshot can be
        /// shared by many callers and queried case-insensitively at both levels. Later changes to
        /// the source dictionaries do not reach the result.
        /// </summary>
        private static ReadOnlyDictionary<string, ReadOnlyDictionary<string, DatabaseColumnAttributes>> FreezeDeep(
            Dictionary<string, Dictionary<string, DatabaseColumnAttributes>> source)
        {
            var outer = new Dictionary<string, ReadOnlyDictionary<string, DatabaseColumnAttributes>>(source.Comparer);
            foreach (var kv in source)
            {
                var innerCopy = new Dictionary<string, DatabaseColumnAttributes>(kv.Value, System.StringComparer.OrdinalIgnoreCase);
                outer[kv.Key] = new ReadOnlyDictionary<string, DatabaseColumnAttributes>(innerCopy);
            }
            return new ReadOnlyDictionary<string, ReadOnlyDictionary<string, DatabaseColumnAttributes>>(outer);
        }

        /// <summary>
        /// Truncates the current UTC time to the hour and adds one hour, so 14:37:12 gives
        /// 15:00:00. A schema loaded at 14:59 therefore expires about a minute later, and one
        /// loaded at 15:00:01 lives almost a full hour.
        /// </summary>
        private static DateTime GetNextTopOfTheHour()
        {
            var now = DateTime.UtcNow;
            return new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(1);
        }

        /// <summary>
        /// Get the complete schema for the CRM instance.
        /// </summary>
        /// <param name="url">CRM base url.</param>
        /// <returns>Read-only dictionary: string module , ReadOnlyDictionary< string fieldName, DatabaseColumnAttributes attributes>.</returns>
        /// <exception cref="ArgumentException">Occurs when <paramref name="url"/> is null or empty.</exception>
        /// <exception cref="InvalidOperationException">Occurs when the endpoint is not registered.</exception>
        public static ReadOnlyDictionary<string, ReadOnlyDictionary<string, DatabaseColumnAttributes>> GetSchema(
            string url)
        {
            // Null or blank url throws ArgumentException and an unregistered one throws
            // InvalidOperationException, both before the cache is touched.
            var ep = GetEndpoint(url);

            // Return the cached immutable snapshot, reloading it when missing or expired
            var item = _schemas.GetOrAdd(ep.BaseUrl, _ => new SchemaCacheItem());
            // The load runs inside the per-endpoint lock, so concurrent callers that find the
            // cache empty wait and reuse one load instead of each calling the schema resource. If
            // LoadAndParseSchema throws, Snapshot and RefreshAtUtc keep their old values and the
            // next call tries again. Expiry needs the clock to be strictly past RefreshAtUtc.
            lock (item.Gate)
            {
                if (item.Snapshot == null || DateTime.UtcNow > item.RefreshAtUtc)
                {
                    var fresh = LoadAndParseSchema(ep);       // Dictionary<,>
                    item.Snapshot = FreezeDeep(fresh);        // ReadOnlyDictionary deep
                    item.RefreshAtUtc = GetNextTopOfTheHour();
                }
                // The same read-only instance is handed out until the next reload, so all callers
                // share one object.
                return item.Snapshot;
            }
        }

        /// <summary>
        /// Refresh and return the schema now (even if cache not expired). No need to dispose of the returned dictionary.
        /// </summary>
        public static ReadOnlyDictionary<string, ReadOnlyDictionary<string, DatabaseColumnAttributes>> GetRefreshedSchema(string url)
        {
            // Reloads unconditionally under the lock GetSchema uses, so it never interleaves with
            // a lazy reload of the same endpoint. The expiry is pushed to the next full hour. A
            // failing load throws and leaves the previous snapshot in place.
            var ep = GetEndpoint(url);
            var item = _schemas.GetOrAdd(ep.BaseUrl, _ => new SchemaCacheItem());
            lock (item.Gate)
            {
                var parsed = LoadAndParseSchema(ep);
                item.Snapshot = FreezeDeep(parsed);
                item.RefreshAtUtc = GetNextTopOfTheHour();
                return item.Snapshot;
            }
        }

        /// <summary>
        /// Try to get schema for a single module (copy-on-read).
        /// </summary>
        public static bool TryGetModuleSchema(
            string baseUrl,
            string moduleLower,
            out Dictionary<string, DatabaseColumnAttributes> tableColumns)
        {
            // tableColumns stays null whenever the method returns false.
            tableColumns = null;
            // This now uses the fast snapshot get
            var snapshot = GetSchema(baseUrl);                 // ReadOnlyDictionary<string, inner RO>
            // The snapshot is case-insensitive, so moduleLower need not actually be lowercase.
            // This call may trigger a schema download through GetSchema when the cache is empty or
            // expired.
            if (snapshot.TryGetValue(moduleLower, out var inner))
            {       // inner is ReadOnlyDictionary
                // The caller receives a mutable copy, so edits to tableColumns never reach the
                // shared cached snapshot.
                tableColumns = new Dictionary<string, DatabaseColumnAttributes>(inner, StringComparer.OrdinalIgnoreCase);
                return true;
            }
            return false;
        }
        // endregion SCHEMA ----------------------------------------------------------------

        /// <summary>
        /// One-time initialization for an endpoint.
        /// </summary>
        public static void Register(string baseUrl, Authenticators.ICrmAuthenticator authenticator)
        {
            // Registering an endpoint that already exists does nothing, so the first authenticator
            // wins. The check and the set are two separate steps and do not form one atomic
            // operation. The key is stored in its normalized API root form, as every lookup asks for it.
            baseUrl = NormalizeBaseUrl(baseUrl);
            if (!_endpoints.ContainsKey(baseUrl))
                _endpoints[baseUrl] = new Endpoint(baseUrl, authenticator);
        }

        /// <summary>
        /// Normalizes any incoming client URL (base or API root) to an API root: https://host[:port][/sub]/api/v1/
        /// </summary>
        public static string NormalizeBaseUrl(string baseUrl)
        {
            // Only null, empty or whitespace input is rejected; any other text is accepted as-is
            // without URL validation.
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new ArgumentException("CRM base URL must be provided.", nameof(baseUrl));

            var trimmed = baseUrl.TrimEnd('/');

            if (trimmed.EndsWith("/api/v1", StringComparison.OrdinalIgnoreCase))
                return trimmed + "/";

            return trimmed + "/api/v1/";
        }

        // region GET

        /// <summary>
        /// RestRequest with GET-method.
        /// </summary>
        /// <param name="baseUrl"></param>
        /// <param name="searchUrl"></param>
        /// <returns></returns>
        /// <exception cref="CrmException"></exception>
        /// <exception cref="UnknownException"></exception>
        public static string GetRequest(string baseUrl, string searchUrl)
        {
            // searchUrl is resolved relative to the API root and may carry its own query string,
            // for example "accounts?filter[name]=x".
            var endpoint = GetEndpointOrThrow(baseUrl);

            using var restClient = new RestClient(endpoint.BaseUrl);
            var request = new RestRequest(searchUrl)
            {
                RequestFormat = DataFormat.Json
            };
            request.AddHeader("Accept", "application/vnd.api+json");

            endpoint.Auth?.Authenticate(restClient, request, endpoint.BaseUrl);

            var response = restClient.Execute(request);

            // On success the body is returned unchanged, including null when the response has no
            // content.
            if (response.IsSuccessful)
                return response.Content;

            // A failure body that is not JSON makes DeserializeObject throw a JsonReaderException,
            // which leaves this method unwrapped.
            var crmErrors = JsonConvert.DeserializeObject<ApiErrors>(response.Content ?? "");

            // A 404 is not thrown. The method returns the text "404" in place of a body, so
            // callers must test for that value before parsing the result as JSON. The comparison
            // is against the first error's Status string.
            if (crmErrors?.Errors.FirstOrDefault()?.Status == ((int)HttpStatusCode.NotFound).ToString())
                return ((int)HttpStatusCode.NotFound).ToString();
            // The Detail read only probes whether a first error entry exists. When crmErrors or
            // its error list has no first entry the read throws, and that exception is reported as
            // UnknownException. Otherwise control falls through to the CrmException carrying the
            // first error's detail.
            try
            {
                _ = crmErrors.Errors.FirstOrDefault().Detail;

            }
            catch (Exception e)
            {

                throw new UnknownException(e.Message, e);
            }

            throw new CrmException(crmErrors?.Errors.FirstOrDefault()?.Detail);
        }

        // endregion GET

        // region POST/PATCH

        public static string PostPatchRequest(string baseUrl, string requestUrl, Method method, string data, string runFormulaLanguage)
        {
            // RUN FORMULAE using error handling
            if (!string.IsNullOrWhiteSpace(runFormulaLanguage))
                data = RunFormulaeUsing(baseUrl, method, data, runFormulaLanguage);

            // By this point data may already be the formula-processed payload. The client is built
            // from baseUrl exactly as given, while endpoint lookups normalize it, so the relative
            // request paths below resolve against the caller's form of the URL.
            using var restClient = new RestClient(baseUrl);

            // The query string is kept out of the write request and saved for a later read.
            // "accounts?include=rows" gives ["accounts", "include=rows"], and "accounts" alone
            // gives one element. The limit of 2 keeps any later '?' inside the tail.
            var requestSplit = requestUrl.Split(new []{'?'}, 2, StringSplitOptions.RemoveEmptyEntries);
            var primaryRequest = new RestRequest(requestSplit[0], method);
            primaryRequest.AddParameter("application/vnd.api+json", data, ParameterType.RequestBody);
            primaryRequest.RequestFormat = DataFormat.Json;
            primaryRequest.AddHeader("accept", "application/vnd.api+json");

            // The endpoint lookup happens after the formula calls, which look it up themselves, so
            // an unregistered URL with a formula language fails inside RunFormulaeUsing first.
            var endpoint = GetEndpointOrThrow(baseUrl);
            endpoint.Auth?.Authenticate(restClient, primaryRequest, endpoint.BaseUrl);

            var primaryResponse = restClient.Execute(primaryRequest);

            string result;

            // The response to the write is returned only when requestUrl had no query tail.
            // Otherwise the record is read back so the caller's query options, such as include or
            // field lists, shape the returned JSON.
            if (primaryResponse.IsSuccessful)
            {
                // Make sure entire url isn't passed
                if (requestSplit.Length <= 1)
                    return primaryResponse.Content; // No req URL tail means there's no need to respond any further 
                try
                {
                    // 1 - Get Id of created Entity
                    var crmId = (string)JObject.Parse(primaryResponse.Content)["data"]["id"];

                    // A missing "data" object makes the indexer chain throw before this check.
                    // Both that case and an empty id end up as UnknownException through the catch
                    // below.
                    if (string.IsNullOrEmpty(crmId))
                        throw new InvalidOperationException("Crm id not found in the save response.");

                    // 2 - Build locationUrl without attributes 
                    string locationUrl;

                    // The read-back URL depends on the verb. A POST to "accounts?include=rows"
                    // that created id 123 reads "accounts/123?include=rows". A PATCH to
                    // "accounts/123?include=rows" already names the record and reads
                    // "accounts/123?include=rows".
                    switch (method)
                    {
                        case Method.Post:
                            locationUrl = requestSplit[0] + "/" + crmId + "?" + requestSplit[1];
                            break;
                        case Method.Patch:
                            locationUrl = requestSplit[0] + "?" + requestSplit[1];
                            break;
                        default:
                            // Reached only for verbs other than POST or PATCH that also have a
                            // query tail. The catch below turns it into UnknownException.
                            throw new Exception($"Unsupported method '{method}' selected.");
                    }

                    // 3 - Make GET-request to get only location Url attributes (that will populate)

                    var postFormatGetUrl = new RestRequest(locationUrl)
                    {
                        RequestFormat = DataFormat.Json
                    };
                    postFormatGetUrl.AddHeader("accept", "application/vnd.api+json");

                    // Use the same auth that was used for the POST
                    endpoint = GetEndpointOrThrow(baseUrl);
                    // The authenticator is applied again because each RestRequest carries its own
                    // headers and parameters.
                    endpoint.Auth?.Authenticate(restClient, postFormatGetUrl, endpoint.BaseUrl);

                    var postFormatGetUrlResponse = restClient.Execute(postFormatGetUrl);

                    // A failed read-back throws even though the write itself succeeded, so the
                    // caller sees an exception after the record was saved.
                    if (!postFormatGetUrlResponse.IsSuccessful)
                        throw new Exception($"GET request failed after successful {method} request: {postFormatGetUrlResponse.ErrorMessage}");

                    result = postFormatGetUrlResponse.Content;
                }
                catch (JsonReaderException ex)
                {
                    // Parse errors of the write response are reported as Newtonsoft's
                    // JsonException. An exception thrown from a catch clause is not caught by the
                    // sibling clause below, so this one leaves the method unwrapped.
                    throw new JsonException("Error parsing json response: " + ex.Message, ex);
                }
                catch (Exception ex)
                {
                    // Every other failure of the read-back path, including the
                    // InvalidOperationException for a missing id, reaches the caller as
                    // UnknownException with this prefix.
                    throw new UnknownException("An error occurred while attempting GET: " + ex.Message, ex);
                }
                // 4 - return GetRequest JSON
            }
            else
            {
                // A failure body that is not JSON throws here from DeserializeObject, outside the
                // try below.
                var crmErrors = JsonConvert.DeserializeObject<ApiErrors>(primaryResponse.Content);
                try
                {
                    // The CrmException is caught at once by its own catch, so callers receive
                    // UnknownException with the CRM detail as its message and the CrmException as
                    // inner exception. A null crmErrors gives a NullReferenceException that is
                    // wrapped the same way.
                    throw new CrmException(crmErrors.Errors.FirstOrDefault()?.Detail);
                }
                catch (Exception e)
                {
                    throw new UnknownException(e.Message, e);
                }
            }
            // Reached only through the successful read-back path, so result is always assigned
            // here.
            return result;
        }

        /// <summary>
        /// Runs the server's field formulas on the payload before it is saved and returns the
        /// payload to send in its place. POST runs on_create, then on_save; PATCH runs only
        /// on_save; any other verb skips both steps and still goes through the merge below.
        /// </summary>
        private static string RunFormulaeUsing(string baseUrl, Method method, string data, string runFormulaLanguage)
        {
            var originalData = data; // Needed for on_create & on_save callbacks!

            // Endpoint for local post_save / post_create formulas
            var fullUrl = $"{baseUrl}fieldformulas?lang={runFormulaLanguage}";
            using var restClient = new RestClient(fullUrl);

            // The on_save step receives the on_create result, so on_save formulas see values
            // produced by on_create.
            switch (method)
            {
                case Method.Post:
                    // post_create formulas
                    data = RunOnCreateFormulae(baseUrl, data, restClient, originalData);
                    // post_save formulas
                    data = RunPatchFormulas(baseUrl, data, restClient);
                    break;
                case Method.Patch:
                    // only post_save formulas
                    data = RunPatchFormulas(baseUrl, data, restClient);
                    break;
            }

            // The caller's original payload must contain data.attributes even when the formulas
            // succeeded, or the method throws JsonException.
            var originalJObj = JObject.Parse(originalData);
            var unModifiedAttributes = originalJObj?["data"]?["attributes"];
            if (unModifiedAttributes == null)
                throw new JsonException("Missing original 'data.attributes'");

            var dictionarySource = unModifiedAttributes.ToObject<Dictionary<string, object>>();
            if (dictionarySource == null)
                throw new JsonException("Failed to deserialize unmodified attributes");

            // Add the original attributes to the formula result, but only for keys missing in the result.
            var modifiedJObj = JObject.Parse(data);
            var modifiedAttributes = modifiedJObj?["data"]?["attributes"];
            if (modifiedAttributes == null)
                throw new JsonException("Missing modified 'data.attributes'");

            var dictionaryTarget = modifiedAttributes.ToObject<Dictionary<string, object>>()
                                   ?? throw new JsonException("Failed to deserialize modified attributes");

            // Formula values win and the caller's values only fill gaps. Original {name:"A",
            // price:"5"} and formula result {price:"6", total:"6"} give {price:"6", total:"6",
            // name:"A"}.
            foreach (var kvp in dictionarySource)
            {
                if (!dictionaryTarget.ContainsKey(kvp.Key))
                    dictionaryTarget[kvp.Key] = kvp.Value;
            }

            // now, re‐inject that patched dictionary back into the JSON payload        
            var jsonObj = JObject.Parse(data);

            // The merged attributes go back into the formula response, so any other properties of
            // that response stay in the payload that is later posted or patched.
            if (jsonObj["data"] is not JObject patchData)
                throw new JsonException("'data' section is missing or not an object");

            // Convert the modified dictionary back to a JToken so it can replace "attributes"
            patchData["attributes"] = JToken.FromObject(dictionaryTarget);
            data = jsonObj.ToString();
            return data;
        }

        /// <summary>
        /// Sends the on_create formula request with emptied attributes and returns the payload to
        /// continue with. originalData supplies the caller's values for the merge that follows.
        /// </summary>
        private static string RunOnCreateFormulae(string baseUrl, string data, RestClient rest, string originalData)
        {
            var jsonObj = JObject.Parse(data);

            // JObject.Add below throws ArgumentException when the payload already has a top-level
            // "meta" property.
            if (jsonObj["data"] is not JObject patchData)
                throw new JsonException("'data' section is missing or not an object");

            // Empty the attributes and add the on_create meta section, so the result can be merged with the original values.
            patchData["attributes"] = JsonConvert.DeserializeObject<dynamic>("{}");
            JToken metaInfo = JToken.Parse("{\"formula_type\":\"on_create\",\"scope\":\"entity\"}");
            jsonObj.Add("meta", metaInfo);

            data = jsonObj.ToString();

            var request = new RestRequest();
            request.Method = Method.Post;
            request.AddParameter("application/vnd.api+json", data, ParameterType.RequestBody);
            request.RequestFormat = DataFormat.Json;
            request.AddHeader("Accept", "application/vnd.api+json");

            var endpoint = GetEndpointOrThrow(baseUrl);
            endpoint.Auth?.Authenticate(rest, request, endpoint.BaseUrl);

            var response = rest.Execute(request);

            // A successful response with empty content is treated as an error, like a non-2xx
            // status.
            if (response.IsSuccessful && !string.IsNullOrWhiteSpace(response.Content))
            {
                data = ApplyOnCreateFormulae(response.Content, originalData);
            }
            else
            {
                // HandleFormulaError always throws, so the return below is reached only on the
                // success branch.
                HandleFormulaError(response, "on_create");
            }
            return data;
        }

        /// <summary>
        /// Returns originalData unchanged when the on_create response has no data.attributes or an
        /// empty one. Otherwise formula values are combined with the caller's values, and the
        /// result is put into a copy of originalData, so type, id and other top-level parts come
        /// from the caller and not from the response.
        /// </summary>
        private static string ApplyOnCreateFormulae(string afterOnCreate, string originalData)
        {
            var dataJObject = JObject.Parse(afterOnCreate);
            var dataJObjectAttributes = dataJObject?["data"]?["attributes"];
            if (dataJObjectAttributes != null)
            {
                var resultingDictionaryAfterOnCreate = dataJObjectAttributes.ToObject<Dictionary<string, object>>()
                                                       ?? throw new JsonException("Failed to deserialize modified attributes");

                if (resultingDictionaryAfterOnCreate.Any())
                {
                    var originalJObj = JObject.Parse(originalData);
                    var unModifiedAttributes = originalJObj?["data"]?["attributes"];

                    if (unModifiedAttributes == null)
                        throw new JsonException("Missing original 'data.attributes'");

                    var dictionarySource = unModifiedAttributes.ToObject<Dictionary<string, object>>()
                                           ?? throw new JsonException("Failed to deserialize unmodified attributes");

                    // Formula output takes precedence: original {price:"5", name:"A"} with
                    // on_create {price:"7"} gives {price:"7", name:"A"}.
                    foreach (var kvp in dictionarySource)
                    {
                        if (!resultingDictionaryAfterOnCreate.ContainsKey(kvp.Key))
                            resultingDictionaryAfterOnCreate[kvp.Key] = kvp.Value;
                    }

                    var patchDataJson = JObject.Parse(originalData);

                    if (patchDataJson["data"] is not JObject patchData)
                        throw new JsonException("'data' section is missing or not an object");

                    patchData["attributes"] = JToken.FromObject(resultingDictionaryAfterOnCreate);
                    return patchDataJson.ToString();
                }
            }
            return originalData;
        }

        /// <summary>
        /// Runs the on_save formulas by prefixing the JSON text with a meta property, without
        /// parsing it first. The returned string is the server's response body, which replaces the
        /// payload.
        /// </summary>
        private static string RunPatchFormulas(string baseUrl, string data, RestClient restClient)
        {
            string patchJson =
                "\"meta\":" +
                "{\"formula_type\":\"on_save\",\"scope\":\"entity\"}," +
                "";

            // Inserting after the first character assumes data starts with '{' and has at least
            // one property, because of the trailing comma. {"data":{…}} becomes
            // {"meta":{"formula_type":"on_save","scope":"entity"},"data":{…}}. An empty object
            // "{}" would produce invalid JSON.
            var formulaDataJson = data.Insert(1, patchJson);

            var request = new RestRequest();
            request.Method = Method.Post;
            request.AddParameter("application/vnd.api+json", formulaDataJson, ParameterType.RequestBody);
            request.RequestFormat = DataFormat.Json;
            request.AddHeader("Accept", "application/vnd.api+json");

            var endpoint = GetEndpointOrThrow(baseUrl);
            endpoint.Auth?.Authenticate(restClient, request, endpoint.BaseUrl);

            var response = restClient.Execute(request);

            // A successful response with null content throws CrmException directly and is not
            // wrapped in UnknownException.
            if (response.IsSuccessful)
            {
                data = response.Content
                             ?? throw new CrmException("Response content of on_save was null.");
            }
            else
            {
                // HandleFormulaError always throws, so data is returned only from the success
                // branch.
                HandleFormulaError(response, "on_save");
            }
            return data;
        }

        /// <summary>
        /// Never returns normally: every path ends in UnknownException. A body whose first error
        /// detail is "X" gives CrmException "Formula: X", which the catch wraps into
        /// UnknownException "Formula: Formula: X". A body that is not JSON is wrapped the same way,
        /// through the DeserializeObject exception.
        /// </summary>
        private static void HandleFormulaError(RestResponse response, string description)
        {
            try
            {
                if (response.Content != null)
                {
                    var apiErrors = JsonConvert.DeserializeObject<ApiErrors>(response.Content);
                    throw new CrmException("Formula: " + apiErrors?.Errors.FirstOrDefault()?.Detail);
                }
                throw new CrmException("Formula: got no response content for " + description + " formulae.");
            }
            catch (Exception e)
            {
                throw new UnknownException("Formula: " + e.Message, e);
            }
        }

        // endregion POST/PATCH

        /// <summary>
        /// Upload a file and use it in folder on CRM.
        /// </summary>
        /// <param name="baseUrl">api url.</param>
        /// <param name="url"></param>
        /// <param name="path"></param>
        /// <returns>RestSharp result.</returns>
        /// <exception cref="UnknownException"></exception>
        public static FileUploadResponse FileUploadRequest(string baseUrl, string url, string path)
        {
            using var restClient = new RestClient(baseUrl);
            var request = new RestRequest(url, Method.Post);
            // Forces multipart encoding so the file is sent as a form part named "file", read from
            // the local path when the request executes.
            request.AlwaysMultipartFormData = true;
            request.RequestFormat = DataFormat.Json;
            request.AddHeader("accept", "application/vnd.api+json");

            // Add file to body
            request.AddFile("file", path);

            var endpoint = GetEndpointOrThrow(baseUrl);
            endpoint.Auth?.Authenticate(restClient, request, endpoint.BaseUrl);

            var response = restClient.Execute(request);

            // On success the body is deserialized into FileUploadResponse, and a null body yields
            // a null result.
            if (response.IsSuccessful)
                return JsonConvert.DeserializeObject<FileUploadResponse>(response.Content);

            var crmErrors = JsonConvert.DeserializeObject<ApiErrors>(response.Content);

            try
            {
                // As in DeleteRequest, the CrmException is caught at once and reaches the caller
                // wrapped in UnknownException; a failure body that is not JSON throws earlier,
                // unwrapped.
                throw new CrmException(crmErrors.Errors.FirstOrDefault()?.Detail);
            }
            catch (Exception e)
            {
                throw new UnknownException(e.Message, e);
            }
        }

        // region DELETE 
        /// <summary>
        /// Request a soft delete for a certain module record.
        /// </summary>
        /// <param name="baseUrl">Client url.</param>
        /// <param name="url">The url to use.</param>
        /// <returns>RestSharp response.</returns>
        /// <exception cref="UnknownException"></exception>
        public static string DeleteRequest(string baseUrl, string url)
        {
            // url is resolved relative to baseUrl. Whether the server treats the delete as soft is
            // up to the API; this method only sends DELETE.
            using var restClient = new RestClient(baseUrl);
            var request = new RestRequest(url, Method.Delete)
            {
                RequestFormat = DataFormat.Json
            };
            request.AddHeader("accept", "application/vnd.api+json");

            var endpoint = GetEndpointOrThrow(baseUrl);
            endpoint.Auth?.Authenticate(restClient, request, endpoint.BaseUrl);

            var response = restClient.Execute(request);

            // A successful response returns the raw body, which may be null or empty for a delete.
            if (response.IsSuccessful)
                return response.Content;

            var crmErrors = JsonConvert.DeserializeObject<ApiErrors>(response.Content);

            try
            {
                // Callers receive UnknownException with the CRM detail as its message and the
                // CrmException inside it.
                throw new CrmException(crmErrors.Errors.FirstOrDefault()?.Detail);
            }
            catch (Exception e)
            {
                throw new UnknownException(e.Message, e);
            }
        }
        // endregion DELETE


        /// <summary>
        /// Request anything from CRM REST API.
        /// </summary>
        /// <param name="baseUrl">Client url.</param>
        /// <param name="method">DELETE POST PATCH or GET.</param>
        /// <param name="resourceUrl"></param>
        /// <param name="body">json of the body.</param>
        /// <returns></returns>
        public static RestResponse RestRequest(string baseUrl, Method method, string resourceUrl, string body)
        {
            resourceUrl = resourceUrl.TrimStart('/');
            using var restClient = new RestClient(baseUrl + resourceUrl);
            var request = new RestRequest
            {
                Method = method,
                RequestFormat = DataFormat.Json
            };
            request.AddHeader("Accept", "application/vnd.api+json");

            // Null or empty body sends the request without a body, which suits GET and DELETE.
            if (!string.IsNullOrEmpty(body))
            {
                request.AddBody(body);
            }
            // The endpoint lookup comes after the client is built, but an unregistered URL still
            // throws before any request is executed.
            var endpoint = GetEndpointOrThrow(baseUrl);
            endpoint.Auth?.Authenticate(restClient, request, endpoint.BaseUrl);

            // The raw response is returned whatever its status; unlike the other methods, nothing
            // here throws on an HTTP error, so callers must check IsSuccessful themselves.
            return restClient.Execute(request);
        }

        // region REST

        /// <summary>
        /// Returns a dictionary of editable fields and their information from a module's schema. 
        /// </summary>
        /// <param name="baseUrl"></param>
        /// <param name="module"></param>
        /// <returns>Readonly-property , Type and Label.</returns>
        /// <exception cref="UnknownException"></exception>
        public static Dictionary<string, SchemaAttributeProperties> GetEditableFieldsFromSchema(string baseUrl, string module)
        {
            // Every call downloads the module schema again through LoadSchema; the hourly cache of
            // GetSchema is not used. The result uses the default case-sensitive comparer.
            var editableFields = new Dictionary<string, SchemaAttributeProperties>();
            try
            {
                // The NullReferenceExceptions thrown in this try are caught below and reach the
                // caller as UnknownException.
                if (string.IsNullOrWhiteSpace(module))
                    throw new NullReferenceException("Module value is null");

                var jsonSchema = LoadSchema(baseUrl, module);

                if (string.IsNullOrWhiteSpace(jsonSchema))
                    throw new NullReferenceException("Got null schema");

                var schemaDescriber = JsonConvert.DeserializeObject<SchemaListing>(jsonSchema);

                var properties = schemaDescriber?.Attributes;
                if (properties == null)
                    throw new NullReferenceException("Got null attributes");

                foreach (var attribute in properties)
                {
                    // Fields without an "editable" entry are skipped entirely.
                    if (!attribute.Value.ContainsKey("editable"))
                        continue;

                    var editJson = attribute.Value["editable"];

                    switch (editJson)
                    {
                        // A JSON true arrives as bool; a string such as "true" is accepted when
                        // StringToBool says so. Every other value, including false, skips the
                        // field.
                        case bool editBool when editBool:
                            break;
                        default:
                            var editString = editJson as string;
                            if (editString == null || !editString.StringToBool())
                                continue;
                            break;
                    }

                    var fieldProperties = new SchemaAttributeProperties() { Editable = true };

                    // A field is kept only if its entry has all four keys editable, readOnly, type
                    // and label. Missing any one of them drops the field, even after it passed the
                    // editable test.
                    if (!attribute.Value.TryGetValue("readOnly", out var readOnlyObj))
                        continue;

                    switch (readOnlyObj)
                    {
                        case bool res:
                            fieldProperties.Readonly = res;
                            break;
                        case string resString:
                            fieldProperties.Readonly = resString.StringToBool();
                            break;
                        default:
                            // A readOnly value that is neither bool nor string counts as
                            // read-only.
                            fieldProperties.Readonly = true;
                            break;
                    }

                    if (!attribute.Value.TryGetValue("type", out var typeObj))
                        continue;

                    switch (typeObj)
                    {
                        case string typeString:
                            fieldProperties.Type = typeString;
                            break;
                        default:
                            // A non-string type or label is stored as the text "null", not as a
                            // null reference.
                            fieldProperties.Type = "null";
                            break;
                    }

                    if (!attribute.Value.TryGetValue("label", out var labelObj))
                        continue;
                    switch (labelObj)
                    {
                        case string labelString:
                            fieldProperties.Label = labelString;
                            break;
                        default:
                            fieldProperties.Label = "null";
                            break;
                    }

                    // TryAdd keeps the first entry if a key repeats; schema keys come from JSON
                    // properties, so in practice each appears once.
                    editableFields.TryAdd(attribute.Key, fieldProperties);
                }
            }
            catch (Exception e)
            {
                // Any failure, including a failed schema request or malformed JSON, reaches the
                // caller as UnknownException.
                throw new UnknownException(e.Message, e);
            }
            return editableFields;
        }

        /// <summary>
        /// Returns a dictionary of fields and their information from a module's schema. 
        /// </summary>
        /// <param name="baseUrl"></param>
        /// <param name="module"></param>
        /// <returns>Editable, Readonly-property , Type and Label.</returns>
        /// <exception cref="UnknownException"></exception>
        public static Dictionary<string, SchemaAttributeProperties> GetFieldsFromSchema(string baseUrl, string module)
        {
            // Like GetEditableFieldsFromSchema, this downloads the module schema on every call,
            // but it keeps non-editable fields with Editable set to false. The result is
            // case-sensitive by key.
            var editableFields = new Dictionary<string, SchemaAttributeProperties>();
            try
            {
                if (string.IsNullOrWhiteSpace(module))
                    throw new ArgumentNullException("Module value is null");

                var jsonSchema = LoadSchema(baseUrl, module);

                if (string.IsNullOrWhiteSpace(jsonSchema))
                    throw new Exception("Got null schema");

                var schemaDescriber = JsonConvert.DeserializeObject<SchemaListing>(jsonSchema);

                var properties = schemaDescriber?.Attributes;
                if (properties == null)
                    throw new Exception("Got null attributes from schema");

                foreach (var attribute in properties)
                {
                    // Fields with an empty property map or no "editable" entry are left out, so a
                    // missing flag never shows up as Editable=false.
                    if (!attribute.Value.Any() || !attribute.Value.TryGetValue("editable", out var editJson))
                        continue;

                    var fieldProperties = new SchemaAttributeProperties();
                    // bool values are taken as they are and strings go through StringToBool; any
                    // other JSON value counts as not editable.
                    switch (editJson)
                    {
                        case bool editBool:
                            fieldProperties.Editable = editBool;
                            break;
                        case string editString:
                            fieldProperties.Editable = editString.StringToBool();
                            break;
                        default:
                            fieldProperties.Editable = false;
                            break;
                    }

                    // As in the editable-only variant, a field missing readOnly, type or label is
                    // dropped.
                    if (!attribute.Value.TryGetValue("readOnly", out var readOnlyObj))
                        continue;

                    switch (readOnlyObj)
                    {
                        case bool res:
                            fieldProperties.Readonly = res;
                            break;
                        case string resString:
                            fieldProperties.Readonly = resString.StringToBool();
                            break;
                        default:
                            fieldProperties.Readonly = true;
                            break;
                    }

                    if (!attribute.Value.TryGetValue("type", out var typeObj))
                        continue;

                    switch (typeObj)
                    {
                        case string typeString:
                            fieldProperties.Type = typeString;
                            break;
                        default:
                            fieldProperties.Type = "null";
                            break;
                    }
                    if (!attribute.Value.TryGetValue("label", out var labelObj))
                        continue;

                    switch (labelObj)
                    {
                        case string labelString:
                            fieldProperties.Label = labelString;
                            break;
                        default:
                            fieldProperties.Label = "null";
                            break;
                    }

                    editableFields.TryAdd(attribute.Key, fieldProperties);
                }
            }
            catch (Exception e)
            {
                throw new UnknownException(e.Message, e);
            }
            return editableFields;
        }

        // endregion REST

        //region SPECIAL REQUESTS

        /// <summary>
        /// Special case endpoint running functions on server code and not php views.
        /// </summary>
        /// <param name="baseUrl"></param>
        /// <param name="crmId"></param>
        /// <param name="module"></param>
        /// <param name="moduleToolId"></param>
        /// <param name="languageCode"></param>
        /// <returns>Response from Rest API.</returns>
        /// <exception cref="UnknownException">Wraps any error of the request.</exception>
        public static string RunModuleTool(string baseUrl, int crmId, Module module, int moduleToolId, string languageCode)
        {
            try
            {
                // The module enum's name is lowercased to form the path segment.
                var moduleName = module.ToString().ToLower();
                RestClient restClient;
                // baseUrl must end with "/" for this concatenation. With crmId 42, tool 7 and
                // language "fi_fi" the URL ends in
                // "crm2/run_module_tools/{module}/42/7?lang=fi_fi".
                var resUrl = baseUrl + $"crm2/run_module_tools/{moduleName}/{crmId}/{moduleToolId}";
                if (!string.IsNullOrWhiteSpace(languageCode))
                    restClient = new RestClient(resUrl + "?lang=" + languageCode);
                else
                    restClient = new RestClient(resUrl);

                var request = new RestRequest { Method = Method.Post };
                request.AddHeader("Accept", "application/vnd.api+json");
                var endpoint = GetEndpointOrThrow(baseUrl);
                endpoint.Auth?.Authenticate(restClient, request, endpoint.BaseUrl);

                var result = restClient.Execute(request);
                // The failure message carries only the id and tool number, not the response body
                // or status.
                if (!result.IsSuccessful)
                    throw new Exception($"Rest request failed for id {crmId} with Module Tool {moduleToolId}.");

                return result.Content ?? string.Empty;
            }
            catch (Exception e)
            {
                // Every failure, including an unregistered endpoint, reaches the caller as
                // UnknownException.
                throw new UnknownException(e.Message, e);
            }
        }

        /// <summary>
        /// Creates an entity together with its child rows of one module while running the server's
        /// formulas. One formula request carries the rows, row results and entity results are
        /// merged into the payload, the entity is POSTed, then each row is saved separately, linked
        /// to the new id. Returns the new entity id. Failures are reported as UnknownException.
        /// </summary>
        public static int? CreateWithRowFormulas(string baseUrl, CrmObject crmObject, string rowModuleAsLowercase, string langCode = "fi_fi")
        {
            try
            {
                // Create CrmObjectJson out of the CrmObject

                // convert crmobject simple dictionary into CrmObjectJson format
                var attributesWithoutRows = crmObject.Fields.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                // The entity is sent without an id, so the server treats it as new, and its fields
                // become data.attributes.
                var crmObjectJsonWithIncluded = new CrmObjectJsonWithIncluded()
                {
                    Data = new Data()
                    {
                        Type = crmObject.ModuleLower, // Ensure the included type matches the included object
                        Id = null,
                        Attributes = attributesWithoutRows, // the "attributes" field from the original CrmObjectJson
                    }
                };

                // Build the included rows
                var hasRows = false;
                // Only included objects whose module matches rowModuleAsLowercase become rows;
                // other included objects are ignored here and are not saved by this method.
                var listOfIncludes = new List<Included>();
                if (crmObject.Included.Any())
                {
                    foreach (var row in crmObject.Included.Where(x => x.ModuleLower == rowModuleAsLowercase))
                    {
                        var included = new Included()
                        {
                            Type = rowModuleAsLowercase,
                            Attributes = row.Fields,
                        };
                        listOfIncludes.Add(included);
                        hasRows = true;
                    }
                }
                crmObjectJsonWithIncluded.Included = listOfIncludes.ToArray();

                // At least one matching row is required; the ArgumentException is wrapped in
                // UnknownException by the outer catch.
                if (hasRows == false)
                    throw new ArgumentException("The CrmObject has no rows of type " + rowModuleAsLowercase);

                // This serialized payload, with real attribute values, is the base that row and
                // entity formula results are merged into later.
                var dataJson = JsonConvert.SerializeObject(crmObjectJsonWithIncluded); // the serialized data json of the data that is posted to the server

                // The same row filter is applied again, so the rows sent in meta are the same rows
                // placed in "included".
                var initialRequest = InitialRequestWithRowData(crmObject.Included.Where(x => x.ModuleLower == rowModuleAsLowercase), dataJson, langCode);

                var endpoint = GetEndpointOrThrow(baseUrl);
                // The formula request path is relative, so the client is built from baseUrl and
                // that URL must end with "/".
                using var initialRestClient = new RestClient(baseUrl);
                endpoint.Auth?.Authenticate(initialRestClient, initialRequest, endpoint.BaseUrl);

                var initialResponse = initialRestClient.Execute(initialRequest);
                string alteredData;

                if (initialResponse.IsSuccessful)
                {
                    var onCreateJObject = JObject.Parse(initialResponse.Content);

                    // The response must carry an "included" array, otherwise row formulas cannot
                    // be matched back and CrmException is thrown.
                    if (onCreateJObject?["included"] != null)
                        dataJson = ApplyRowFormulasOnCreate(onCreateJObject, rowModuleAsLowercase, dataJson);
                    else
                        throw new CrmException("Could not apply row formulas: missing included row data.");

                    // dataJson now holds the row formula results; the entity-level step runs
                    // on_save over it and returns the server's response body.
                    alteredData = ApplyEntityLevelFormulas(baseUrl, onCreateJObject, langCode, dataJson);
                }
                else
                {
                    // This branch always throws: the inner UnknownException is caught again by the
                    // outer catch, so callers get an UnknownException wrapping another
                    // UnknownException.
                    var crmErrors = JsonConvert.DeserializeObject<ApiErrors>(initialResponse.Content);
                    try
                    {
                        throw new CrmException("Formula: " + crmErrors.Errors.FirstOrDefault()?.Detail);
                    }
                    catch (Exception e)
                    {
                        throw new UnknownException("Formula: " + e.Message, e);
                    }
                }

                // The on_save result supplies the entity attributes, and dataJson supplies the
                // included rows.
                return SaveFormulatedCrmObject(baseUrl, alteredData, dataJson, crmObject.ModuleLower, rowModuleAsLowercase, langCode);
            }
            catch (Exception e)
            {
                throw new UnknownException(e.Message, e);
            }
        }

        /// <summary>
        /// Builds the on_create request for the entity and its rows. It works on its own parsed
        /// copy, so the caller's dataJson string keeps its attribute values.
        /// </summary>
        private static RestRequest InitialRequestWithRowData(IEnumerable<CrmObject> rows, string dataJson, string langCode)
        {
            // Each row's fields are copied into a plain dictionary list that is sent inside
            // meta.rows.
            var rowSource = rows.Select(rowObject =>
                rowObject.Fields.ToDictionary(field => field.Key, field => (object)field.Value)).ToList();

            var dataJObject = JObject.Parse(dataJson);

            var patchData = dataJObject["data"];
            // Entity and included attributes are blanked in the request body, so the formula
            // engine receives the row values only through meta.rows.
            patchData["attributes"] = JsonConvert.DeserializeObject<dynamic>("{}");

            if (dataJObject["included"] != null && dataJObject["included"].Any())
            {
                foreach (var incl in dataJObject["included"])
                {
                    incl["attributes"] = JsonConvert.DeserializeObject<dynamic>("{}");
                }
            }

            var serializedRows = JsonConvert.SerializeObject(rowSource);

            // serializedRows is already a JSON array, and wrapping it in brackets makes meta.rows
            // an array holding one array: two rows produce "rows":[[{…},{…}]].
            JToken metaInfo =
                JToken.Parse(
                    "{\"formula_type\":\"on_create\",\"scope\":\"entity\",\"eval_inv\":true,\"rows\": [" + serializedRows +
                    "]}");
            dataJObject.Add("meta", metaInfo);
            dataJson = dataJObject.ToString();
            // The resource path is relative, and the caller applies client and authentication.
            // include=rows asks for the row results in the response's "included" array.
            var request = new RestRequest("fieldformulas?lang=" + langCode + "&include=rows", Method.Post)
            {
                RequestFormat = DataFormat.Json
            };
            request.AddHeader("Accept", "application/vnd.api+json");
            request.AddParameter("application/vnd.api+json", dataJson, ParameterType.RequestBody);
            return request;
        }

        /// <summary>
        /// Copies the on_create results of each row back into dataJson by JSON path. It relies on
        /// the response's "included" array having the same order as the one sent, since
        /// "included[1]" in the response updates "included[1]" in dataJson.
        /// </summary>
        private static string ApplyRowFormulasOnCreate(JObject onCreateJObject, string rowModuleAsLowerCase, string dataJson)
        {
            foreach (var row in onCreateJObject["included"])
            {
                // Entries that are empty, have no attributes, or are of another type are skipped.
                // An entry without "type" throws here.
                if (row != null && row.HasValues && row["attributes"] != null && row["type"].Value<string>() == rowModuleAsLowerCase)
                {
                    // Path is relative to the response root, such as "included[0]", and is reused
                    // against the parsed dataJson.
                    var originalRowPath = row.Path;
                    var rowSource = JsonConvert.DeserializeObject<Dictionary<string, string>>(row["attributes"].ToString());

                    if (rowSource != null && rowSource.Any())
                    {
                        // Attribute values are read as strings, so nested objects or arrays in
                        // either side make deserialization throw.
                        var rowTarget = JsonConvert.DeserializeObject<Dictionary<string, string>>(((JObject)JObject.Parse(dataJson).SelectToken(originalRowPath))?["attributes"].ToString());
                        // The payload's values overwrite formula values, and formula output only
                        // adds new keys. Formula {price:"6", total:"6"} over original {price:"5"}
                        // gives {price:"5", total:"6"}. The precedence is the reverse of
                        // RunFormulaeUsing.
                        foreach (var kv in rowTarget)
                        {
                            if (rowSource.ContainsKey(kv.Key))
                                rowSource[kv.Key] = kv.Value;
                            else
                                rowSource.Add(kv.Key, kv.Value);
                        }
                        // dataJson is parsed again on each row so every update builds on the
                        // previous row's result.
                        var jsonObj = JObject.Parse(dataJson);

                        ((JObject)jsonObj.SelectToken(originalRowPath))["attributes"] = JToken.FromObject(rowSource);
                        dataJson = jsonObj.ToString();
                    }
                }
            }
            return dataJson;
        }

        /// <summary>
        /// This function does two things depending on do we have attributes defined in the original's json attributes:
        /// 1. If this has attributes, then it will check them against the entity modified data and will run the PATCH
        ///    formulas of Backend using this new modified entity data as the CrmObject basis.
        /// 2. If theres no original attributes defined, the save will be left for the rows save.
        /// </summary>
        /// <param name="baseUrl"></param>
        /// <param name="onCreateJObject"></param>
        /// <param name="langCode"></param>
        /// <param name="alteredData"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private static string ApplyEntityLevelFormulas(string baseUrl, JObject onCreateJObject, string langCode, string alteredData)
        {
            string finalJson;

            // The formula client URL is baseUrl plus the resource, so baseUrl needs its trailing
            // "/".
            var fieldFormulasUrl = baseUrl + "fieldformulas?lang=" + langCode;
            using var restClientPatch = new RestClient(fieldFormulasUrl);
            // With no entity attributes in the on_create response, on_save runs on the payload as
            // is.
            if (onCreateJObject?["data"]?["attributes"] == null)
                finalJson = RunPatchFormulas(baseUrl, alteredData, restClientPatch);
            else
            {
                var rowSource = JsonConvert.DeserializeObject<Dictionary<string, string>>(onCreateJObject["data"]["attributes"].ToString());

                // An empty attribute object is handled like a missing one.
                if (rowSource == null || !rowSource.Any())
                {
                    finalJson = RunPatchFormulas(baseUrl, alteredData, restClientPatch);
                }
                else
                {
                    // Payload values overwrite on_create values, and on_create only adds keys the
                    // payload lacks, as in ApplyRowFormulasOnCreate.
                    var rowTarget = JsonConvert.DeserializeObject<Dictionary<string, string>>(((JObject)JObject.Parse(alteredData)["data"]["attributes"]).ToString());
                    foreach (var kv in rowTarget)
                    {
                        if (rowSource.ContainsKey(kv.Key))
                            rowSource[kv.Key] = kv.Value;
                        else
                            rowSource.Add(kv.Key, kv.Value);
                    }
                    var jsonObj = JObject.Parse(alteredData);

                    jsonObj["data"]["attributes"] = JToken.FromObject(rowSource);
                    // The result is the on_save response body, which SaveFormulatedCrmObject reads
                    // data.attributes from.
                    finalJson = RunPatchFormulas(baseUrl, jsonObj.ToString(), restClientPatch);
                }
            }

            return finalJson;
        }

        /// <summary>
        /// entityData is the on_save response and supplies the entity attributes; alteredData
        /// supplies the payload around them, including the included rows. The entity is POSTed
        /// first and each row saved after it, and nothing here removes the entity if a later row
        /// save throws.
        /// </summary>
        private static int? SaveFormulatedCrmObject(string baseUrl, string entityData, string alteredData,
            string moduleAsLowerCase, string rowModuleAsLowerCase, string langCode = "fi_fi", bool replaceNullStringsWithEmptyStrings = true, bool truncateStringsThatAreTooLong = false)
        {
            // Both module names must map to Module values before anything is sent; a miss throws
            // and no request is made.
            var module = EnumHelper.ParseModule(moduleAsLowerCase);
            if (module == null)
                throw new Exception("Failed to match " + moduleAsLowerCase + " to an existing Module type.");

            var rowModule = EnumHelper.ParseModule(rowModuleAsLowerCase);
            if (rowModule == null)
                throw new Exception("Failed to match " + rowModuleAsLowerCase + " to an existing Module type.");

            // Entity attributes are read as strings, so nested values in the on_save result make
            // this throw.
            var entityAttributes = JsonConvert.DeserializeObject<Dictionary<string, string>>(((JObject)JObject.Parse(entityData)["data"]["attributes"]).ToString());
            var alteredRowObj = JObject.Parse(alteredData);
            // Only data.attributes is replaced; type and the "included" rows stay as in
            // alteredData.
            alteredRowObj["data"]["attributes"] = JToken.FromObject(entityAttributes);
            var afterSavedData = alteredRowObj.ToString();

            var request = new RestRequest(moduleAsLowerCase)
            {
                Method = Method.Post,
                RequestFormat = DataFormat.Json
            };
            request.AddParameter("application/vnd.api+json", afterSavedData, ParameterType.RequestBody);
            request.AddHeader("Accept", "application/vnd.api+json");

            using var restClientSaveEntity = new RestClient(baseUrl);
            var endpoint = GetEndpointOrThrow(baseUrl);
            endpoint.Auth?.Authenticate(restClientSaveEntity, request, endpoint.BaseUrl);

            var response = restClientSaveEntity.Execute(request);

            if (response.IsSuccessful)
            {
                // A response without data.id throws here; a JSON null id yields null and the check
                // below.
                var crmId = JObject.Parse(response.Content)["data"]["id"].ToObject<string>();
                if (crmId == null)
                    throw new Exception("CrmId of post response was null.");

                // One extra schema download for the row module gives the fields allowed in each
                // row save. Its keys are case-sensitive, so row attribute names must match the
                // schema's casing.
                var editableRowFields = GetEditableFieldsFromSchema(baseUrl, rowModuleAsLowerCase);
                // Save each row
                foreach (JToken row in alteredRowObj["included"])
                {
                    var rowObj = new CrmObject
                    {
                        Module = rowModule.Value,
                        Fields = new Dictionary<string, string>()
                    };

                    // Row attributes not in the editable list are dropped, so read-only and
                    // unknown fields are never sent.
                    var editableFields = row["attributes"].ToObject<Dictionary<string, string>>().Where(x => editableRowFields.ContainsKey(x.Key));
                    foreach (var rowKvp in editableFields)
                    {
                        // GetEditableFieldsFromSchema lists only fields it marked editable, so
                        // every field that reaches this test is added.
                        if (editableRowFields[rowKvp.Key].Editable)
                            rowObj.Fields.Add(rowKvp.Key, rowKvp.Value);
                    }

                    // Links the row to the entity that was just created, in place of any entity_id
                    // the row already carries.
                    rowObj.Fields["entity_id"] = crmId;
                    // Each row is saved by its own SaveManager call; the first failing row stops
                    // the loop, and rows saved before it remain.
                    try
                    {
                        // Save objects 
                        var saveResult = SaveManager.SaveCrmObject(baseUrl, new List<CrmObject> { rowObj }, langCode, replaceNullStringsWithEmptyStrings, truncateStringsThatAreTooLong).FirstOrDefault();
                        if (saveResult == null || saveResult.CrmId == null)
                            throw new Exception("Failed to save row for " + moduleAsLowerCase + " " + crmId);
                    }
                    catch (Exception e)
                    {
                        // The rethrown Exception carries the message only, with no inner
                        // exception, and the outer catch wraps it in UnknownException.
                        throw new Exception($"Failed to save row for {moduleAsLowerCase} {crmId}. Exception {e.Message}");
                    }
                }


                // A successful save returns the numeric id. An id that is not an integer makes
                // int.Parse throw.
                return int.Parse(crmId);
            }

            // Reached when the entity POST returns a non-2xx status; the response body is not
            // included in the message.
            throw new Exception("Failed to save new " + moduleAsLowerCase + " entity using row formulas.");
        }

        //endregion SPECIAL REQUESTS
    }
}
