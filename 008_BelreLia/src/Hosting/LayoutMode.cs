/*
 * Decides at runtime whether the shared UI forces the mobile layout and whether it counts as a
 * native app. It combines the OperatingSystem browser, Android and iOS checks with whether the
 * current Avalonia application runs under a classic desktop lifetime. Both properties are
 * re-evaluated on each read and pass these facts into pure functions, so the rules can be tested
 * without a host.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;

namespace BelreLia.Hosting;

/// <summary>
/// 共享 UI 按框架能力（而非目标平台）分叉布局的运行时判定。
/// Avalonia/WASM 下没有可靠的逻辑 DPI，媒体查询无法按分辨率区分原生与网页版，
/// 因此在 WASM 或原生桌面（Windows/macOS/Linux）上强制走移动布局。
/// Android/iOS 不是桌面宿主，保留平台 @media。
/// </summary>
public static class LayoutMode
{
    /// <summary>是否在 WASM 或原生桌面窗口内强制移动布局。</summary>
    public static bool ForceMobileLayout =>
        ShouldForceMobileLayout(OperatingSystem.IsBrowser(), IsDesktopWindow());

    /// <summary>是否以「本机 AI 标签」原生应用方式运行（非浏览器，且为移动平台或桌面宿主）。</summary>
    public static bool IsNativeApp =>
        ShouldTreatAsNativeApp(
            OperatingSystem.IsBrowser(),
            OperatingSystem.IsAndroid(),
            OperatingSystem.IsIOS(),
            IsDesktopWindow());

    /// <summary>原生应用判定（纯函数，便于独立测试）：
    /// 非浏览器且为 Android、iOS 或桌面宿主时视为原生应用。</summary>
    public static bool ShouldTreatAsNativeApp(
        bool hostIsBrowser,
        bool hostIsAndroid,
        bool hostIsIos,
        bool hostIsDesktopWindow)
    {
        // Being in a browser overrides everything else. For example, (false, true, false, false)
        // gives true for Android, while any call with the browser flag set gives false.
        return !hostIsBrowser && (hostIsAndroid || hostIsIos || hostIsDesktopWindow);
    }

    /// <summary>移动布局判定（纯函数，便于独立测试）。</summary>
    public static bool ShouldForceMobileLayout(bool hostIsBrowser, bool hostIsDesktopWindow)
    {
        // Android or iOS without a desktop lifetime give false here, which leaves layout to the
        // platform media queries.
        return hostIsBrowser || hostIsDesktopWindow;
    }

    private static bool IsDesktopWindow()
    {
        // Gives false while Application.Current is null, so neither property treats the host as a
        // desktop window before the app exists.
        return Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime;
    }
}
