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

    /// <summary>For tests that never sign in through a browser.</summary>
    public sealed class NoBrowser : ILoginPresenter
    {
        public Task<string> StartLoginAsync(string authorizeUrl, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("no sign-in in this test");
    }
}
