using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace BelreLia.Controls;

/// <summary>
/// Page and card motion: slides a control along X through a TranslateTransform while fading its
/// opacity, with an ease-out curve. Used for page enter/leave and dialog cards.
/// </summary>
public static class UiMotion
{
    private const int FrameDelayMs = 15;

    /// <summary>
    /// The run currently driving each control. A newer run on the same control takes over, and
    /// the older one stops where it is without applying its end values.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> ActiveRuns = new();

    /// <summary>
    /// Moves <paramref name="target"/> from <paramref name="fromX"/> to <paramref name="toX"/>
    /// (pixels, via its TranslateTransform) and its opacity from <paramref name="fromOpacity"/>
    /// to <paramref name="toOpacity"/> over <paramref name="durationMs"/>. The task completes when
    /// the end values are set, or when a newer run on the same control takes over.
    /// </summary>
    public static Task RunAsync(Control target, double fromX, double toX, double fromOpacity, double toOpacity, double durationMs)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Property writes must happen on the UI thread, so a call from elsewhere is moved there.
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(() => RunAsync(target, fromX, toX, fromOpacity, toOpacity, durationMs));

        var run = new object();
        ActiveRuns.AddOrUpdate(target, run);

        var transform = EnsureTransform(target, fromX, toX);
        Apply(target, transform, fromX, fromOpacity);

        // A zero, negative or NaN duration jumps straight to the end values.
        if (!(durationMs > 0))
        {
            Finish(target, run, transform, toX, toOpacity);
            return Task.CompletedTask;
        }

        return AnimateAsync(target, run, transform, fromX, toX, fromOpacity, toOpacity, durationMs);
    }

    private static async Task AnimateAsync(Control target, object run, TranslateTransform? transform,
        double fromX, double toX, double fromOpacity, double toOpacity, double durationMs)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            await Task.Delay(FrameDelayMs);
            if (!IsCurrent(target, run))
                return;

            var t = Math.Min(1, sw.Elapsed.TotalMilliseconds / durationMs);
            if (t >= 1)
                break;

            // Ease-out cubic: at t = 0.5 the motion has covered 87.5% of the distance.
            var eased = 1 - Math.Pow(1 - t, 3);
            Apply(target, transform,
                fromX + ((toX - fromX) * eased),
                fromOpacity + ((toOpacity - fromOpacity) * eased));
        }

        Finish(target, run, transform, toX, toOpacity);
    }

    /// <summary>
    /// An existing TranslateTransform is reused, so callers that preset its X start from there.
    /// Otherwise one is installed only when the run moves along X; a pure fade leaves the
    /// control's transform alone.
    /// </summary>
    private static TranslateTransform? EnsureTransform(Control target, double fromX, double toX)
    {
        if (target.RenderTransform is TranslateTransform existing)
            return existing;
        if (fromX == 0 && toX == 0)
            return null;

        var created = new TranslateTransform();
        target.RenderTransform = created;
        return created;
    }

    private static void Apply(Control target, TranslateTransform? transform, double x, double opacity)
    {
        if (transform is not null)
            transform.X = x;
        target.Opacity = Math.Clamp(opacity, 0, 1);
    }

    private static void Finish(Control target, object run, TranslateTransform? transform, double toX, double toOpacity)
    {
        Apply(target, transform, toX, toOpacity);
        // Only the run that still owns the control clears the entry; a newer run keeps its own.
        if (IsCurrent(target, run))
            ActiveRuns.Remove(target);
    }

    private static bool IsCurrent(Control target, object run)
        => ActiveRuns.TryGetValue(target, out var current) && ReferenceEquals(current, run);
}
