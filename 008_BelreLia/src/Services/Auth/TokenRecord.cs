/*
 * Holds the tokens from one login or refresh, with the expiry checks that decide refresh and
 * logout.
 */
using System;

namespace BelreLia.Services.Auth;

public sealed class TokenRecord
{
    public string AccessToken { get; set; } = string.Empty;
    public string? RefreshToken { get; set; }
    public string? IdToken { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>
    /// Returns true when there is no refresh token at all. Otherwise, for example, an expiry 30
    /// seconds away with a skew of 60 gives true.
    /// </summary>
    public bool NeedsRefresh(int skewSeconds = 60)
    {
        return string.IsNullOrEmpty(RefreshToken)
            || DateTimeOffset.UtcNow.AddSeconds(skewSeconds) >= ExpiresAt;
    }

    public bool IsExpired(int skewSeconds = 0)
    {
        return DateTimeOffset.UtcNow.AddSeconds(skewSeconds) >= ExpiresAt;
    }
}
