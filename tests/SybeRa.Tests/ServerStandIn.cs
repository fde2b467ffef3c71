using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using SybeRa.Core;
using SybeRaServer;

namespace SybeRa.Tests;

// The server stand-in started in-process on a free loopback port, one for each test, with the HttpClient its clients
// share (redirects not followed). Disposing stops it and puts back the plug-in's variables if SignInPlugInAsync set them.
sealed class ServerStandIn : IAsyncDisposable
{
    readonly WebApplication _app;
    readonly AccountStore _accounts;
    (string? Url, string? Token)? _saved;

    ServerStandIn(WebApplication app, AccountStore accounts)
    {
        _app = app;
        _accounts = accounts;
        // The address the app actually bound to, port included.
        Url = new Uri(app.Urls.First());
    }

    internal HttpClient Http { get; } = new(new HttpClientHandler { AllowAutoRedirect = false });

    internal Uri Url { get; }

    internal static async Task<ServerStandIn> StartAsync()
    {
        var (app, accounts) = await SybeRaServerApp.StartAsync();
        return new ServerStandIn(app, accounts);
    }

    // A device registered (password "secret", name "PC-1"), marked paid when asked, and a client signed in as it.
    internal async Task<(ServerClient Client, DeviceRegistration Registration)> RegisterAsync(string email, string machineId, bool paid)
    {
        // Registration uses a client without a token: this is the sign-in call.
        var registration = await new ServerClient(Http, Url).RegisterDeviceAsync(email, "secret", machineId, "PC-1");
        if (paid)
            _accounts.MarkPaid(registration.DeviceToken);
        return (new ServerClient(Http, Url, () => registration.DeviceToken, null, null), registration);
    }

    // The plug-in signed in to this server (SYBERA_LOCAL_SERVER_URL, SYBERA_DEVICE_TOKEN) with a paid device; the client
    // is signed in as the same device.
    internal async Task<ServerClient> SignInPlugInAsync()
    {
        var (client, registration) = await RegisterAsync("user@example.co.jp", "m1", paid: true);
        // The previous values are kept so DisposeAsync can restore them; an unset variable is kept
        // as null, and restoring null removes it again.
        _saved = (Environment.GetEnvironmentVariable(PluginSettings.LocalServerEnvironmentVariable),
            Environment.GetEnvironmentVariable(DeviceLogin.TokenEnvironmentVariable));
        Environment.SetEnvironmentVariable(PluginSettings.LocalServerEnvironmentVariable, Url.ToString());
        Environment.SetEnvironmentVariable(DeviceLogin.TokenEnvironmentVariable, registration.DeviceToken);
        return client;
    }

    public async ValueTask DisposeAsync()
    {
        // Set only when SignInPlugInAsync ran; otherwise the environment was never touched.
        if (_saved is { } saved)
        {
            Environment.SetEnvironmentVariable(PluginSettings.LocalServerEnvironmentVariable, saved.Url);
            Environment.SetEnvironmentVariable(DeviceLogin.TokenEnvironmentVariable, saved.Token);
        }
        // The shared client goes first, then the app stops.
        Http.Dispose();
        await _app.DisposeAsync();
    }
}
