using System.Net;
using System.Net.Sockets;
using BelreLia.Abp;
using BelreLia.Services.Auth;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;

namespace BelreLia.Tests;

/// <summary>
/// The app's ABP host as the desktop start builds it: from an appsettings.json whose identity
/// server and backend are at <c>baseUrl</c>, with the desktop's in-memory token store and the
/// sign-in presenter the test gives.
/// </summary>
public static class AppHost
{
    public static async Task<IAbpApplicationWithExternalServiceProvider> BuildAsync(string baseUrl, ILoginPresenter presenter)
    {
        var root = Directory.CreateTempSubdirectory("app-host-").FullName;
        File.WriteAllText(Path.Combine(root, "appsettings.json"), $$"""
            {
              "Abp": { "Telemetry": { "IsEnabled": false } },
              "Auth": { "Authority": "{{baseUrl}}", "ApiBaseUrl": "{{baseUrl}}", "ClientId": "BelreLia_Desktop",
                        "RedirectUri": "http://127.0.0.1:5001/callback", "Scope": "openid profile offline_access BelreLia" }
            }
            """);
        try
        {
            return await DesignerAbpHost.BuildAsync([], services =>
            {
                services.AddSingleton(presenter);
                services.AddSingleton<ITokenStore, InMemoryTokenStore>();
            }, contentRoot: root);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    public static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// The browser's part of sign-in: requests the authorize URL and hands back the redirect it
    /// answers (the desktop's loopback listener on port 5001 is left to the manual run).
    /// </summary>
    public sealed class RedirectCapturingPresenter : ILoginPresenter
    {
        public async Task<string> StartLoginAsync(string authorizeUrl, CancellationToken cancellationToken = default)
        {
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var response = await browser.GetAsync(authorizeUrl, cancellationToken);
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return response.Headers.Location!.ToString();
        }
    }

    /// <summary>For tests that never sign in through a browser.</summary>
    public sealed class NoBrowser : ILoginPresenter
    {
        public Task<string> StartLoginAsync(string authorizeUrl, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("no sign-in in this test");
    }
}
