namespace BelreLia.Core.Integration;

/// <summary>
/// 忙碌进度条的置顶窗口桥接。<see cref="Toggle"/> 由平台侧赋值。
/// </summary>
public static class BusyBarOverlay
{
    /// <summary>
    /// 进度条控件的屏幕坐标/尺寸。
    /// </summary>
    public readonly record struct Anchor(double Left, double Top, double Width, double Height);

    /// <summary>
    /// Null until assigned; callers must null-check before invoking. The anchor itself may also be
    /// null.
    /// </summary>
    public static Action<bool, Anchor?>? Toggle { get; set; }
}
