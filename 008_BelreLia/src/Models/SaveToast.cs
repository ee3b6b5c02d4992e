/*
 * One toast with its display countdown, close state and the animated values a view binds to.
 * RemainingMs and IsPaused are plain properties that raise no change events, so outside timing
 * code reads and updates them. After BeginClose, that code passes elapsed time to AdvanceClose and
 * removes the toast once it returns true. The Dismiss command only hands the toast to the
 * onDismiss callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelreLia.Models;

/// <summary>工作区内的响应式 Toast 项</summary>
public sealed partial class SaveToast : ObservableObject
{
    /// <summary>正常显示时长（毫秒）</summary>
    public const double VisibleMs = 5000;

    /// <summary>离开区域后的淡出时长（毫秒）</summary>
    public const double FadeMs = 220;

    /// <summary>正常显示后的最大不透明度</summary>
    public const double MaxOpacity = 0.95;

    /// <summary>滑入/滑出位移距离（像素）</summary>
    public const double SlidePixels = 10;

    private readonly Action<SaveToast>? _onDismiss;
    private double _closeElapsedMs;
    private double _opacity;
    private double _slideY;

    public SaveToast(
        ToastSeverity severity,
        string message,
        string? detail = null,
        Action<SaveToast>? onDismiss = null)
    {
        Severity = severity;
        Message = message;
        Detail = detail;
        _onDismiss = onDismiss;
        RemainingMs = VisibleMs;
        // Starts transparent and offset by SlidePixels; this class itself never raises the opacity
        // or clears the offset.
        Opacity = 0;
        SlideY = SlidePixels;
    }

    public ToastSeverity Severity { get; }
    public string Message { get; }
    public string? Detail { get; }
    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);
    public string Text => HasDetail ? $"{Message} · {Detail}" : Message;
    /// <summary>
    /// Toasts with the same severity, message and detail share a key, and a null detail becomes an
    /// empty last part.
    /// </summary>
    public string Key => $"{Severity}|{Message}|{Detail}";

    public bool IsNormal => Severity == ToastSeverity.Normal;
    public bool IsInfo => Severity == ToastSeverity.Info;
    public bool IsSuccess => Severity == ToastSeverity.Success;
    public bool IsWarning => Severity == ToastSeverity.Warning;
    public bool IsError => Severity == ToastSeverity.Error;

    /// <summary>未暂停时的剩余显示毫秒数</summary>
    public double RemainingMs { get; set; }

    /// <summary>鼠标是否停留在该 toast 上</summary>
    public bool IsPaused { get; set; }

    /// <summary>是否正在离开动画中</summary>
    public bool IsClosing { get; private set; }

    public double Opacity
    {
        get => _opacity;
        set => SetProperty(ref _opacity, value);
    }

    public double SlideY
    {
        get => _slideY;
        set => SetProperty(ref _slideY, value);
    }

    public void BeginClose()
    {
        // Repeat calls return early, so the fade time already counted is not reset.
        if (IsClosing)
        {
            return;
        }
        IsClosing = true;
        _closeElapsedMs = 0;
        Opacity = 0;
        SlideY = SlidePixels;
    }

    /// <summary>推进淡出进度；返回是否应当被移除</summary>
    public bool AdvanceClose(double elapsedMs)
    {
        if (!IsClosing)
        {
            // Returns false for a toast that is not closing, so calling it early never marks the
            // toast for removal.
            return false;
        }
        _closeElapsedMs += elapsedMs;
        // For example, ticks of 100 ms give false, then false, then true on the third tick (300 ≥
        // 220).
        return _closeElapsedMs >= FadeMs;
    }

    [RelayCommand]
    private void Dismiss()
    {
        _onDismiss?.Invoke(this);
    }
}
