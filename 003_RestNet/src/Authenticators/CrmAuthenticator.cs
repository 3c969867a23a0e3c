using System.Collections.Concurrent;
using Newtonsoft.Json;
using RestNet.DataObjects;
using RestSharp;

namespace RestNet.Authenticators;

/// <summary>
/// Logs in to the CRM with a username and password (POST &lt;api root&gt;auth, which answers the
/// bearer token) and puts "Authorization: Bearer &lt;token&gt;" on each request. One token is kept
/// per API root and fetched again when there is none or it is older than the token lifetime.
/// </summary>
public class CrmAuthenticator : ICrmAuthenticator
{
    private readonly string _username;
    private readonly string _password;
    private readonly TimeSpan _tokenLifetime;
    private readonly ConcurrentDictionary<string, (string token, DateTime expiresUtc)> _tokens = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _fetchGate = new();

    public CrmAuthenticator(string username, string password, TimeSpan? tokenLifetime = null)
    {
        _username = username;
        _password = password;
        _tokenLifetime = tokenLifetime ?? TimeSpan.FromMinutes(30);
    }

    public void Authenticate(RestClient client, RestRequest request, string baseUrl)
    {
        request.AddOrUpdateHeader("Authorization", "Bearer " + GetToken(baseUrl));
    }

    private string GetToken(string baseUrl)
    {
        if (_tokens.TryGetValue(baseUrl, out var held) && held.expiresUtc > DateTime.UtcNow)
            return held.token;

        lock (_fetchGate)
        {
            // Another thread may have fetched it while this one waited.
            if (_tokens.TryGetValue(baseUrl, out held) && held.expiresUtc > DateTime.UtcNow)
                return held.token;

            var request = new RestRequest("auth", Method.Post).AddJsonBody(new { email = _username, password = _password });
            var response = new RestClient(baseUrl).Execute(request);
            if (!response.IsSuccessful || string.IsNullOrWhiteSpace(response.Content))
                throw new CrmException($"Login to {baseUrl} failed ({(int)response.StatusCode}): {response.Content}");

            var token = JsonConvert.DeserializeObject<string>(response.Content)!;
            _tokens[baseUrl] = (token, DateTime.UtcNow.Add(_tokenLifetime));
            return token;
        }
    }
}
