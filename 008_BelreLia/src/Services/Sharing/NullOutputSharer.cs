/*
 * Sharer with no platform support: it reports IsSupported false, and every ShareAsync call
 * completes with false.
 */
using BelreLia.Services.Sharing;

namespace BelreLia.Services.Sharing;

public sealed class NullOutputSharer : IOutputSharer
{
    public bool IsSupported => false;
    public string ActionLabel => "导出";
    public Task<bool> ShareAsync(string suggestedFileName, string mimeType, byte[] content, string? title, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}
