/*
 * Wraps a CRM REST API behind one shared HttpClient. It authenticates, then queries, creates,
 * updates and links entities. Authentication runs in order: CreatePhpSessionAndSetCookie posts the
 * credentials; if the reply asks for a pin, SendPin posts it; then /auth returns a bearer token.
 * That token is installed on the client's default headers, so every later request carries it.
 * QueryAsyncYield builds one paged URL with BuildGetQueryUrl and lets parallel workers fetch pages
 * through FetchPageAsync. The workers convert entries with QueryResponseCrmObjectToCrmObjectV2 and
 * stream them to the caller through a bounded channel. CreateEntity and UpdateEntity can pass
 * their values through RunFieldFormulas before sending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CrmCsvImporterLibrary
{
    /// <summary>
    /// Holds connection settings and the authenticated client. Callers create one instance,
    /// authenticate it (in the constructor or through AuthenticateCrmManager) and then reuse it for
    /// all requests.
    /// </summary>
    public class CrmManager
    {
        /// <summary>
        /// Page size for QueryAsyncYield. It is used as is when no positive limit is given, and it
        /// caps a positive limit: limit 40 gives pages of 40, and limit 1000 gives pages of 250.
        /// </summary>
        public static readonly int PageSizeLimitForStabilityPurposes = 250;

        /// <summary>
        /// Upper bound on the number of page-fetching workers in QueryAsyncYield, applied after the
        /// limit clamp; a requested parallelDegree of 32 becomes 10.
        /// </summary>
        public static readonly int ConcurrencyLimitForStabilityPurposes = 10;

        /// <summary>
        /// Capacity of the channel in QueryAsyncYield. Once this many objects sit unread, each
        /// worker's WriteAsync waits until the consumer reads more, so memory stays bounded however
        /// large the result is.
        /// </summary>
        public static readonly int MemoryRetainLimitForStabilityPurposes = 10000;


        /// <summary>
        /// Root address with no separator handling. GetApiBaseUrl and GetUIBaseUrl append their
        /// suffixes directly, so a trailing slash here yields a doubled slash, and SendPin builds a
        /// Uri from it to list cookies.
        /// </summary>
        public string Url;
        /// <summary>
        /// Sent in the /sessions body and, when no pin is required, in the /auth body.
        /// </summary>
        public string Username;
        public string Password;
        /// <summary>
        /// Shared by every request in this class. AuthenticateCrmManager sets its default
        /// Authorization header, so the parallel workers of QueryAsyncYield and the file download
        /// link also carry the bearer token.
        /// </summary>
        public System.Net.Http.HttpClient HttpClient;
        /// <summary>
        /// Value attached under the Helpers.ShowInUi log property on the error entries written when
        /// a request fails.
        /// </summary>
        public bool LogErrorsForUi;

        /// <summary>
        /// Builds the client through Helpers.CreateHttpClient(logRequests). When
        /// instantBlockingAuthentication is true, it runs AuthenticateCrmManager synchronously with
        /// no pin callback, blocking the constructing thread. Any authentication exception then
        /// surfaces from the constructor itself.
        /// </summary>
        public CrmManager(string url, string username, string password, bool logRequests, bool logErrorsForUi, bool instantBlockingAuthentication)
        {
            Url = url;
            Username = username;
            Password = password;
            LogErrorsForUi = logErrorsForUi;
            HttpClient = Helpers.CreateHttpClient(logRequests);

            if (instantBlockingAuthentication)
            {
                AuthenticateCrmManager().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Gets a token from GetAuthToken and installs it as a Bearer header on the shared client.
        /// Calling it again replaces the previous token. The callback is invoked only on the pin
        /// path.
        /// </summary>
        public async Task AuthenticateCrmManager(Func<Task<string>> authCodeGetterTask = null)
        {
            HttpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.
                AuthenticationHeaderValue("Bearer", await GetAuthToken(authCodeGetterTask));
        }

        /// <summary>
        /// Reply shape of /sessions. meta stays a raw JsonElement so that
        /// CreatePhpSessionAndSetCookie can check its kind before deserializing it into
        /// SessionsMeta.
        /// </summary>
        public sealed class SessionsResponse
        {
            public SessionsData? data { get; set; }

            public JsonElement meta { get; set; }
        }

        public sealed class SessionsData
        {
            public string? type { get; set; }
            public string? id { get; set; }
            public SessionsAttributes? attributes { get; set; }
        }

        public sealed class SessionsAttributes
        {
            public string? expires_at { get; set; }
            public string? language { get; set; }
        }

        public sealed class SessionsMeta
        {
            public SessionsAuthentication? authentication { get; set; }
        }

        /// <summary>
        /// CreatePhpSessionAndSetCookie treats type "pin" together with required true as a demand
        /// for the pin step.
        /// </summary>
        public sealed class SessionsAuthentication
        {
            public string? type { get; set; }
            public bool? required { get; set; }
            public string? message { get; set; }
        }

        /// <summary>
        /// Base for every API call here: with Url "X", the result is "X/api/v1".
        /// </summary>
        public string GetApiBaseUrl()
        {
            return Url + "/api/v1";
        }

        /// <summary>
        /// Appends "/v2" to Url the same way, without separator handling.
        /// </summary>
        public string GetUIBaseUrl()
        {
            return Url + "/v2";
        }

        /// <summary>
        /// Posts the username and password in JSON:API form to /sessions and reports whether the
        /// reply demands a pin. GetAuthToken always calls it first, before SendPin or /auth. A
        /// non-success status is logged with its body and rethrown.
        /// </summary>
        public async Task<bool> CreatePhpSessionAndSetCookie(CancellationToken ct = default)
        {
            string requestUrl = GetApiBaseUrl() + $"/sessions?lang=en_us";

            using var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);
            var body = new
            {
                data = new
                {
                    type = "sessions",
                    attributes = new
                    {
                        email = Username,
                        password = Password,
                    },
                },
            };

            request.Content = new StringContent(
                JsonSerializer.Serialize(body),
                System.Text.Encoding.UTF8,
                "application/vnd.api+json");

            var response = await HttpClient.SendAsync(request, ct);

            // EnsureSuccessStatusCode throws on a non-2xx status. The catch reads the error body,
            // logs it with the ShowInUi flag, and the bare throw rethrows the original exception
            // with its stack intact. Several methods below repeat this pattern.
            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch
            {
                var logger = Serilog.Log.ForContext(Helpers.ShowInUi, LogErrorsForUi);
                string responseString = await response.Content.ReadAsStringAsync();
                logger.Error(responseString);
                throw;
            }
            
            // The reply is null if the body is the JSON literal null; the null-conditional below
            // then gives false.
            var payload = await response.Content.ReadFromJsonAsync<SessionsResponse>();

            // When meta is absent, the property keeps its default JsonElement, whose kind is
            // Undefined, and deserializing that would throw. So only an object meta is examined,
            // and every other case returns false, meaning no pin.
            if (payload?.meta.ValueKind == JsonValueKind.Object)
            {
                var meta = JsonSerializer.Deserialize<SessionsMeta>(payload.meta);

                // All three conditions must hold; a "pin" type with required false or missing
                // means no pin.
                return meta?.authentication is not null
                       && meta.authentication.type == "pin"
                       && meta.authentication.required == true;
            }

            return false;
        }

        /// <summary>
        /// Chooses between the two /auth requests based on the session reply. On the pin path, it
        /// invokes the callback for the code, posts it with SendPin, and only then requests the
        /// token. On the other path, it posts the username and password directly. Either way, a
        /// non-success status becomes an Exception carrying the status and body, and a successful
        /// body becomes the token.
        /// </summary>
        public async Task<string> GetAuthToken(Func<Task<string>> authCodeGetterTask = null)
        {
            // Get is-pin-required status
            Boolean isPinRequired = await CreatePhpSessionAndSetCookie();

            HttpResponseMessage response = null;
            if (isPinRequired)
            {
                // Post pin to obtain bearer token
                string pinCode = await Helpers.EnsureNotNull(authCodeGetterTask, "authCodeGetterTask").Invoke();
                await SendPin(pinCode);

                var request = new HttpRequestMessage(HttpMethod.Post, GetApiBaseUrl() + "/auth");
                System.Net.Http.Json.JsonContent content = System.Net.Http.Json.JsonContent.Create(new
                {
                    email = "",
                    password = ""
                });
                request.Content = content;
                // Replaces the media type JsonContent set, leaving plain application/json with no
                // charset parameter; the same is done on the other path.
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                response = await HttpClient.SendAsync(request);
            }
            else
            {
                // Post authentication info to obtain bearer token
                var request = new HttpRequestMessage(HttpMethod.Post, GetApiBaseUrl() + "/auth");
                System.Net.Http.Json.JsonContent content = System.Net.Http.Json.JsonContent.Create(new
                {
                    email = Username,
                    password = Password
                });
                request.Content = content;
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                response = await HttpClient.SendAsync(request);
            }

            // Unlike the other request methods, this failure is not logged; it is only thrown with
            // the status and body in its message.
            if (!response.IsSuccessStatusCode)
            {
                var statusCode = response.StatusCode;
                string contentString = await response.Content.ReadAsStringAsync();
                throw new Exception($"Auth Token request failed. StatusCode:{statusCode} Message:{contentString}");
            }

            var responseStr = await response.Content.ReadAsStringAsync();

            // Strips every double quote, not only the outer pair: a body of "tok123" wrapped in
            // quotes becomes tok123.
            return responseStr.Replace("\"", "");
        }

        // must login beforehand
        public async Task SendPin(string pinCode)
        {
            // A blank or whitespace pin is logged and rejected before any request is made.
            if (string.IsNullOrWhiteSpace(pinCode))
            {
                Serilog.Log.ForContext(Helpers.ShowInUi, LogErrorsForUi).Error("no pin code entered");
                throw new Exception("no pin code entered");
            }

            // The pin is inserted without JSON escaping, so it must contain only characters that
            // are valid inside a JSON string as they stand, such as digits.
            var request = new HttpRequestMessage(HttpMethod.Post, GetApiBaseUrl() + "/pin");
            // Manual JSON string to avoid JSON serializer bug prepending an escaped \n in this case:
            request.Content = new StringContent("{\"pin\":\"" + pinCode + "\"}");
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

            // Logs only the names of the cookies held for Url, never their values; the request
            // itself is unaffected.
            foreach (System.Net.Cookie c in Helpers.CookieContainer.GetCookies(new Uri(Url)))
            {
                Serilog.Log.Information($"CookieJar before /pin: {c.Name}");
            }

            // A non-success reply is logged with its body and rethrown, so GetAuthToken stops
            // before requesting a token.
            HttpResponseMessage response = await HttpClient.SendAsync(request);
            
            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch
            {
                var logger = Serilog.Log.ForContext(Helpers.ShowInUi, LogErrorsForUi);
                string responseString = await response.Content.ReadAsStringAsync();
                logger.Error(responseString);
                throw;
            }
        }

        /// <summary>
        /// Fetches a file in two requests: first the metadata at /files/{id}, whose
        /// data.links.download holds a link, then a GET of that link, whose body is returned as
        /// bytes. The whole lambda goes to Helpers.RetryCrmQueryUntilSuccessOrMaxRetries, so any
        /// retry it makes repeats both requests.
        /// </summary>
        public async Task<byte[]> GetActualFileBytesByCrmId(int fileCrmId)
        {
            return await Helpers.RetryCrmQueryUntilSuccessOrMaxRetries(async () =>
            {
                var requestMeta = new HttpRequestMessage(HttpMethod.Get, $"{GetApiBaseUrl()}/files/{fileCrmId}");

                var responseMeta = await HttpClient.SendAsync(requestMeta);

                if (responseMeta.IsSuccessStatusCode)
                {
                    var payload = await responseMeta.Content.ReadAsStreamAsync();
                    var meta = System.Text.Json.JsonSerializer.Deserialize<FileDataResponse>(payload);
                    var downloadLink = meta?.data?.links?.download;

                    // A missing or blank link throws instead of attempting a download.
                    if (!string.IsNullOrWhiteSpace(downloadLink))
                    {
                        var requestDownload = new HttpRequestMessage(HttpMethod.Get, downloadLink);
                        var responseDownload = await HttpClient.SendAsync(requestDownload);

                        if (responseDownload.IsSuccessStatusCode)
                        {
                            return await responseDownload.Content.ReadAsByteArrayAsync();
                        }
                        throw new Exception($"Downloading file from download link failed (CrmId) {fileCrmId}");
                    }
                    throw new Exception($"File had no download link (CrmId) {fileCrmId}");
                }
                else
                {
                    var statusCode = responseMeta.StatusCode;
                    string contentString = await responseMeta.Content.ReadAsStringAsync();
                    throw new Exception($"Getting file failed: ({statusCode}) {contentString}");
                }
            });
        }

        /// <summary>
        /// Counts matching entities through the /reporting endpoint. The select expression counts
        /// distinct ids, and the filter dictionary is sent as the where clause. The first data
        /// row's value string is parsed as an int. The request and the parsing are wrapped in the
        /// same retry helper as the file download.
        /// </summary>
        public async Task<int> GetCountForFilter(string moduleLower, Dictionary<string, object>? filterDictionary = null)
        {
            return await Helpers.RetryCrmQueryUntilSuccessOrMaxRetries(async () =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"{GetApiBaseUrl()}/reporting");

                FilterCountRequestBody filter = new()
                {
                    from = moduleLower,
                    include = "",
                    select = "$count.distinct(id) as value",
                    where = filterDictionary,
                    options = new Options
                    {
                        kpi = true,
                    }
                };

                request.Content = System.Net.Http.Json.JsonContent.Create(filter);

                var response = await HttpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    var statusCode = response.StatusCode;
                    string contentString = await response.Content.ReadAsStringAsync();
                    throw new Exception($"Getting filter count failed: ({statusCode}) {contentString}");
                }

                var payload = await response.Content.ReadAsStreamAsync();
                var responseDeserialized = System.Text.Json.JsonSerializer.Deserialize<FilterCountResponse>(payload);
                // The fallback text is not numeric, so a missing value always fails TryParse below
                // and ends in the parse exception, not this message.
                string valueString = responseDeserialized?.data?.FirstOrDefault()?.value ?? "could not get value from response";

                if (int.TryParse(valueString, out int value))
                    return value;
                else throw new Exception("could not parse int from response");
            });
        }

        /// <summary>
        /// Links two existing entities. For example, ("accounts", "contacts", "12", "34") posts to
        /// .../accounts/12/relationships/contacts with data [{type: "contacts", id: "34"}]. The
        /// module strings go into the path and the type unchanged. Blank ids are rejected before
        /// sending, and failures are logged and rethrown without retry.
        /// </summary>
        public async Task CreateManyToManyRelation(string firstModuleLower, string secondModuleLower, string firstModuleCrmId, string secondModuleCrmId)
        {
            if (string.IsNullOrWhiteSpace(firstModuleCrmId) || string.IsNullOrWhiteSpace(secondModuleCrmId))
            {
                throw new ArgumentException("CRM IDs cannot be null or whitespace.");
            }

            var request = new HttpRequestMessage(HttpMethod.Post, $"{GetApiBaseUrl()}/{firstModuleLower}/{firstModuleCrmId}/relationships/{secondModuleLower}");

            var relationshipData = new
            {
                data = new[]
                {
                    new { type = secondModuleLower, id = secondModuleCrmId }
                }
            };

            string jsonPayload = JsonSerializer.Serialize(relationshipData);
            request.Content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/vnd.api+json");

            HttpResponseMessage response = await HttpClient.SendAsync(request);
            
            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch
            {
                var logger = Serilog.Log.ForContext(Helpers.ShowInUi, LogErrorsForUi);
                string responseString = await response.Content.ReadAsStringAsync();
                logger.Error(responseString);
                throw;
            }
        }

        /// <summary>
        /// Asks the server to evaluate field formulas for a set of values and returns the resulting
        /// entity. The event is on_create or on_save depending on onCreate. CreateEntity leaves
        /// crmId at its default, while UpdateEntity passes the real id. CreateEntity and
        /// UpdateEntity then send that entity's Fields instead of their input values.
        /// </summary>
        public async Task<CrmObjectV2> RunFieldFormulas(
        string moduleLower,
        bool onCreate,
        Dictionary<string, System.Text.Json.JsonElement> values,
        CancellationToken ct,
        string? crmId = "")
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{GetApiBaseUrl()}/fieldformulas");

            var body = new
            {
                @event = new
                {
                    type = onCreate ? "on_create" : "on_save",
                    target = "entity"
                },
                context = new
                {
                    id = crmId,
                    values = values,
                    type = moduleLower
                }
            };

            var json = JsonSerializer.Serialize(body);
            request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/vnd.api+json");
            var response = await HttpClient.SendAsync(request, ct);

            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch
            {
                var logger = Serilog.Log.ForContext(Helpers.ShowInUi, LogErrorsForUi);
                string responseString = await response.Content.ReadAsStringAsync();
                logger.Error(responseString);
                throw;
            }

            CreateAndUpdateQueryResponse? queryResponse;

            // Cancellation passes through unwrapped; any other deserialization failure is logged
            // and wrapped with the request URL.
            try
            {
                queryResponse = await response.Content.ReadFromJsonAsync<CreateAndUpdateQueryResponse>(ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, $"JSON deserialization failed for URL: {request.RequestUri}");
                throw new Exception($"JSON deserialization failed for URL: {request.RequestUri}", ex);
            }

            if (queryResponse == null)
            {
                throw new Exception("response null");
            }

            QueryResponseCrmObject queryResponseCrmObject = queryResponse.data ??
                                    throw new Exception("response data null");

            // With onCreate true, a reply without an id is still converted. With onCreate false, a
            // missing id makes the conversion return null, which is why the callers pass the
            // result through Helpers.EnsureNotNull.
            CrmObjectV2 crmObject = QueryResponseCrmObjectToCrmObjectV2(queryResponseCrmObject, onCreate);

            return crmObject;
        }

        /// <summary>
        /// Streams every entity matching a filter, page by page. Up to parallelDegree workers each
        /// claim the next page number from a shared counter, fetch it with retries, and resolve
        /// included related objects. They write the results into a bounded channel that this
        /// enumerator drains. Pages run concurrently, so the items of different pages may
        /// interleave in any order. The first empty page, an optional limit, a worker failure or
        /// cancellation stops further page claims.
        /// </summary>
        public async IAsyncEnumerable<CrmObjectV2> 
            QueryAsyncYield(
            string moduleLower, 
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken, 
            Dictionary<string, object>? filterDictionary = null, 
            List<RestNet.Core.CrmRelation>? include = null,
            bool logProgress = false,
            int parallelDegree = 1,
            Dictionary<RestNet.Core.Module, List<string>>? fieldsToGetDictionary = null,
            int limit = -1
            )
        {
            // Page size: limit -1 gives 250, limit 40 gives 40, and limit 600 gives 250.
            int pageSize = limit is > 0 ? Math.Clamp(limit, 1, PageSizeLimitForStabilityPurposes) : PageSizeLimitForStabilityPurposes;
            // A positive limit also caps the worker count: limit 3 with parallelDegree 8 gives 3
            // workers. The result is then capped at 10.
            parallelDegree = Math.Min(limit is > 0 ? Math.Clamp(parallelDegree, 1, limit) : parallelDegree, ConcurrencyLimitForStabilityPurposes);

            // Built once and shared read-only by all workers, which only append the page number.
            string baseUrl = BuildGetQueryUrl(moduleLower, filterDictionary, include, fieldsToGetDictionary, pageSize);

            // Hard memory bound, because faster than LINQ Skip->Take paging
            var channel = System.Threading.Channels.Channel.CreateBounded<CrmObjectV2>(
            new System.Threading.Channels.BoundedChannelOptions(MemoryRetainLimitForStabilityPurposes)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait
            });

            // The count costs one extra /reporting request before any page is fetched, and it is
            // taken only for progress logging; otherwise the total stays -1.
            var totalEntities = -1;
            var startTime = DateTime.UtcNow;
            if (logProgress)
            {
                totalEntities = await GetCountForFilter(moduleLower, filterDictionary);
            }

            // The workers run on a token of their own, so a consumer that stops enumerating early
            // cancels them (see the finally below) instead of leaving them blocked on a full channel.
            using var workersCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Reassigning the parameter makes everything below, including Task.Run, the retries,
            // WriteAsync and ReadAllAsync, observe the linked token. The finally block can
            // therefore cancel them all.
            cancellationToken = workersCts.Token;

            // nextPage and stop are shared by all workers and are read and written under gate, so
            // each page number is claimed by exactly one worker.
            int nextPage = 1;
            bool stop = false;
            object gate = new();
            // Enumerable.Range creates one task per worker. A parallelDegree of 0 creates none,
            // and the channel then completes at once with no items; a negative value makes Range
            // throw.
            var workers = Enumerable.Range(0, parallelDegree).Select(_ => Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int currentPage;
                        lock (gate)
                        {
                            if (stop) break;
                            currentPage = nextPage++;
                            // Example with limit 600 and page size 250: pages 1 to 3 start at 0,
                            // 250 and 500, all below 600, so they are fetched. Page 4 starts at
                            // 750 and stops the query. Items are not trimmed, so up to 750 can be
                            // yielded.
                            if (limit > 0 && (currentPage - 1) * pageSize >= limit) // if limit exceeded already because previous page filled it up
                            {
                                stop = true;
                                if (logProgress)
                                {
                                    Serilog.Log.Information($"Query for {moduleLower} status: Finished (because limit reached)");
                                }
                                break;
                            }
                        }

                        // Page numbers start at 1, matching the counter's initial value.
                        string url = $"{baseUrl}&page[number]={currentPage}";

                        // retry logic
                        const int maxRetries = 5;
                        QueryResponse deserializedPage = null;

                        // The loop makes at most six attempts (attempt 0 to 5). A failure on the
                        // last attempt, or while cancellation is requested, logs and rethrows.
                        for (int attempt = 0; ; attempt++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            try
                            {
                                deserializedPage = await FetchPageAsync(url, cancellationToken);
                                break; // success
                            }
                            catch (Exception ex)
                            {
                                if (attempt >= maxRetries || cancellationToken.IsCancellationRequested)
                                {
                                    Serilog.Log.Error(ex, $"Page {currentPage} failed permanently after retry attempts.");
                                    throw;
                                }

                                // Exponential backoff of 200 ms times 2^attempt: 200, 400, 800,
                                // 1600 and 3200 ms between the six attempts.
                                var delay = TimeSpan.FromMilliseconds(200 * Math.Pow(2, attempt));
                                Serilog.Log.Warning($"Page {currentPage} failed attempt {attempt}, retrying in {delay.TotalMilliseconds}ms.");

                                await Task.Delay(delay, cancellationToken);
                            }
                        }

                        // no more data
                        if (deserializedPage?.data == null || !deserializedPage.data.Any())
                        {
                            // An empty or missing data array marks the end. Setting stop makes the
                            // other workers exit at their next claim, but workers already holding
                            // later page numbers still fetch those pages.
                            lock (gate)
                            {
                                stop = true;
                                if (logProgress)
                                {
                                    Serilog.Log.Information($"Query for {moduleLower} status: Finished (because no more data to get)");
                                }
                            }
                            break;
                        }

                        // progress logging
                        if (logProgress)
                        {
                            var elapsed = DateTime.UtcNow - startTime;
                            // An estimate based on claimed page numbers, not on items actually
                            // written. With page size 250, nextPage 5 and a total of 2000, it
                            // gives 1250, or 62.5 percent.
                            var readCount = nextPage * pageSize;
                            double percent = totalEntities > 0 ? (double)readCount / totalEntities : 0;

                            TimeSpan remaining;
                            // A total of 0 or an unknown total gives percent 0, so the remaining
                            // time is reported as TimeSpan.MaxValue instead of dividing by zero.
                            if (percent <= 0.000001) // 0.0001%
                                remaining = TimeSpan.MaxValue;
                            else
                            {
                                // Continuing the example, 1/0.625 - 1 = 0.6, so 10 s elapsed gives
                                // 6 s remaining. Ratios above one million are capped to MaxValue
                                // so the tick multiplication cannot overflow.
                                var remainingRatio = (1 / percent) - 1;
                                if (double.IsInfinity(remainingRatio) || remainingRatio > 1000000)
                                    remaining = TimeSpan.MaxValue;
                                else
                                    remaining = TimeSpan.FromTicks((long)(elapsed.Ticks * remainingRatio));
                            }

                            Serilog.Log.Information(
                                $"Query for {moduleLower} status: " +
                                $"Remaining time: {Math.Floor(remaining.TotalHours):0}h {remaining.Minutes:0}min {remaining.Seconds:0}s. " +
                                $"Progress: {percent:P1} {readCount} / {totalEntities}."
                            );
                        }

                        // included pre-pass
                        Dictionary<int, CrmObjectV2> includedObjectDictionary = new();
                        // The included section holds related objects shared by every entry of this
                        // page. They are indexed once by numeric id so each relationship below
                        // becomes a dictionary lookup.
                        if (deserializedPage.included != null)
                        {
                            foreach (var item in deserializedPage.included)
                            {
                                var crmObj = QueryResponseCrmObjectToCrmObjectV2(item, false);
                                if (crmObj != null && crmObj.CrmId != null)
                                {
                                    // The key is the id alone, so when two included objects share
                                    // an id, TryAdd keeps the first. A non-numeric id makes
                                    // int.Parse throw, which fails the worker and the query.
                                    includedObjectDictionary.TryAdd(int.Parse(crmObj.CrmId), crmObj);
                                }
                            }
                        }

                        // yield actual asked data
                        foreach (var item in deserializedPage.data)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            CrmObjectV2 crmObj = QueryResponseCrmObjectToCrmObjectV2(item, false);
                            // Entries without an id or type were already logged by the conversion
                            // and are skipped.
                            if (crmObj == null)
                            {
                                continue;
                            }

                            // Resolve included relationships (if any)
                            if (item.relationships != null)
                            {
                                // A relationship's data can be null (nothing related), an object
                                // (one related entity) or an array (many). Any other kind throws
                                // and fails the query.
                                foreach (var kvp in item.relationships)
                                {
                                    var relData = kvp.Value.data;

                                    if (relData.ValueKind != JsonValueKind.Null)
                                    {
                                        JsonElement element = kvp.Value.data;

                                        List<QueryResponseRelationshipData> rels = new();

                                        if (element.ValueKind == JsonValueKind.Array)
                                        {
                                            foreach (var arrayElement in element.EnumerateArray())
                                            {
                                                rels.Add(JsonSerializer.Deserialize<QueryResponseRelationshipData>(arrayElement) ?? throw new Exception("null deserialization of relation id"));
                                            }
                                        }
                                        else if (element.ValueKind == JsonValueKind.Object)
                                        {
                                            rels.Add(JsonSerializer.Deserialize<QueryResponseRelationshipData>(element) ?? throw new Exception("null deserialization of relation id"));
                                        }
                                        else
                                        {
                                            // should be object or array
                                            throw new Exception($"Unexpected ValueKind: {element.ValueKind}");
                                        }

                                        foreach (var rel in rels)
                                        {
                                            // Only related ids present in this page's included
                                            // section are attached; ids that are non-numeric or
                                            // absent are silently ignored.
                                            if (int.TryParse(rel.id, out int relId) && includedObjectDictionary.TryGetValue(relId, out var includedCrmObj) && includedCrmObj != null)
                                            {
                                                crmObj.Included.Add(includedCrmObj);
                                            }
                                        }
                                    }
                                }
                            }

                            // With FullMode set to Wait, this waits while the channel is full.
                            // Cancelling the linked token ends the wait with an
                            // OperationCanceledException, which the filter below treats as a
                            // graceful stop.
                            await channel.Writer.WriteAsync(crmObj, cancellationToken);
                        }
                    }
                }
                // Only the caller's cancellation (or the early stop below) is a graceful stop; a
                // request that timed out on every retry fails the query like any other error.
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { /* graceful stop */ }
                catch (Exception ex)
                {
                    // Setting stop keeps the other workers from claiming new pages, but they are
                    // not cancelled and finish the page they hold. The rethrow faults this task,
                    // and the final await of the workers surfaces it to the caller.
                    Serilog.Log.Error(ex, "Worker crashed - cancelling all workers.");
                    try
                    {
                        lock (gate)
                        {
                            stop = true;
                        }
                    }
                    catch { }
                    throw;
                }
            }, cancellationToken)).ToArray();

            // The continuation runs however the workers end, so the reader always finishes once
            // the channel is drained. Completion carries no exception, which is why the workers
            // are awaited separately afterwards.
            _ = Task.WhenAll(workers).ContinueWith(_ => channel.Writer.Complete());

            try
            {
                // Reading with the linked token means both the caller's cancellation and the
                // finally's Cancel end this loop.
                await foreach (var item in channel.Reader.ReadAllAsync(cancellationToken))
                {
                    yield return item;
                }
            }
            finally
            {
                // Runs when the consumer stops early, when the stream ends, or when it throws.
                // Cancelling releases workers blocked in WriteAsync, Task.Delay or an HTTP call.
                workersCts.Cancel();
            }

            // Reached only when the channel is fully drained; an early stop by the consumer runs
            // just the finally. Here any worker exception is rethrown, while workers that stopped
            // through the cancellation filter completed normally.
            await Task.WhenAll(workers);
        }

        /// <summary>
        /// Fetches and deserializes one page for a single attempt of the worker retry loop; every
        /// failure is wrapped with the URL, while cancellation passes through unwrapped.
        /// </summary>
        private async Task<QueryResponse> FetchPageAsync(string url, CancellationToken ct)
        {
            // Keep each attempt's HttpRequestMessage local and disposed.
            using var request = new HttpRequestMessage(HttpMethod.Get, url);

            HttpResponseMessage response;
            // Cancellation passes through unwrapped, including an HttpClient timeout, which
            // surfaces as TaskCanceledException. The worker's retry loop catches it like any other
            // failure and retries unless its own token is cancelled.
            try
            {
                // ResponseHeadersRead avoids buffering full content by default
                response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, $"HTTP request failed for URL: {url}");
                throw new Exception($"HTTP request failed for URL: {url}", ex);
            }

            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                // The response is disposed before the message is built; its StatusCode property
                // stays readable for the message.
                response.Dispose();
                Serilog.Log.Error(ex, $"HTTP status error for URL: {url}");
                throw new Exception($"HTTP status error {response.StatusCode} for URL: {url}", ex);
            }

            QueryResponse? queryResponse;
            try
            {
                queryResponse = await response.Content.ReadFromJsonAsync<QueryResponse>(ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, $"JSON deserialization failed for URL: {url}");
                throw new Exception($"JSON deserialization failed for URL: {url}", ex);
            }

            // A body consisting of the JSON literal null deserializes to null and is rejected
            // here, so callers never receive null.
            if (queryResponse == null)
            {
                throw new Exception($"FetchPageAsync: deserialized content null for URL: {url}");
            }

            return queryResponse;
        }

        /// <summary>
        /// Builds the GET URL for one module. page[size] is always present. The filter, if any, is
        /// sent as URL-escaped JSON, the include names are lowercased, and each fields entry is
        /// keyed by the lowercased module name. For example, module "accounts", size 250 and one
        /// include whose Method is "Contacts" give
        /// .../accounts?page[size]=250&amp;include=contacts.
        /// </summary>
        private string BuildGetQueryUrl(string moduleLower, Dictionary<string, object>? filterDictionary, List<RestNet.Core.CrmRelation>? include, Dictionary<RestNet.Core.Module, List<string>>? fieldsToGetDictionary, int pageSize)
        {
            string moduleUrl = GetApiBaseUrl() + "/" + moduleLower;

            // Add required query params
            var queryParams = new Dictionary<string, string>
            {
                ["page[size]"] = $"{pageSize}"
            };

            // Add user's filter dictionary
            if (filterDictionary != null)
            {
                // The filter is sent as a URL-encoded JSON string in the query, so values
                // containing & or # stay inside it.
                queryParams["filter"] = Uri.EscapeDataString(JsonSerializer.Serialize(filterDictionary));
            }

            // Add include statement
            if (include != null && include.Any())
            {
                // The include names are lowercased but not URL-escaped, so they must already be
                // valid in a query string.
                queryParams["include"] = string.Join(",", include.Select(x => x.Method.ToLower()));
            }

            // Add field statement. E.g. fields[account_boatclub]=trigram,company&fields[vat]=title,name
            // But the names need to be makeTableNamePretty'd / prettified
            if (fieldsToGetDictionary != null)
            {
                foreach (var kvp in fieldsToGetDictionary)
                {
                    // weirdly, "id" cannot be one of columsn alone,
                    // and instead, there must also be another column
                    // for example just "name" or whatever.
                    // When the case is "id" alone, we throw the below exception for the user
                    // so they are informed of the circumstances
                    if (kvp.Value.Count == 1 && kvp.Value.First() == "id")
                    {
                        // The id-only rule throws only for the queried module's own field list and
                        // only when includes are requested; an id-only list for another module is
                        // sent as given.
                        if (kvp.Key.ToString().ToLower() == moduleLower)
                        {
                            if (include != null && include.Any())
                            {
                                throw new Exception("You must add a column other than \"id\" in order to get included/relationship data (this is a CRM-Service REST API bug, but we go around it like this for now)");
                            }
                        }
                    }
                    // Field names are joined with commas without escaping; the bracketed keys are
                    // not escaped either.
                    queryParams[$"fields[{kvp.Key.ToString().ToLower()}]"] = string.Join(",", kvp.Value);
                }
            }

            // Join query parameters manually
            var query = string.Join("&", queryParams.Select(kv => kv.Key + "=" + kv.Value));

            // No page number is added here; each worker appends page[number] to this URL.
            var fullUrl = moduleUrl + "?" + query;

            return fullUrl;
        }

        /// <summary>
        /// Converts one API entry into a CrmObjectV2. A missing id returns null unless
        /// allowNullReturnedCrmId is true, and a missing type always returns null; both cases are
        /// logged rather than thrown. The attributes are copied into a new dictionary, and missing
        /// attributes become an empty dictionary.
        /// </summary>
        public CrmObjectV2? QueryResponseCrmObjectToCrmObjectV2(QueryResponseCrmObject queryResponseCrmObject, bool allowNullReturnedCrmId)
        {
            if (string.IsNullOrWhiteSpace(queryResponseCrmObject.id) && !allowNullReturnedCrmId)
            {
                Serilog.Log.Error($"a query response entity had no crmid");
                return null;
            }
        
            if (string.IsNullOrWhiteSpace(queryResponseCrmObject.type))
            {
                Serilog.Log.Error($"a query response entity had no type");
                return null;
            }

            string id = queryResponseCrmObject.id;
            string type = queryResponseCrmObject.type;

            Dictionary<string, JsonElement>? jsonElementDictionary =
                queryResponseCrmObject.attributes?.ToDictionary(x => x.Key, x => x.Value);

            if (jsonElementDictionary == null)
            {
                jsonElementDictionary = new();
            }

            return new CrmObjectV2(id, type, jsonElementDictionary);
        }

        // Originally for sync operations then
        // but also in case you want flexibility
        public async Task<CrmObjectV2> CreateEntity(RestNet.Core.Module module, Dictionary<string, JsonElement> valuesToSet, CancellationToken ct)
        {
            // Uses the enum name lowercased as the module path and never runs field formulas.
            return await CreateEntity(module.ToString().ToLower(), valuesToSet, ct, false);
        }

        // and the underlying
        public async Task<CrmObjectV2> CreateEntity(string moduleLower, Dictionary<string, JsonElement> valuesToSet, CancellationToken ct, bool runFieldFormulas)
        {
            // Creates one entity by POST to the module path. With runFieldFormulas, the values
            // returned by RunFieldFormulas (on_create) are sent instead of the caller's values.
            // The created entity is read back and converted, and a reply without an id or type
            // converts to null.
            var baseUrl = GetApiBaseUrl();

            string url = baseUrl + "/" + moduleLower;

            HttpRequestMessage createRequest = new HttpRequestMessage(HttpMethod.Post, url);

            if (runFieldFormulas)
            {
                valuesToSet = Helpers.EnsureNotNull(await RunFieldFormulas(
                    moduleLower,
                    true,
                    valuesToSet,
                    ct)).Fields;
            }

            var attributes = new CreateQueryBody
            {
                data = new CreateQueryData
                {
                    type = moduleLower,
                    attributes = valuesToSet,
                }
            };
            createRequest.Content = System.Net.Http.Json.JsonContent.Create(attributes);
            // Replaces the media type JsonContent set with the JSON:API one that the API expects.
            createRequest.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/vnd.api+json");

            // The send itself does not take ct; only reading the reply body can be cancelled.
            var createResponse = await HttpClient.SendAsync(createRequest);
            
            try
            {
                createResponse.EnsureSuccessStatusCode();
            }
            catch
            {
                var logger = Serilog.Log.ForContext(Helpers.ShowInUi, LogErrorsForUi);
                string responseString = await createResponse.Content.ReadAsStringAsync();
                logger.Error(responseString);
                throw;
            }

            CreateAndUpdateQueryResponse? createQueryResponse;
            try
            {
                createQueryResponse = await createResponse.Content.ReadFromJsonAsync<CreateAndUpdateQueryResponse>(ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, $"JSON deserialization failed for URL: {url}");
                throw new Exception($"JSON deserialization failed for URL: {url}", ex);
            }

            if (createQueryResponse == null)
            {
                throw new Exception("response null");
            }

            // A reply without a data member throws instead of returning an empty entity.
            QueryResponseCrmObject createQueryResponseData = createQueryResponse.data ?? throw new Exception("response data null");

            var crmObject = QueryResponseCrmObjectToCrmObjectV2(createQueryResponseData, false);

            return crmObject;
        }

        /// <summary>
        /// Updates by PATCH to module/crmId. A null crmId throws before any request, but an empty
        /// one is not checked. With runFieldFormulas, the on_save results for this crmId replace
        /// the caller's values. The reply is converted like CreateEntity's.
        /// </summary>
        public async Task<CrmObjectV2> UpdateEntity(string moduleLower, string crmId, Dictionary<string, JsonElement> valuesToUpdate, CancellationToken ct, bool runFieldFormulas)
        {
            if (crmId == null)
            {
                throw new ArgumentNullException(nameof(crmId));
            }

            string url = $"{GetApiBaseUrl()}/{moduleLower}/{crmId}";

            HttpRequestMessage updateRequest = new HttpRequestMessage(HttpMethod.Patch, url);

            if (runFieldFormulas)
            {
                valuesToUpdate = Helpers.EnsureNotNull(await RunFieldFormulas(
                    moduleLower,
                    false,
                    valuesToUpdate,
                    ct,
                    crmId)).Fields;
            }

            var attributes = new UpdateQueryBody
            {
                data = new UpdateQueryData
                {
                    id = crmId,
                    type = moduleLower,
                    attributes = valuesToUpdate
                }
            };

            updateRequest.Content = System.Net.Http.Json.JsonContent.Create(attributes);

            // Overrides the default JsonContent media type with the JSON:API type, as in
            // CreateEntity.
            updateRequest.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/vnd.api+json");

            var updateResponse = await HttpClient.SendAsync(updateRequest);
            
            try
            {
                updateResponse.EnsureSuccessStatusCode();
            }
            catch
            {
                var logger = Serilog.Log.ForContext(Helpers.ShowInUi, LogErrorsForUi);
                string responseString = await updateResponse.Content.ReadAsStringAsync();
                logger.Error(responseString);
                throw;
            }

            CreateAndUpdateQueryResponse? updateQueryResponse;

            try
            {
                updateQueryResponse = await updateResponse.Content.ReadFromJsonAsync<CreateAndUpdateQueryResponse>(ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, $"JSON deserialization failed for URL: {url}");
                throw new Exception($"JSON deserialization failed for URL: {url}", ex);
            }

            if (updateQueryResponse == null)
            {
                throw new Exception("response null");
            }

            // A reply without a data member throws, as in CreateEntity.
            QueryResponseCrmObject queryResponseCrmObject = updateQueryResponse.data ?? throw new Exception("response data null");

            CrmObjectV2 crmObject = QueryResponseCrmObjectToCrmObjectV2(queryResponseCrmObject, false);

            return crmObject;
        }

        // Get entity "schema" (with attributes) from CRM
        public async Task<Dictionary<string, ModuleSchema>?> GetSchema()
        {
            // Reads the whole schema in one request, keyed by module name, with no retry or UI
            // logging.
            var request = new HttpRequestMessage(HttpMethod.Get, GetApiBaseUrl() + $"/schema");

            HttpResponseMessage response = await HttpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            // A failed status throws from EnsureSuccessStatusCode, and a null body throws here, so
            // despite the nullable return type this method never returns null.
            var schema = await response.Content.ReadFromJsonAsync<Dictionary<string, ModuleSchema>?>() ?? throw new Exception("null schema");

            return schema;
        }
    }
}
