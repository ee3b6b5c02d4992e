/*
 * Thin wrapper that sends GET requests with relative URIs through an injected HttpClient and
 * exposes that client for other calls.
 */
using System.Net.Http.Json;

namespace BelreLia.Services.Http;

public sealed class ApiClient
{
    private readonly HttpClient _http;
    public HttpClient Http => _http;

    public ApiClient(HttpClient http)
    {
        _http = http;
    }

    public Task<HttpResponseMessage> GetAsync(string relativeUri, CancellationToken ct = default)
        => _http.GetAsync(relativeUri, ct);

    public async Task<string?> GetStringAsync(string relativeUri, CancellationToken ct = default)
    {
        var response = await _http.GetAsync(relativeUri, ct);
        // A non-success status gives null without reading the body; transport errors still throw
        // from GetAsync.
        if (!response.IsSuccessStatusCode) return null;
        return await response.Content.ReadAsStringAsync(ct);
    }
}
