/*
 * Holds a platform-assigned fullscreen toggle; it is available only once one is set.
 */
namespace BelreLia.Core.Integration;

public static class BrowserFullscreen
{
    public static Func<Task<BrowserFullscreenResult>>? Toggle { get; set; }

    public static bool IsAvailable => Toggle is not null;
}
