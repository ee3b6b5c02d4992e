namespace BelreLia.Core.Integration;

/// <summary>
/// <see cref="BrowserFullscreen.Toggle"/> 的结果。
/// </summary>
public enum BrowserFullscreenResult
{
    /// <summary>
    /// Fullscreen was entered or left as asked.
    /// </summary>
    Toggled,

    /// <summary>
    /// The app already runs as an installed standalone page, which has no browser fullscreen.
    /// </summary>
    AlreadyStandalone,

    /// <summary>
    /// The browser refused the request.
    /// </summary>
    Failed,

    /// <summary>
    /// The browser has no fullscreen API.
    /// </summary>
    Unsupported,
}
