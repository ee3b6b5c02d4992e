using System.Net;
using BelreLia.Services.Auth;
using BelreLia.StandIn.Server;
using BelreLia.StandIn.Server.Identity;
using Labeling.Preferences;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Http.Client;

namespace BelreLia.Tests.Server;

/// <summary>
/// The app's cloud jobs against the stand-in server started in this process on a free loopback
/// port: the app's ABP host (built from an appsettings.json as the desktop start builds it) signs
/// in through its own OidcAuthService and calls the server through its HTTP proxies.
/// </summary>
public sealed class StandInServerJobTests : IAsyncLifetime
{
    private WebApplication _server = null!;
    private IAbpApplicationWithExternalServiceProvider _app = null!;

    private T Get<T>() where T : notnull => _app.ServiceProvider.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        var url = $"http://127.0.0.1:{AppHost.FreePort()}";
        _server = StandInServer.Build(url);
        await _server.StartAsync();

        _app = await AppHost.BuildAsync(url, new AppHost.RedirectCapturingPresenter());
    }

    public async Task DisposeAsync()
    {
        await _app.ShutdownAsync();
        await _server.StopAsync();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task Sign_in_puts_the_token_on_calls_refreshes_it_and_signs_out()
    {
        var auth = Get<IAuthService>();
        var preferences = Get<IDesignerPreferenceAppService>();

        await auth.LoginAsync();

        var seeded = _server.Services.GetRequiredService<StandInUsers>().Seeded;
        Assert.True(auth.IsLoggedIn);
        Assert.Equal(seeded.Name, auth.UserName);
        await preferences.GetAsync();

        // The stored token is made to look expired: the next call refreshes it.
        var store = Get<ITokenStore>();
        var before = (await store.GetAsync())!;
        await store.SetAsync(new TokenRecord
        {
            AccessToken = before.AccessToken, RefreshToken = before.RefreshToken, IdToken = before.IdToken,
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1),
        });
        var refreshed = await auth.GetAccessTokenAsync();
        Assert.False(string.IsNullOrEmpty(refreshed));
        Assert.NotEqual(before.AccessToken, refreshed);
        Assert.True((await store.GetAsync())!.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(30));
        await preferences.GetAsync();

        await auth.LogoutAsync();

        Assert.False(auth.IsLoggedIn);
        var refused = await Assert.ThrowsAsync<AbpRemoteCallException>(() => preferences.GetAsync());
        Assert.Equal((HttpStatusCode.Unauthorized, "Unauthorized"), (refused.HttpStatusCode, refused.Error.Code));
    }

    /// <summary>
    /// The browser's part of sign-in: requests the authorize URL and hands back where the server
    /// redirects to (the desktop presenter's listener on port 5001 is left to the manual run).
    /// </summary>
}
