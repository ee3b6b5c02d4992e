namespace BelreLia.Core.Integration;

/// <summary>
/// 软键盘占用的底部高度（平台无关）。平台侧调用 <see cref="Report"/>；
/// 界面订阅 <see cref="Changed"/> 并读取 <see cref="Height"/>。
/// </summary>
public static class SoftKeyboardInset
{
    /// <summary>
    /// Device-independent pixels; 0 while no keyboard is shown or on platforms without one.
    /// </summary>
    public static double Height { get; private set; }

    /// <summary>
    /// Subscribers get a null sender, since the class is static. It is raised on the thread that
    /// calls Report, which should be the UI thread.
    /// </summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// Negative and NaN heights count as 0. Reporting the current height again raises nothing.
    /// </summary>
    public static void Report(double height)
    {
        var value = double.IsNaN(height) ? 0 : Math.Max(0, height);
        if (value == Height)
            return;
        Height = value;
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
