using System.Net.Http.Json;

namespace BelreLia.Core.Printing;

/// <summary>
/// 本地打印插件（http://127.0.0.1:17890）的客户端：浏览器等没有打印栈的环境把渲染好的 PNG 页交给插件打印。
/// 插件答 GET /status；POST /print 收 {widthMm, heightMm, copies, pages: [PNG base64]}，失败时回 {error}。
/// </summary>
public static class PluginPrintClient
{
    public const string BaseUrl = "http://127.0.0.1:17890/";

    private static readonly HttpClient Http = new() { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>插件在运行并应答时为 true。</summary>
    public static async Task<bool> IsAvailableAsync()
    {
        try
        {
            using var response = await Http.GetAsync("status");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>成功返回 null，失败返回给用户看的原因。</summary>
    public static async Task<string?> PrintPagesAsync(IReadOnlyList<byte[]> pngPages, double widthMm, double heightMm, int copies)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync("print", new
            {
                widthMm,
                heightMm,
                copies,
                pages = pngPages.Select(Convert.ToBase64String).ToList(),
            });
            if (response.IsSuccessStatusCode) return null;
            var reply = await response.Content.ReadFromJsonAsync<PluginReply>();
            return reply?.Error ?? $"HTTP {(int)response.StatusCode}";
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    private sealed record PluginReply(string? Error);
}
