using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.OidcClient;

namespace BelreLia.Services.Auth;

/// <summary>
/// A login presenter whose app leaves for the authorize URL and is started again on the callback
/// (a browser page or a mobile app). The authorize state must therefore be stored across the
/// restart; OidcAuthService.InitializeAsync finishes the login from it.
/// </summary>
public interface IPersistentLoginFlow
{
    /// <summary>
    /// True when the app was started by the identity server's redirect.
    /// </summary>
    bool IsCallbackUrlPresent();

    string GetCurrentCallbackUrl();

    void ClearCallbackUrl();

    Task StoreStateAsync(AuthorizeState state);

    /// <summary>
    /// Null when no state was stored.
    /// </summary>
    Task<AuthorizeState?> LoadStateAsync();

    Task ClearStateAsync();

    Task NavigateToAuthorizeAsync(string authorizeUrl, CancellationToken cancellationToken = default);
}
