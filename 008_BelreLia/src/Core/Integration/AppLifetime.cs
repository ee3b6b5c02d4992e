namespace BelreLia.Core.Integration;

/// <summary>
/// 应用生命周期事件（平台无关）。平台侧调用 <see cref="ReportPaused"/>；
/// 业务代码订阅 <see cref="Paused"/>。
/// </summary>
public static class AppLifetime
{
    /// <summary>
    /// Subscribers get a null sender, since the class is static.
    /// </summary>
    public static event EventHandler? Paused;

    /// <summary>
    /// Does nothing when no one has subscribed.
    /// </summary>
    public static void ReportPaused() => Paused?.Invoke(null, EventArgs.Empty);
}
