namespace BelreLia.Configuration;

/// <summary>
/// Bound once from the "Auth" configuration section by AddAuthServices and registered as a
/// singleton. The binder fills only settable properties, so every bound value has a setter.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// OIDC issuer; discovery is read from {Authority}/.well-known/openid-configuration.
    /// </summary>
    public string Authority { get; set; } = string.Empty;

    public string ClientId { get; set; } = string.Empty;

    /// <summary>
    /// Must match where the platform's login presenter listens (desktop:
    /// http://127.0.0.1:5001/callback).
    /// </summary>
    public string RedirectUri { get; set; } = string.Empty;

    /// <summary>
    /// Empty means no end-session navigation on logout.
    /// </summary>
    public string PostLogoutRedirectUri { get; set; } = string.Empty;

    /// <summary>
    /// Space-separated scopes, bound from "Auth:Scope". offline_access is needed for refresh
    /// tokens, since the app refreshes instead of logging in again.
    /// </summary>
    public string Scope { get; set; } = "openid profile offline_access";

    /// <summary>
    /// Scope with runs of whitespace collapsed to single spaces, as sent to the identity server.
    /// </summary>
    public string ScopeString => string.Join(' ',
        Scope.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// Base address of the typed ApiClient and of every remote service proxy. Must be absolute;
    /// the empty default throws when the ApiClient is first created.
    /// </summary>
    public string ApiBaseUrl { get; set; } = string.Empty;

    public bool AllowInsecureCertificates { get; set; }

    /// <summary>
    /// Adds prompt=login to the authorize request, so the identity server asks again even when
    /// its own session is still alive.
    /// </summary>
    public bool ForceLoginPrompt { get; set; }

    /// <summary>
    /// Starts the browser login at start-up when no stored token restores the session.
    /// </summary>
    public bool AutoLoginOnStartup { get; set; }
}
