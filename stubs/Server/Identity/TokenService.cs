// Stand-in for the identity server's token side: the RSA signing key made at start, one-time
// authorization codes, opaque access and refresh tokens kept in memory, and RS256 ID tokens.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BelreLia.StandIn.Server.Identity;

public sealed record AuthorizationGrant(
    string ClientId, string RedirectUri, string CodeChallenge, string? Nonce, string Scope, Guid UserId, DateTimeOffset ExpiresAt);

public sealed record AccessGrant(Guid UserId, string ClientId, string Scope, DateTimeOffset ExpiresAt);

public sealed record RefreshGrant(Guid UserId, string ClientId, string Scope);

public sealed class TokenService : IDisposable
{
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);

    private static readonly JsonSerializerOptions PayloadJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly RSA _key = RSA.Create(2048);
    private readonly ConcurrentDictionary<string, AuthorizationGrant> _codes = new();
    private readonly ConcurrentDictionary<string, AccessGrant> _accessTokens = new();
    private readonly ConcurrentDictionary<string, RefreshGrant> _refreshTokens = new();

    public TokenService()
    {
        var parameters = _key.ExportParameters(false);
        KeyId = Base64Url(SHA256.HashData(parameters.Modulus!))[..16];
    }

    public string KeyId { get; }

    public object Jwks()
    {
        var parameters = _key.ExportParameters(false);
        return new Dictionary<string, object>
        {
            ["keys"] = new[]
            {
                new Dictionary<string, string>
                {
                    ["kty"] = "RSA", ["use"] = "sig", ["alg"] = "RS256", ["kid"] = KeyId,
                    ["n"] = Base64Url(parameters.Modulus!), ["e"] = Base64Url(parameters.Exponent!),
                },
            },
        };
    }

    public string IssueCode(AuthorizationGrant grant)
    {
        var code = NewHandle();
        _codes[code] = grant;
        return code;
    }

    /// <summary>Takes the code out (it works once) and checks it against the token request.</summary>
    public AuthorizationGrant? RedeemCode(string code, string clientId, string redirectUri, string codeVerifier)
    {
        if (!_codes.TryRemove(code, out var grant) || grant.ExpiresAt < DateTimeOffset.UtcNow
            || grant.ClientId != clientId || grant.RedirectUri != redirectUri)
        {
            return null;
        }

        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(challenge), Encoding.ASCII.GetBytes(grant.CodeChallenge))
            ? grant
            : null;
    }

    public static DateTimeOffset CodeExpiry() => DateTimeOffset.UtcNow + CodeLifetime;

    public string IssueAccessToken(Guid userId, string clientId, string scope)
    {
        var token = NewHandle();
        _accessTokens[token] = new AccessGrant(userId, clientId, scope, DateTimeOffset.UtcNow + AccessTokenLifetime);
        return token;
    }

    public AccessGrant? FindAccessToken(string token) =>
        _accessTokens.TryGetValue(token, out var grant) && grant.ExpiresAt > DateTimeOffset.UtcNow ? grant : null;

    public string IssueRefreshToken(Guid userId, string clientId, string scope)
    {
        var token = NewHandle();
        _refreshTokens[token] = new RefreshGrant(userId, clientId, scope);
        return token;
    }

    /// <summary>Refresh tokens rotate: the one presented is spent.</summary>
    public RefreshGrant? RedeemRefreshToken(string token, string clientId) =>
        _refreshTokens.TryRemove(token, out var grant) && grant.ClientId == clientId ? grant : null;

    public string CreateIdToken(string issuer, string clientId, StandInUser user, string? nonce)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var header = new Dictionary<string, string> { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = KeyId };
        var payload = new Dictionary<string, object>
        {
            ["iss"] = issuer,
            ["aud"] = clientId,
            ["sub"] = user.Id.ToString(),
            ["name"] = user.Name,
            ["preferred_username"] = user.UserName,
            ["email"] = user.Email,
            ["iat"] = now,
            ["auth_time"] = now,
            ["exp"] = now + (long)AccessTokenLifetime.TotalSeconds,
        };
        if (!string.IsNullOrEmpty(nonce))
        {
            payload["nonce"] = nonce;
        }

        var signingInput = Base64Url(JsonSerializer.SerializeToUtf8Bytes(header, PayloadJson)) + "."
                           + Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload, PayloadJson));
        var signature = _key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signingInput + "." + Base64Url(signature);
    }

    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string NewHandle() => Base64Url(RandomNumberGenerator.GetBytes(32));

    public void Dispose() => _key.Dispose();
}
