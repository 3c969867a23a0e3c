using RestSharp;

namespace RestNet.Authenticators;

/// <summary>
/// Signs each request for the API root it is sent to.
/// </summary>
public interface ICrmAuthenticator
{
    void Authenticate(RestClient client, RestRequest request, string baseUrl);
}
