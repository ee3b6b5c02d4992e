/*
 * Runs OIDC sign-in, sign-out and token refresh, and exposes the resulting login state. A
 * presenter that returns the callback URL completes login within LoginAsync. An
 * IPersistentLoginFlow presenter instead saves the authorize state and navigates away, and
 * InitializeAsync finishes the login on a later start when a callback URL is present. Each
 * successful login or refresh writes a new TokenRecord to the token store, then sets the user name
 * and login flag.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.OidcClient;
using BelreLia.Configuration;

namespace BelreLia.Services.Auth;

public sealed class OidcAuthService : IAuthService
{
    private readonly OidcClient _oidcClient;
    private readonly ILoginPresenter _loginPresenter;
    private readonly ITokenStore _tokenStore;
    private readonly AppSettings _settings;
    /// <summary>
    /// Admits one refresh at a time, so concurrent GetAccessTokenAsync callers share a single
    /// refresh.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    private bool _isLoggedIn;
    private string _userName = string.Empty;

    public OidcAuthService(
        OidcClient oidcClient,
        ILoginPresenter loginPresenter,
        ITokenStore tokenStore,
        AppSettings settings)
    {
        _oidcClient = oidcClient;
        _loginPresenter = loginPresenter;
        _tokenStore = tokenStore;
        _settings = settings;
    }

    public bool IsLoggedIn => _isLoggedIn;
    public string UserName => _userName;

    public event EventHandler? IsLoggedInChanged;

    public async Task InitializeAsync()
    {
        // A pending redirect callback takes priority over any stored token.
        if (_loginPresenter is IPersistentLoginFlow persistent && persistent.IsCallbackUrlPresent())
        {
            try
            {
                var callbackUrl = persistent.GetCurrentCallbackUrl();
                // The callback URL and saved state are cleared before use, so a failing completion
                // is not retried on the next start.
                persistent.ClearCallbackUrl();

                var state = await persistent.LoadStateAsync();
                await persistent.ClearStateAsync();

                if (state is not null)
                {
                    await CompleteLoginInternalAsync(callbackUrl, state);
                    return;
                }
            }
            catch
            {
            }
        }

        // The code falls through to here when the callback path fails or finds no saved state.
        var token = await _tokenStore.GetAsync();
        if (token is null || string.IsNullOrEmpty(token.AccessToken))
        {
            SetLoggedIn(false);
            return;
        }

        // Refresh starts up to 60 seconds before expiry. A failed refresh clears the store and
        // logs the user out.
        if (token.IsExpired(60) && !string.IsNullOrEmpty(token.RefreshToken))
        {
            try
            {
                await RefreshAsync(token);
                return;
            }
            catch
            {
                await _tokenStore.ClearAsync();
                SetLoggedIn(false);
                return;
            }
        }

        // An expired token reaches this point only when it has no refresh token, since any expired
        // token also passes the 60-second check above.
        if (token.IsExpired(0))
        {
            await _tokenStore.ClearAsync();
            SetLoggedIn(false);
            return;
        }

        // Without a login result, the name comes from the stored ID token.
        ApplyUserName(token);
        SetLoggedIn(true);
    }

    public async Task LoginAsync(CancellationToken cancellationToken = default)
    {
        // The prepared state must later be passed to CompleteLoginInternalAsync together with the
        // matching callback URL.
        var state = await _oidcClient.PrepareLoginAsync(BuildFrontChannelParameters(), cancellationToken);

        string callbackUrl;
        if (_loginPresenter is IPersistentLoginFlow persistent)
        {
            // The state is saved before navigating, and this method returns without logging in.
            // InitializeAsync completes the login from this saved state.
            await persistent.StoreStateAsync(state);
            await persistent.NavigateToAuthorizeAsync(state.StartUrl, cancellationToken);
            return;
        }

        callbackUrl = await _loginPresenter.StartLoginAsync(state.StartUrl, cancellationToken);
        await CompleteLoginInternalAsync(callbackUrl, state);
    }

    private Duende.IdentityModel.Client.Parameters? BuildFrontChannelParameters()
    {
        // Only when ForceLoginPrompt is set is prompt=login added; otherwise no extra
        // front-channel parameters are sent.
        if (!_settings.ForceLoginPrompt)
        {
            return null;
        }

        var extra = new Duende.IdentityModel.Client.Parameters();
        extra.Add("prompt", "login");
        return extra;
    }

    public async Task LogoutAsync()
    {
        // The ID token is read before the store is cleared so it can be sent as the logout hint.
        var stored = await _tokenStore.GetAsync();
        var idToken = stored?.IdToken;

        await _tokenStore.ClearAsync();
        _userName = string.Empty;
        SetLoggedIn(false);

        // Front-channel logout runs only for presenters that support it and only when a
        // post-logout redirect is configured.
        if (_loginPresenter is IFrontChannelLogout frontChannel
            && !string.IsNullOrEmpty(_settings.PostLogoutRedirectUri))
        {
            try
            {
                var logoutUrl = await _oidcClient.PrepareLogoutAsync(new LogoutRequest
                {
                    IdTokenHint = idToken,
                });

                if (!string.IsNullOrEmpty(logoutUrl))
                {
                    await frontChannel.NavigateToLogoutAsync(logoutUrl);
                }
            }
            catch
            {
                // Best-effort only; local state is already cleared.
            }
        }
    }

    public async Task<string?> GetAccessTokenAsync()
    {
        var token = await _tokenStore.GetAsync();
        if (token is null || string.IsNullOrEmpty(token.AccessToken))
        {
            return null;
        }

        // This fast path skips the lock. NeedsRefresh is false only when a refresh token exists
        // and expiry is more than 60 seconds away.
        if (!token.NeedsRefresh())
        {
            return token.AccessToken;
        }

        // Without a refresh token, the access token is returned until it actually expires, and
        // null after that.
        if (string.IsNullOrEmpty(token.RefreshToken))
        {
            return token.IsExpired(0) ? null : token.AccessToken;
        }

        await _refreshLock.WaitAsync();
        try
        {
            // The token is read again after the wait because another caller may already have
            // refreshed it. In that case the new token is returned without a second refresh.
            token = await _tokenStore.GetAsync();
            if (token is null)
            {
                return null;
            }

            if (!token.NeedsRefresh())
            {
                return token.AccessToken;
            }

            try
            {
                await RefreshAsync(token);
                token = await _tokenStore.GetAsync();
                return token?.AccessToken;
            }
            catch
            {
                // A failed refresh ends the session instead of returning the old token.
                await _tokenStore.ClearAsync();
                SetLoggedIn(false);
                return null;
            }
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private async Task CompleteLoginInternalAsync(string callbackUrl, AuthorizeState state)
    {
        // Provider errors become an InvalidOperationException. InitializeAsync swallows it, while
        // LoginAsync lets it reach its caller.
        var result = await _oidcClient.ProcessResponseAsync(callbackUrl, state);
        if (result.IsError)
        {
            throw new InvalidOperationException(result.Error ?? "OIDC login failed");
        }

        var record = new TokenRecord
        {
            AccessToken = result.AccessToken,
            RefreshToken = result.RefreshToken,
            IdToken = result.IdentityToken,
            ExpiresAt = result.AccessTokenExpiration,
        };

        await _tokenStore.SetAsync(record);
        ApplyUserName(record, result);
        SetLoggedIn(true);
    }

    private async Task RefreshAsync(TokenRecord token)
    {
        var result = await _oidcClient.RefreshTokenAsync(token.RefreshToken!);
        if (result.IsError)
        {
            throw new InvalidOperationException(result.Error ?? "OIDC refresh failed");
        }

        // When the response omits a new refresh token or ID token, the previous value is kept.
        var refreshed = new TokenRecord
        {
            AccessToken = result.AccessToken,
            RefreshToken = string.IsNullOrEmpty(result.RefreshToken) ? token.RefreshToken : result.RefreshToken,
            IdToken = string.IsNullOrEmpty(result.IdentityToken) ? token.IdToken : result.IdentityToken,
            ExpiresAt = result.AccessTokenExpiration,
        };

        await _tokenStore.SetAsync(refreshed);
        ApplyUserName(refreshed);
        SetLoggedIn(true);
    }

    /// <summary>
    /// The name is taken from the first source that yields one, in this order: the identity name,
    /// the first non-empty ClaimTypes.Name claim, the first preferred_username, name or sub claim,
    /// and then the stored ID token. It is empty when none of them gives a value.
    /// </summary>
    private void ApplyUserName(TokenRecord token, LoginResult? loginResult = null)
    {
        var identityName = loginResult?.User?.Identity?.Name;
        if (!string.IsNullOrEmpty(identityName))
        {
            _userName = identityName;
            return;
        }

        if (loginResult?.User is not null)
        {
            // The chain stops at the first claim that exists, even when its value is empty. In
            // that case the ID token is used instead.
            var nameClaim = loginResult.User.FindAll(ClaimTypes.Name).FirstOrDefault(c => !string.IsNullOrEmpty(c.Value))
                ?? loginResult.User.FindAll("preferred_username").FirstOrDefault()
                ?? loginResult.User.FindAll("name").FirstOrDefault()
                ?? loginResult.User.FindAll("sub").FirstOrDefault();

            if (nameClaim is not null && !string.IsNullOrEmpty(nameClaim.Value))
            {
                _userName = nameClaim.Value;
                return;
            }
        }

        _userName = !string.IsNullOrEmpty(token.IdToken)
            ? ParseUserNameFromIdToken(token.IdToken)
            : string.Empty;
    }

    private static string ParseUserNameFromIdToken(string idToken)
    {
        try
        {
            // An ID token is a JWT (header.payload.signature) whose second segment is
            // base64url-encoded JSON.
            var parts = idToken.Split('.');
            if (parts.Length < 2)
            {
                return string.Empty;
            }

            // These replacements map the base64url alphabet to standard base64; padding is
            // restored next.
            var payload = parts[1]
                .Replace('-', '+')
                .Replace('_', '/');

            // For example, a 22-character payload gives 22 % 4 = 2 and gets "==" appended. A
            // remainder of 1 is invalid base64 and ends in the catch.
            switch (payload.Length % 4)
            {
                case 2:
                    payload += "==";
                    break;
                case 3:
                    payload += "=";
                    break;
            }

            var json = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            return ExtractClaim(json, "preferred_username")
                ?? ExtractClaim(json, "name")
                ?? ExtractClaim(json, "sub")
                ?? string.Empty;
        }
        catch
        {
            // Any malformed token yields an empty name instead of an exception.
            return string.Empty;
        }
    }

    private static string? ExtractClaim(string json, string claim)
    {
        // This is a plain text search, not JSON parsing. It matches only string values written as
        // "claim":" with no space after the colon, ignoring case, so {"sub":"abc"} yields abc.
        var marker = "\"" + claim + "\":\"";
        var index = json.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return null;
        }

        var start = index + marker.Length;
        // The value ends at the next double quote; without a closing quote the result is null.
        var end = json.IndexOf('"', start);
        return end < 0 ? null : json.Substring(start, end - start);
    }

    private void SetLoggedIn(bool value)
    {
        // No event fires when the state is unchanged, so repeated logins or refreshes do not
        // notify subscribers again.
        if (_isLoggedIn == value)
        {
            return;
        }

        _isLoggedIn = value;
        if (!value)
        {
            // Logging out clears the name, while logging in keeps the name ApplyUserName set just
            // before.
            _userName = string.Empty;
        }

        IsLoggedInChanged?.Invoke(this, EventArgs.Empty);
    }
}
