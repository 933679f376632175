/*
 * Builds and starts the server on a loopback address, then hands tests API clients and sessions
 * aimed at it. StartAsync must create each instance, since only it sets App and Url.
 */
using Microsoft.AspNetCore.Builder;
using Valberex.Application.Accounts;
using Valberex.Infrastructure.Accounts;

namespace Valberex.Tests.Net;

/// <summary>The stand-in server on a free loopback port, and an account session joined to it as AccountRuntime joins one.</summary>
public sealed class StandIn : IAsyncDisposable
{
    public WebApplication App { get; private init; } = null!;
    public Uri Url { get; private init; } = null!;
    public string Folder { get; } = Directory.CreateTempSubdirectory("valberex-net-").FullName;
    public string SessionFile => Path.Combine(Folder, "account", "session-v1.json");
    public const string Password = "dlugie-haslo-12";

    public static async Task<StandIn> StartAsync(params string[] args)
    {
        // Port 0 lets the OS choose a free port, and after StartAsync the app's Urls hold the
        // address actually bound.
        var app = Valberex.Server.Program.Build(["--urls", "http://127.0.0.1:0", .. args]);
        await app.StartAsync();
        return new StandIn { App = app, Url = new Uri(app.Urls.First()) };
    }

    /// <summary>
    /// Redirects are not followed, so tests see redirect responses as the server returns them.
    /// </summary>
    public AccountApiClient Api() =>
        new(new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) }, Url, true);

    /// <summary>
    /// Without a store, every session shares the one file under Folder.
    /// </summary>
    public AccountSession Session(IAccountSessionStore? store = null) => new(Api(), store ?? new FileAccountSessionStore(SessionFile));

    public async ValueTask DisposeAsync() { await App.DisposeAsync(); Directory.Delete(Folder, true); }
}
