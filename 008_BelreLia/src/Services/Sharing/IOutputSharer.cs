namespace BelreLia.Services.Sharing;

/// <summary>
/// Hands a finished file to the platform's share sheet. Callers fall back to saving the file
/// themselves when IsSupported is false or ShareAsync returns false.
/// </summary>
public interface IOutputSharer
{
    bool IsSupported { get; }

    /// <summary>
    /// Caption of the button that triggers sharing.
    /// </summary>
    string ActionLabel { get; }

    /// <summary>
    /// True when the platform took the file; false when nothing was shared and the caller should
    /// save it another way.
    /// </summary>
    Task<bool> ShareAsync(string suggestedFileName, string mimeType, byte[] content, string? title, CancellationToken cancellationToken = default);
}
