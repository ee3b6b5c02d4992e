/*
 * HTTP message handler that adds the current access token to each request as a Bearer header.
 * After a 401 it resends the request once, if the auth service then hands out a different token.
 */
using System.Net;
using System.Net.Http.Headers;
using BelreLia.Services.Auth;

namespace BelreLia.Services.Http;

public sealed class AuthDelegatingHandler : DelegatingHandler
{
    private readonly IAuthService _authService;

    public AuthDelegatingHandler(IAuthService authService)
    {
        _authService = authService;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var token = await _authService.GetAccessTokenAsync();
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        var response = await base.SendAsync(request, ct);
        // The same request is resent only when the second token is non-empty and different;
        // otherwise the 401 is returned, and a second 401 is not retried.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            var refreshed = await _authService.GetAccessTokenAsync();
            if (!string.IsNullOrEmpty(refreshed) && refreshed != token)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", refreshed);
                response.Dispose();
                return await base.SendAsync(request, ct);
            }
        }
        return response;
    }
}
