using System.Net;
using BelreLia.Core.Persistence;
using BelreLia.Services.Auth;
using BelreLia.StandIn.Server;
using BelreLia.StandIn.Server.Identity;
using Labeling.Documents;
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

    [Fact]
    public async Task A_label_is_created_listed_opened_renamed_and_deleted_and_a_preference_kept()
    {
        await Get<IAuthService>().LoginAsync();
        var labels = Get<ILabelDocumentAppService>();
        var content = DocumentStore.ToJson(new DocumentFile
        {
            Documents = { new DocumentDto { Name = "盒贴", Templates = { new TemplateDto { WidthMm = 80, HeightMm = 50 } } } },
        });

        var created = await labels.CreateAsync(new CreateLabelDocumentDto { Name = "盒贴", ContentJson = content });
        var listed = await labels.GetListAsync(new GetLabelDocumentListInput { Keyword = "盒", MaxResultCount = 10 });
        var opened = await labels.GetWithContentAsync(created.Id);
        var renamed = await labels.UpdateAsync(created.Id, new UpdateLabelDocumentDto { Name = "外箱贴" });
        var afterRename = await labels.GetListAsync(new GetLabelDocumentListInput { MaxResultCount = 10 });
        await labels.DeleteAsync(created.Id);

        Assert.Equal(created.Id, Assert.Single(listed.Items).Id);
        Assert.Equal(("盒贴", content), (opened.Name, opened.ContentJson));
        Assert.Equal(80, DocumentStore.LoadFromJson(opened.ContentJson).Documents[0].Templates[0].WidthMm);
        Assert.Equal(("外箱贴", content.Length), (renamed.Name, renamed.Size));
        Assert.Equal("外箱贴", Assert.Single(afterRename.Items).Name);
        var gone = await Assert.ThrowsAsync<AbpRemoteCallException>(() => labels.GetWithContentAsync(created.Id));
        Assert.Equal(HttpStatusCode.NotFound, gone.HttpStatusCode);
        Assert.Equal(0, (await labels.GetListAsync(new GetLabelDocumentListInput())).TotalCount);

        var preferences = Get<IDesignerPreferenceAppService>();
        Assert.Null((await preferences.GetAsync()).Json);
        await preferences.UpdateAsync(new SaveDesignerPreferenceDto { Json = """{"Ui.Culture":"en"}""" });
        Assert.Equal("""{"Ui.Culture":"en"}""", (await preferences.GetAsync()).Json);
    }

    /// <summary>
    /// The browser's part of sign-in: requests the authorize URL and hands back where the server
    /// redirects to (the desktop presenter's listener on port 5001 is left to the manual run).
    /// </summary>
}
