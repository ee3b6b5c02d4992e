// Stand-in for the identity server's OIDC endpoints: discovery, JWKS, authorize (approves the seeded
// user at once, no login form), token (authorization_code with PKCE S256, refresh_token) and userinfo.
// The issuer is the base URL the request came to, e.g. http://127.0.0.1:5080.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace BelreLia.StandIn.Server.Identity;

public static class IdentityEndpoints
{
    /// <summary>The public clients the server accepts (no secret; PKCE is required).</summary>
    public static readonly IReadOnlySet<string> ClientIds = new HashSet<string> { "BelreLia_Desktop" };

    public static readonly IReadOnlyList<string> Scopes = ["openid", "profile", "email", "offline_access", "BelreLia"];

    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IServiceCollection AddStandInIdentity(this IServiceCollection services) =>
        services.AddSingleton<StandInUsers>().AddSingleton<TokenService>();

    public static void MapStandInIdentity(this WebApplication app)
    {
        app.MapGet("/.well-known/openid-configuration", Discovery);
        app.MapGet("/.well-known/jwks", (TokenService tokens) => Reply(200, tokens.Jwks()));
        app.MapGet("/connect/authorize", Authorize);
        app.MapPost("/connect/token", TokenAsync);
        app.MapMethods("/connect/userinfo", ["GET", "POST"], UserInfo);
    }

    public static string IssuerOf(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}";

    private static IResult Discovery(HttpRequest request)
    {
        var issuer = IssuerOf(request);
        return Reply(200, new Dictionary<string, object>
        {
            ["issuer"] = issuer,
            ["authorization_endpoint"] = issuer + "/connect/authorize",
            ["token_endpoint"] = issuer + "/connect/token",
            ["userinfo_endpoint"] = issuer + "/connect/userinfo",
            ["jwks_uri"] = issuer + "/.well-known/jwks",
            ["response_types_supported"] = new[] { "code" },
            ["response_modes_supported"] = new[] { "query" },
            ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
            ["code_challenge_methods_supported"] = new[] { "S256" },
            ["scopes_supported"] = Scopes,
            ["claims_supported"] = new[] { "sub", "name", "preferred_username", "email" },
            ["subject_types_supported"] = new[] { "public" },
            ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
            ["token_endpoint_auth_methods_supported"] = new[] { "none" },
        });
    }

    private static IResult Authorize(HttpRequest request, StandInUsers users, TokenService tokens)
    {
        var q = request.Query;
        string clientId = q["client_id"].ToString(), redirectUri = q["redirect_uri"].ToString(), state = q["state"].ToString();

        // A bad client or return address gets no redirect: the browser shows the error.
        if (!ClientIds.Contains(clientId))
        {
            return Results.BadRequest($"unknown client_id '{clientId}'");
        }

        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect) || redirect.Scheme != "http" || redirect.Host != "127.0.0.1")
        {
            return Results.BadRequest("redirect_uri must be an http address on 127.0.0.1");
        }

        var scopes = SplitScopes(q["scope"].ToString());
        string? error =
            q["response_type"] != "code" ? "unsupported_response_type"
            : string.IsNullOrEmpty(q["code_challenge"]) || q["code_challenge_method"] != "S256" ? "invalid_request"
            : !scopes.Contains("openid") || scopes.Any(s => !Scopes.Contains(s)) ? "invalid_scope"
            : null;
        if (error != null)
        {
            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, new Dictionary<string, string?> { ["error"] = error, ["state"] = state }));
        }

        var user = users.Seeded;
        var code = tokens.IssueCode(new AuthorizationGrant(
            clientId, redirectUri, q["code_challenge"]!, q["nonce"], string.Join(' ', scopes), user.Id, TokenService.CodeExpiry()));
        return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, new Dictionary<string, string?> { ["code"] = code, ["state"] = state }));
    }

    private static async Task<IResult> TokenAsync(HttpRequest request, StandInUsers users, TokenService tokens)
    {
        if (!request.HasFormContentType)
        {
            return TokenError("invalid_request", "the body must be form-encoded");
        }

        var form = await request.ReadFormAsync();
        var clientId = form["client_id"].ToString();
        if (string.IsNullOrEmpty(clientId) && request.Headers.Authorization.ToString() is { } auth && auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            clientId = Uri.UnescapeDataString(Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim())).Split(':')[0]);
        }

        if (!ClientIds.Contains(clientId))
        {
            return TokenError("invalid_client", $"unknown client_id '{clientId}'");
        }

        Guid userId;
        string scope;
        string? idToken = null;
        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                var code = tokens.RedeemCode(form["code"].ToString(), clientId, form["redirect_uri"].ToString(), form["code_verifier"].ToString());
                if (code == null)
                {
                    return TokenError("invalid_grant", "the code is unknown, used, expired, or does not match the redirect_uri and code_verifier");
                }

                (userId, scope) = (code.UserId, code.Scope);
                idToken = tokens.CreateIdToken(IssuerOf(request), clientId, users.Find(userId)!, code.Nonce);
                break;
            case "refresh_token":
                var refresh = tokens.RedeemRefreshToken(form["refresh_token"].ToString(), clientId);
                if (refresh == null)
                {
                    return TokenError("invalid_grant", "the refresh token is unknown or already used");
                }

                (userId, scope) = (refresh.UserId, refresh.Scope);
                break;
            default:
                return TokenError("unsupported_grant_type", "only authorization_code and refresh_token are served");
        }

        var reply = new Dictionary<string, object>
        {
            ["access_token"] = tokens.IssueAccessToken(userId, clientId, scope),
            ["token_type"] = "Bearer",
            ["expires_in"] = (int)TokenService.AccessTokenLifetime.TotalSeconds,
            ["scope"] = scope,
        };
        if (idToken != null)
        {
            reply["id_token"] = idToken;
        }

        if (SplitScopes(scope).Contains("offline_access"))
        {
            reply["refresh_token"] = tokens.IssueRefreshToken(userId, clientId, scope);
        }

        request.HttpContext.Response.Headers.CacheControl = "no-store";
        return Reply(200, reply);
    }

    private static IResult UserInfo(HttpRequest request, StandInUsers users, TokenService tokens)
    {
        var user = BearerUser(request, users, tokens);
        if (user == null)
        {
            request.HttpContext.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
            return Results.StatusCode(401);
        }

        return Reply(200, new Dictionary<string, string>
        {
            ["sub"] = user.Id.ToString(),
            ["name"] = user.Name,
            ["preferred_username"] = user.UserName,
            ["email"] = user.Email,
        });
    }

    /// <summary>The user of a valid "Authorization: Bearer" token this server issued, else null.</summary>
    public static StandInUser? BearerUser(HttpRequest request, StandInUsers users, TokenService tokens)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var grant = tokens.FindAccessToken(header[7..].Trim());
        return grant == null ? null : users.Find(grant.UserId);
    }

    private static string[] SplitScopes(string scope) => scope.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    private static IResult TokenError(string error, string description) =>
        Reply(400, new Dictionary<string, string> { ["error"] = error, ["error_description"] = description });

    private static IResult Reply(int status, object body) => Results.Json(body, Json, statusCode: status);
}
