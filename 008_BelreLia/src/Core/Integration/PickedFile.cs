/*
 * Records describing a file-pick request and one picked file, with an optional local path or
 * preloaded bytes.
 */
namespace BelreLia.Core.Integration;

/// <summary>一次「选择文件」的请求。</summary>
public sealed record FilePickRequest(
    string Title,
    IReadOnlyList<string> Patterns,
    bool AllowMultiple = false);

/// <summary>一次「选择文件」的结果。</summary>
public sealed record PickedFile(
    string Id,
    string Name,
    long Size,
    string? LocalPath = null,
    byte[]? Preloaded = null)
{
    /// <summary>
    /// For example, 500 bytes shows 1 KB because of Math.Max, and 1,572,864 bytes shows 1.5 MB.
    /// </summary>
    public string SizeText => Size switch
    {
        <= 0 => "大小未知",
        < 1024L * 1024 => $"{Math.Max(1, Size / 1024)} KB",
        _ => $"{Size / 1024.0 / 1024.0:0.#} MB"
    };
}
