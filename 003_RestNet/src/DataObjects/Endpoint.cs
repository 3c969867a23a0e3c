/*
 * Pairs a base URL with the authenticator for requests to it; both are fixed at construction.
 */
using RestNet.Authenticators;

namespace RestNet.DataObjects;

internal sealed class Endpoint
{
    public Endpoint(string baseUrl, ICrmAuthenticator auth)
    {
        BaseUrl = baseUrl;
        Auth = auth;
    }

    public string BaseUrl { get; }
    public ICrmAuthenticator Auth { get; }
}
