using CrmServer;
using Microsoft.AspNetCore.Builder;

namespace CrmCsvImporter.Tests;

/// <summary>
/// Starts the stand-in CRM server in-process on a free loopback port.
/// </summary>
public sealed class CrmServerFixture : IAsyncLifetime
{
    public const string Username = "admin@example.com";
    public const string Password = "admin";

    private readonly List<WebApplication> _apps = [];

    public string Url { get; }

    // Started here rather than in InitializeAsync, which the window tests' runner does not call
    // for collection fixtures.
    public CrmServerFixture() => Url = StartAsync().GetAwaiter().GetResult();

    public async Task<string> StartAsync(params string[] args)
    {
        var app = CrmStandIn.Build(["--urls", "http://127.0.0.1:0", .. args]);
        await app.StartAsync();
        _apps.Add(app);
        return app.Urls.First();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var app in _apps)
            await app.DisposeAsync();
    }
}
