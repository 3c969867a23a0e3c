/*
 * Shared utilities for the importer. A static constructor builds two named HttpClient setups over
 * one cookie container, with HttpLoggingHandler (below) in front of the logging variant. Retry
 * wrappers re-run CRM calls up to five times. Standalone helpers template CrmObject fields into
 * text, inline remote images into HTML, pick contact fields, guard against nulls, encode strings,
 * validate base URLs, and format times and progress estimates. The cookie container and client
 * factory are static, so every client made through CreateHttpClient sees the same cookies unless
 * OverrideFactory installs another factory first.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using RestNet;
using RestNet.DataObjects;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace CrmCsvImporterLibrary
{
    public static class Helpers
    {
        /// <summary>
        /// Shared by both named clients, so a cookie set through the logging client is also sent by
        /// the non-logging one; GetCurrentCookiesAsLogString reads from it too.
        /// </summary>
        public static readonly CookieContainer CookieContainer = new CookieContainer();
        /// <summary>
        /// Total attempts rather than extra retries: each RetryCrmQueryUntilSuccessOrMaxRetries
        /// overload calls its action at most this many times.
        /// </summary>
        private static readonly int _maxRetryCount = 5;
        /// <summary>
        /// Separate from the factory clients, so the image downloads in EmbedHtmlImagesFromDomain
        /// use neither the shared cookies nor HttpLoggingHandler.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Set by the static constructor and replaceable through OverrideFactory; CreateHttpClient
        /// reads it on every call.
        /// </summary>
        private static IHttpClientFactory _factory;

        public const string ShowInUi = nameof(ShowInUi);


        /// <summary>
        /// Runs once before Helpers is first used. Registering HttpLoggingHandler as transient lets
        /// the factory build a fresh handler instance for each handler chain it creates.
        /// </summary>
        static Helpers()
        {
            var services = new ServiceCollection();

            services.AddTransient<HttpLoggingHandler>();

            #region BasicClient
            // Logging variant: the primary handler stores and sends cookies through the shared
            // container and decompresses gzip and deflate bodies, with HttpLoggingHandler in front
            // of it.
            services.AddHttpClient("BasicClient")
                .ConfigurePrimaryHttpMessageHandler(() =>
                {
                    return new HttpClientHandler
                    {
                        UseCookies = true,
                        CookieContainer = CookieContainer,
                        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
                    };
                })
                .AddHttpMessageHandler<HttpLoggingHandler>();
            #endregion

            #region BasicClientNoLogging
            // Same primary handler as BasicClient, but with no logging handler in the chain.
            services.AddHttpClient("BasicClientNoLogging")
                .ConfigurePrimaryHttpMessageHandler(() =>
                {
                    return new HttpClientHandler
                    {
                        UseCookies = true,
                        CookieContainer = CookieContainer,
                        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
                    };
                });
            #endregion

            var provider = services.BuildServiceProvider();
            _factory = provider.GetRequiredService<IHttpClientFactory>();
        }

        /// <summary>
        /// A replacement factory must serve the names "BasicClient" and "BasicClientNoLogging",
        /// because CreateHttpClient asks for them by name; it affects only clients created
        /// afterwards.
        /// </summary>
        public static void OverrideFactory(IHttpClientFactory factory)
        {
            _factory = factory;
        }
        public static HttpClient CreateHttpClient(bool logging)
        {
            string client = logging ? "BasicClient" : "BasicClientNoLogging";
            return _factory.CreateClient(client);
        }
        public static string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // Each character is drawn independently from the 36 upper-case letters and digits
            // using the cryptographic generator; length 0 gives an empty string, and a negative
            // length makes Enumerable.Repeat throw.
            return new string([.. Enumerable.Repeat(chars, length).Select(s => s[RandomNumberGenerator.GetInt32(s.Length)])]);
        }

        /// <summary>
        /// Opens the path in the platform's file browser: explorer on Windows, open on macOS,
        /// xdg-open on Linux. A blank path throws ArgumentException, and any other platform throws
        /// PlatformNotSupportedException.
        /// </summary>
        public static void OpenFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Path is null or empty.", nameof(path));

            path = Path.GetFullPath(path);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The path is wrapped in quotes so that a path containing spaces reaches explorer
                // as one argument.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer",
                    Arguments = $"\"{path}\"",
                    UseShellExecute = true
                });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", path);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", path);
            }
            else
            {
                throw new PlatformNotSupportedException("Unsupported OS");
            }
        }

        /// <summary>
        /// Returns the shared container's cookies for the URI as "name=value; name=value". It
        /// returns an empty string when there are none or reading fails; a null URI becomes an
        /// exception inside the try, so it is logged and also yields an empty string instead of
        /// propagating.
        /// </summary>
        public static string GetCurrentCookiesAsLogString(Uri requestUri)
        {
            try
            {
                var cookies = CookieContainer.GetCookies(requestUri ?? throw new Exception("null URI"));
                if (cookies.Count > 0)
                    return string.Join("; ", cookies.Cast<Cookie>().Select(c => c.Name + "=" + c.Value));
            }
            catch (Exception ex)
            {
                Serilog.Log.Error($"Failed to read cookies with URI: {requestUri?.OriginalString}. Exception:\n{ex}");
            }
            return "";
        }

        /// <summary>
        /// Units are shown from the first non-zero one downwards, and once one is shown every
        /// smaller unit follows even when zero. For example, 3,601,500 ms is 1h 0m 1s 500ms and
        /// prints "1h 0m 1.5s", while 45,000 ms prints "45.0s". Seconds are rounded to one decimal,
        /// so 59,999 ms prints "60.0s".
        /// </summary>
        public static string MillisecondsToReadableString(this int milliseconds)
        {
            var ts = TimeSpan.FromMilliseconds(milliseconds);
            var parts = new List<string>();

            if (ts.Days > 0 || parts.Any()) parts.Add($"{ts.Days}d");
            if (ts.Hours > 0 || parts.Any()) parts.Add($"{ts.Hours}h");
            if (ts.Minutes > 0 || parts.Any()) parts.Add($"{ts.Minutes}m");
            double sec = ts.Seconds + ts.Milliseconds / 1000.0;
            parts.Add(sec.ToString("F1", CultureInfo.InvariantCulture) + "s");

            return string.Join(" ", parts);
        }
        /// <summary>
        /// Calls the action up to _maxRetryCount times in a row with no delay, logging each failure
        /// as a warning. The first success returns its value, and the fifth failure rethrows the
        /// original exception with its stack trace intact. The two overloads below follow the same
        /// pattern for async functions and for actions with no result.
        /// </summary>
        public static T RetryCrmQueryUntilSuccessOrMaxRetries<T>(Func<T> action)
        {
            for (int count = 1; count <= _maxRetryCount; count++)
            {
                try
                {
                    return action();
                }
                catch (Exception ex)
                {
                    Log.Warning($"CRM query attempt {count}/{_maxRetryCount} failed: {ex}");
                    // count + 1 > _maxRetryCount holds only on the last pass, so earlier failures
                    // are swallowed and the loop tries again.
                    if (count + 1 > _maxRetryCount) throw; // rethrow on final attempt
                }
            }
            return default;
        }

        /// <summary>
        /// The action is awaited inside the try, so a faulted task is caught and retried just like
        /// a synchronous throw.
        /// </summary>
        public static async Task<T> RetryCrmQueryUntilSuccessOrMaxRetries<T>(Func<Task<T>> action)
        {
            for (int count = 1; count <= _maxRetryCount; count++)
            {
                try
                {
                    return await action();
                }
                catch (Exception ex)
                {
                    Log.Warning($"CRM query attempt {count}/{_maxRetryCount} failed: {ex}");
                    if (count + 1 > _maxRetryCount) throw; // rethrow on final attempt
                }
            }
            throw new Exception("Failed too many times");
        }

        public static void RetryCrmQueryUntilSuccessOrMaxRetries(Action action)
        {
            for (int count = 1; count <= _maxRetryCount; count++)
            {
                try
                {
                    action();
                    return; // success
                }
                catch (Exception ex)
                {
                    Log.Warning($"CRM query attempt {count}/{_maxRetryCount} failed: {ex}");
                    if (count + 1 > _maxRetryCount) throw; // rethrow on final attempt
                }
            }
        }

        /// <summary>
        /// Replaces each placeholder {{module&lt;sep&gt;field}} with that field's value, where
        /// module is crmObject.ModuleLower, field is the field key in lower case and sep is one of
        /// . : - _ ; , For example, with ModuleLower "contacts" and a field FirstName holding
        /// "Ann", both {{contacts.firstname}} and {{contacts_firstname}} become Ann. Matching is
        /// case-sensitive, so placeholders written in upper case are left untouched.
        /// </summary>
        public static string ReplaceDoubleBracketsWithCrmObjectData(string inputString, CrmObject crmObject)
        {
            foreach (var field in crmObject.Fields)
            {
                string pattern = $@"\{{\{{{crmObject.ModuleLower}[.:\-_;,]{field.Key.ToLower()}\}}\}}";

                // A null value is written as a visible marker such as [null contacts.firstname].
                // Every $ is doubled because Regex.Replace would otherwise read $1 or ${name} in
                // the value as a group reference.
                inputString = Regex.Replace(
                    inputString,
                    pattern,
                    (field.Value ?? $"[null {crmObject.ModuleLower}.{field.Key.ToLower()}]").Replace("$", "$$"));
            }
            return inputString;
        }

        /// <summary>
        /// After the domain, a slash and a run of characters are required; the run stops at
        /// whitespace, a double or single quote, or a closing parenthesis, so a bare domain with no
        /// path is never matched.
        /// </summary>
        private static Regex BuildDomainRegex(string domain)
        {
            // Match only URLs beginning with https:// followed by the given domain
            var pattern = @"https://" + Regex.Escape(domain) + @"/[^\s""')]+";
            return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }

        /// <summary>
        /// Standard Base64 made URL-safe: padding is dropped and + and / become - and _, so 3 input
        /// bytes give 4 characters and 1 byte gives 2 instead of 4.
        /// </summary>
        public static string Base64UrlEncode(byte[] input)
        {
            return Convert.ToBase64String(input)
                .TrimEnd('=')           // remove padding
                .Replace('+', '-')      // make URL safe
                .Replace('/', '_');
        }

        /// <summary>
        /// Checks only the end of the URL, so a URL with a query string after the extension is not
        /// recognised.
        /// </summary>
        private static bool LooksLikeImage(string url)
        {
            string[] exts = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg" };
            foreach (var ext in exts)
                if (url.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Find and embed all image URLs matching the specified domain.
        /// </summary>
        public static async Task<string> EmbedHtmlImagesFromDomain(string html, string domain)
        {
            // Rebuilds the HTML from left to right. Text between matches is copied unchanged, and
            // each matched URL is downloaded in turn and replaced with a base64 data URI. A URL is
            // kept as it was when the response is not an image or the download fails. A URL that
            // appears twice is downloaded twice.
            var regex = BuildDomainRegex(domain);
            var matches = regex.Matches(html);
            int lastIndex = 0;
            var result = new StringBuilder();

            foreach (Match match in matches)
            {
                result.Append(html.Substring(lastIndex, match.Index - lastIndex));

                string url = match.Value;
                try
                {
                    var response = await _httpClient.GetAsync(url);
                    response.EnsureSuccessStatusCode();

                    var contentType = response.Content.Headers.ContentType?.ToString() ?? "";
                    // Counted as an image when the Content-Type starts with image/ or the URL ends
                    // in a known image extension, so a URL with an image extension is embedded
                    // even if the server reports another type.
                    if (!contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) && !LooksLikeImage(url))
                    {
                        result.Append(url); // not an image
                        lastIndex = match.Index + match.Length;
                        continue;
                    }

                    // Try to guess content type if missing
                    if (string.IsNullOrEmpty(contentType))
                    {
                        if (url.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) contentType = "image/png";
                        else if (url.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || url.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)) contentType = "image/jpeg";
                        else if (url.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)) contentType = "image/gif";
                        else if (url.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)) contentType = "image/webp";
                        else if (url.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) contentType = "image/svg+xml";
                        else contentType = "application/octet-stream";
                    }

                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    var base64 = Convert.ToBase64String(bytes);
                    // contentType is the header's full text, so parameters such as a charset are
                    // carried into the data URI.
                    string dataUri = $"data:{contentType};base64,{base64}";

                    result.Append(dataUri);
                }
                catch (Exception ex)
                {
                    // Failures are written to the console rather than to Serilog, and processing
                    // continues with the next match.
                    Console.WriteLine($"⚠️ Could not embed {url}: {ex.Message}");
                    result.Append(url); // fallback: keep original URL
                }

                lastIndex = match.Index + match.Length;
            }

            // Appends the text after the last match; with no matches this copies the whole input.
            result.Append(html.Substring(lastIndex));
            return result.ToString();
        }

        /// <summary>
        /// Tries the phone fields in the listed order and returns the first with non-blank text.
        /// For example, a blank phone and a filled phone_mobile return the mobile value.
        /// </summary>
        public static string? GetPhoneNumberFromContactCrmObject(CrmObject contactCrmObject)
        {
            List<string> listOfFieldNamesToGetPhoneNumberFrom = new List<string>()
            {
                "phone",
                "phone_mobile",
                "phone_home",
                "phone_other",
                "phone_assistant"
            };
            return GetFirstNotNullOrWhitespaceValueFromCrmObjectFields(contactCrmObject, listOfFieldNamesToGetPhoneNumberFrom);
        }

        /// <summary>
        /// Same lookup as for phone numbers, with email tried before email_other.
        /// </summary>
        public static string? GetEmailFromContactCrmObject(CrmObject contactCrmObject)
        {
            List<string> listOfFieldNamesToGetEmailFrom = new List<string>()
            {
                "email",
                "email_other"
            };
            return GetFirstNotNullOrWhitespaceValueFromCrmObjectFields(contactCrmObject, listOfFieldNamesToGetEmailFrom);
        }

        /// <summary>
        /// Returns null when the object or its Fields is null, or when no listed key holds
        /// non-blank text; keys are looked up exactly as given, in list order.
        /// </summary>
        public static string? GetFirstNotNullOrWhitespaceValueFromCrmObjectFields(CrmObject crmObject, List<string> fields)
        {
            if (crmObject == null || crmObject.Fields == null) return null;

            foreach (var field in fields)
            {
                if (crmObject.Fields.TryGetValue(field, out var value) &&
                    !string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// CallerArgumentExpression fills paramName with the caller's expression text, so
        /// x.Foo.EnsureNotNull() throws ArgumentNullException naming x.Foo. This overload unwraps
        /// nullable value types; the next one handles reference types.
        /// </summary>
        public static T EnsureNotNull<T>(
            this T? value,
            [CallerArgumentExpression("value")] string? paramName = null)
            where T : struct
        {
            if (value == null)
                throw new ArgumentNullException(paramName);

            return value.Value;
        }

        public static T EnsureNotNull<T>(
            this T? value,
            [CallerArgumentExpression("value")] string? paramName = null)
            where T : class
        {
            if (value == null)
                throw new ArgumentNullException(paramName);

            return value;
        }

        /// <summary>
        /// Ensures the string is not null, empty, or whitespace.
        /// </summary>
        public static string EnsureNotNull(
            this string? value,
            [CallerArgumentExpression("value")] string? paramName = null)
        {
            // Stricter than the generic overloads: empty and whitespace-only strings also fail,
            // and still throw ArgumentNullException.
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentNullException(paramName, "String cannot be null, empty, or whitespace.");

            return value;
        }

        /// <summary>
        /// Tries the IANA zone ID first and falls back to the Windows ID when the system does not
        /// know it. The result is Helsinki wall-clock time converted from the current UTC time,
        /// with daylight saving applied by the zone's rules.
        /// </summary>
        public static DateTime HelsinkiNow()
        {
            TimeZoneInfo helsinkiTimeZone;

            try
            {
                // Works on Unix-based systems (macOS, Linux)
                helsinkiTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Helsinki");
            }
            catch (TimeZoneNotFoundException)
            {
                // Fallback for Windows
                helsinkiTimeZone = TimeZoneInfo.FindSystemTimeZoneById("FLE Standard Time");
            }

            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, helsinkiTimeZone);
        }

        /// <summary>
        /// Null and empty input both give an empty string; any other input is encoded from its
        /// UTF-8 bytes.
        /// </summary>
        public static string ToBase64(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Builds the id:secret credential string used by HTTP Basic authentication and
        /// Base64-encodes it; the "Basic " prefix is not included.
        /// </summary>
        public static string GetBasicAuthorizationHeaderBase64(string id, string secret)
        {
            return ToBase64(id + ":" + secret);
        }

        /// <summary>
        /// Only double quotes are backslash-escaped and &amp; is replaced with %26, so a"b&amp;c
        /// becomes a\"b%26c. Backslashes and control characters pass through unchanged, and null or
        /// empty input returns an empty string.
        /// </summary>
        public static string JsonEscape(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            return value
                .Replace("\"", "\\\"")
                .Replace("&", "%26");
        }
        /// <summary>
        /// A URL made of only a scheme and host already has AbsolutePath "/", so a trailing slash
        /// makes no difference. A dotted IPv4 host also passes the label count.
        /// </summary>
        public static bool IsValidBaseUrl(string input)
        {
            if (!Uri.TryCreate(input, UriKind.Absolute, out var uri))
                return false;

            // Only http or https allowed
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return false;

            // Must have a subdomain: domain must contain at least 3 parts (sub.example.com)
            var hostParts = uri.Host.Split('.');
            if (hostParts.Length < 3) // e.g. example.com → only 2 parts → reject
                return false;

            // Must NOT have additional path segments: path must be "/" or empty
            if (uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
                return false;

            return true;
        }
        /// <summary>
        /// Counts like spreadsheet column letters: the last character is incremented, and each Z
        /// becomes A and carries into the character to its left. "AZ" becomes "BA", and "ZZ" wraps
        /// both letters to "AA" and then gains a leading A to give "AAA". Characters outside A–Z
        /// are simply incremented by code point.
        /// </summary>
        public static string IncrementAlphabetic(string input)
        {
            if (string.IsNullOrEmpty(input))
                return "A"; // Start alphabet at A

            char[] chars = input.ToCharArray();
            int pos = chars.Length - 1;

            while (pos >= 0)
            {
                if (chars[pos] == 'Z')
                {
                    chars[pos] = 'A';  // Wrap around to A
                    pos--;
                }
                else
                {
                    chars[pos]++;      // Increment letter
                    return new string(chars);
                }
            }

            // If we wrapped all letters (e.g., "Z" → "AA")
            return "A" + new string(chars);
        }

        /// <summary>
        /// Only the lower-case forms ä, ö, ü and å are replaced, each by its plain vowel with å
        /// becoming a; upper-case letters are left as they are.
        /// </summary>
        public static string RemoveLowercaseUmlaut(this string input)
        {
            return input
                .Replace("ä", "a")
                .Replace("ö", "o")
                .Replace("ü", "u")
                .Replace("å", "a");
        }

        /// <summary>
        /// Serializes with default JsonSerializer options into a JsonElement, the value type held
        /// by the attributes dictionaries of the request bodies.
        /// </summary>
        public static System.Text.Json.JsonElement ToJsonHelper<T>(this T input)
        {
            return JsonSerializer.SerializeToElement(input);
        }
        /// <summary>
        /// Reads any element as text: strings lose their quotes, numbers keep their raw JSON text,
        /// booleans become "true" or "false", JSON null becomes a C# null, and objects and arrays
        /// come back as their JSON text.
        /// </summary>
        public static string? GetStringHelper(this JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => null,
                JsonValueKind.Object => element.ToString(),
                JsonValueKind.Array => element.ToString(),
                _ => element.ToString()
            };
        }

        /// <summary>
        /// Estimates remaining time by assuming the remaining items take as long per item as those
        /// already done. With Total 200 and progress 50 after 30 s, the fraction is 0.25, the
        /// estimated total 120 s and the remainder 90 s, logged as 0h 1m 30s. The clock starts in
        /// the constructor, so create the logger just before the work begins.
        /// </summary>
        public class RemainingTimeLogger
        {
            DateTime StartTimeUtc;
            int Total;
            string Label;
            public RemainingTimeLogger(int total, string label)
            {
                StartTimeUtc = DateTime.UtcNow;
                Total = total;
                Label = label;
            }
            public void LogProgress(int progress)
            {
                // Progress must be at least 1: a zero fraction makes dividing the elapsed TimeSpan
                // by it throw.
                float progressPercentage = (float)progress / Total;
                var elapsedTime = DateTime.UtcNow - StartTimeUtc;
                var estimatedTotal = elapsedTime / progressPercentage;
                var remainingTime = estimatedTotal - elapsedTime;
                // Hours come from the floored TotalHours, so time beyond a day stays in the hour
                // count instead of being dropped.
                Log.Information($"{Label} progress: {progress} / {Total} ({progressPercentage:P1}). Remaining {Math.Floor(remainingTime.TotalHours):0}h {remainingTime.Minutes}m {remainingTime.Seconds}s.");
            }
        }
    }

    /// <summary>
    /// Sits in the BasicClient chain. It reads the shared cookie container before sending, so the
    /// log shows the cookies the request went out with before any Set-Cookie in the response
    /// updates the container. It then passes the request, the response and that snapshot to
    /// HttpLogHelper and returns the response unchanged.
    /// </summary>
    public class HttpLoggingHandler : DelegatingHandler
    {
        public HttpLoggingHandler() { }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var cookiesBeforeSending = Helpers.GetCurrentCookiesAsLogString(request.RequestUri);

            var response = await base.SendAsync(request, cancellationToken);

            // Logging runs only after a response arrives; an exception from base.SendAsync skips
            // it and propagates to the caller.
            await HttpLogHelper.LogHttpRequestResponseAsync(request, response, HttpLogDirection.Outgoing, cookiesBeforeSending);

            return response;
        }
    }
}
