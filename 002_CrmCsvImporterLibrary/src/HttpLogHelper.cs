using System.Net.Http;
using Serilog;

namespace CrmCsvImporterLibrary;

public enum HttpLogDirection
{
    Outgoing,
}

/// <summary>
/// Writes one HTTP exchange (request, response and the cookies sent with it) to the Serilog log.
/// </summary>
public static class HttpLogHelper
{
    public static async Task LogHttpRequestResponseAsync(HttpRequestMessage request, HttpResponseMessage response, HttpLogDirection direction, string cookiesSent)
    {
        try
        {
            // Buffering first lets the caller still read a body that was asked for unbuffered.
            await response.Content.LoadIntoBufferAsync();
            var requestBody = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
            var responseBody = await response.Content.ReadAsStringAsync();

            Log.Information(
                "HTTP {Direction} {Method} {Uri}\nCookies sent: {Cookies}\nRequest body: {RequestBody}\nResponse: {StatusCode}\nResponse body: {ResponseBody}",
                direction, request.Method, request.RequestUri, cookiesSent, requestBody, (int)response.StatusCode, responseBody);
        }
        catch (Exception ex)
        {
            Log.Error($"Failed to log HTTP exchange for {request.RequestUri}. Exception:\n{ex}");
        }
    }
}
