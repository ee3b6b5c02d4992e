using System;
using System.Threading;
using System.Threading.Tasks;

namespace BelreLia.Services.Auth;

/// <summary>
/// Sign-in state of the current user. The app resolves this once from the container and shares
/// it; the HTTP handlers ask it for the bearer token of every call.
/// </summary>
public interface IAuthService
{
    bool IsLoggedIn { get; }

    /// <summary>
    /// Empty while logged out.
    /// </summary>
    string UserName { get; }

    /// <summary>
    /// Raised only when IsLoggedIn actually changes, not on every token refresh.
    /// </summary>
    event EventHandler? IsLoggedInChanged;

    /// <summary>
    /// Restores the state from the token store (or finishes a pending redirect login) at start-up.
    /// </summary>
    Task InitializeAsync();

    /// <summary>
    /// Runs the interactive login. Failures surface as exceptions.
    /// </summary>
    Task LoginAsync(CancellationToken cancellationToken = default);

    Task LogoutAsync();

    /// <summary>
    /// Null when logged out or when the token can no longer be refreshed.
    /// </summary>
    Task<string?> GetAccessTokenAsync();
}
