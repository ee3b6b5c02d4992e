using System.Net;
using System.Text;
using BelreLia.Abp.Localization;
using Labeling.Documents;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Http.Client;

namespace BelreLia.Tests.Remote;

/// <summary>
/// The app's ABP host, built from an appsettings.json the way the desktop start builds it, calling
/// a small loopback endpoint through its HTTP proxies.
/// </summary>
public sealed class RemoteCallTests : IAsyncLifetime
{
    private readonly HttpListener _listener = new();
    private readonly List<(string Path, string Body)> _requests = new();
    private IAbpApplicationWithExternalServiceProvider _app = null!;

    public async Task InitializeAsync()
    {
        var port = AppHost.FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = ServeAsync();

        _app = await AppHost.BuildAsync($"http://127.0.0.1:{port}", new AppHost.NoBrowser());
    }

    public async Task DisposeAsync()
    {
        await _app.ShutdownAsync();
        _listener.Stop();
    }

    [Fact]
    public async Task The_host_resolves_the_localizer_and_a_proxy_that_posts_the_call_convention()
    {
        Assert.NotNull(_app.ServiceProvider.GetService<IUiLocalizer>());
        var labels = _app.ServiceProvider.GetRequiredService<ILabelDocumentAppService>();

        var page = await labels.GetListAsync(new GetLabelDocumentListInput { Keyword = "box", MaxResultCount = 5 });

        var doc = Assert.Single(page.Items);
        Assert.Equal(("盒贴", 3L), (doc.Name, page.TotalCount));
        var (path, body) = Assert.Single(_requests);
        Assert.Equal("/api/rpc/Labeling.Documents.ILabelDocumentAppService/GetListAsync", path);
        Assert.Contains("\"input\":{\"keyword\":\"box\"", body);
        Assert.Contains("\"maxResultCount\":5", body);
    }

    [Fact]
    public async Task An_error_reply_becomes_an_AbpRemoteCallException_with_the_server_code()
    {
        var labels = _app.ServiceProvider.GetRequiredService<ILabelDocumentAppService>();

        var error = await Assert.ThrowsAsync<AbpRemoteCallException>(() => labels.DeleteAsync(Guid.NewGuid()));

        Assert.Equal("Membership:MemberLevelRequired", error.Error?.Code);
        Assert.Equal("需要会员", error.Error?.Message);
        Assert.Equal(HttpStatusCode.Forbidden, error.HttpStatusCode);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            lock (_requests) _requests.Add((context.Request.Url!.AbsolutePath, body));
            var reply = context.Request.Url.AbsolutePath.EndsWith("/GetListAsync")
                ? (200, """{"totalCount":3,"items":[{"id":"6f1c1a52-3f7e-4a8e-9a44-2f0b7c1d9e10","name":"盒贴","size":12}]}""")
                : (403, """{"error":{"code":"Membership:MemberLevelRequired","message":"需要会员"}}""");
            context.Response.StatusCode = reply.Item1;
            context.Response.Headers["_AbpErrorFormat"] = reply.Item1 == 200 ? null : "true";
            var bytes = Encoding.UTF8.GetBytes(reply.Item2);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }
}
