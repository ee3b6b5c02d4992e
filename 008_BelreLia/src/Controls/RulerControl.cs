using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BelreLia.Controls;

/// <summary>
/// Millimetre ruler along one edge of the canvas, drawn in <see cref="Render"/>. Positions are in
/// the ruler's own pixels along its length: <see cref="Offset"/> is where the paper's 0 mm lies,
/// <see cref="IndicatorPosition"/> where the pointer is (−1 hides the marker).
/// </summary>
public sealed class RulerControl : Control
{
    public static readonly StyledProperty<double> OffsetProperty =
        AvaloniaProperty.Register<RulerControl, double>(nameof(Offset));

    public static readonly StyledProperty<double> IndicatorPositionProperty =
        AvaloniaProperty.Register<RulerControl, double>(nameof(IndicatorPosition), -1d);

    public static readonly StyledProperty<Orientation> OrientationProperty =
        AvaloniaProperty.Register<RulerControl, Orientation>(nameof(Orientation));

    /// <summary>
    /// The canvas zoom, in screen pixels per document pixel (the view model's ZoomLevel).
    /// </summary>
    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<RulerControl, double>(nameof(Zoom), 1d);

    /// <summary>Document pixels per millimetre at 96 DPI.</summary>
    private const double PxPerMm = 96d / 25.4d;

    /// <summary>
    /// Tick and label steps in millimetres. Each divides the next, so a label step chosen from this
    /// list always falls on a tick.
    /// </summary>
    private static readonly int[] Steps = { 1, 5, 10, 50, 100, 500, 1000 };

    private static readonly IBrush BackgroundBrush = new ImmutableSolidColorBrush(Color.Parse("#FAFAFA"));
    private static readonly IBrush TickBrush = new ImmutableSolidColorBrush(Color.Parse("#8A000000"));
    private static readonly IPen TickPen = new ImmutablePen(new ImmutableSolidColorBrush(Color.Parse("#8A000000")), 1);
    private static readonly IPen EdgePen = new ImmutablePen(new ImmutableSolidColorBrush(Color.Parse("#1F000000")), 1);
    private static readonly IPen IndicatorPen = new ImmutablePen(new ImmutableSolidColorBrush(Color.Parse("#594AE2")), 1);

    static RulerControl()
    {
        AffectsRender<RulerControl>(OffsetProperty, IndicatorPositionProperty, OrientationProperty, ZoomProperty);
    }

    public RulerControl()
    {
        ClipToBounds = true;
    }

    public double Offset
    {
        get => GetValue(OffsetProperty);
        set => SetValue(OffsetProperty, value);
    }

    public double IndicatorPosition
    {
        get => GetValue(IndicatorPositionProperty);
        set => SetValue(IndicatorPositionProperty, value);
    }

    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public double Zoom
    {
        get => GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0)
            return;

        bool horizontal = Orientation == Orientation.Horizontal;
        double length = horizontal ? size.Width : size.Height;
        double depth = horizontal ? size.Height : size.Width;
        context.FillRectangle(BackgroundBrush, new Rect(size));
        // The edge facing the canvas: bottom of a horizontal ruler, right of a vertical one.
        if (horizontal)
            context.DrawLine(EdgePen, new Point(0, depth - 0.5), new Point(length, depth - 0.5));
        else
            context.DrawLine(EdgePen, new Point(depth - 0.5, 0), new Point(depth - 0.5, length));

        double offset = double.IsFinite(Offset) ? Offset : 0;
        double zoom = double.IsFinite(Zoom) ? Math.Max(Zoom, 0.01) : 1;
        double pxPerMm = PxPerMm * zoom;

        // Ticks every millimetre and numbers every 10 mm at normal zoom. When zoomed out, the steps
        // widen so ticks stay at least 4 px apart and numbers at least 30 px apart.
        int step = Array.Find(Steps, s => s * pxPerMm >= 4);
        if (step == 0) step = Steps[^1];
        int labelStep = Array.Find(Steps, s => s >= Math.Max(10, step) && s * pxPerMm >= 30);
        if (labelStep == 0) labelStep = Steps[^1];
        int halfStep = labelStep / 2;

        long first = (long)Math.Floor(-offset / pxPerMm / step) * step;
        long last = (long)Math.Ceiling((length - offset) / pxPerMm);
        for (long mm = first; mm <= last; mm += step)
        {
            // Half-pixel alignment keeps the 1 px lines crisp.
            double pos = Math.Round(offset + mm * pxPerMm) + 0.5;
            bool major = mm % labelStep == 0;
            bool half = !major && halfStep % step == 0 && mm % halfStep == 0;
            double tick = depth * (major ? 0.6 : half ? 0.4 : 0.25);
            if (horizontal)
                context.DrawLine(TickPen, new Point(pos, depth - tick), new Point(pos, depth));
            else
                context.DrawLine(TickPen, new Point(depth - tick, pos), new Point(depth, pos));

            if (!major)
                continue;
            var label = new FormattedText(
                mm.ToString(CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                Typeface.Default,
                9,
                TickBrush);
            context.DrawText(label, horizontal ? new Point(pos + 2, 1) : new Point(1, pos + 1));
        }

        double indicator = IndicatorPosition;
        if (indicator < 0 || !double.IsFinite(indicator))
            return;
        double at = Math.Round(indicator) + 0.5;
        if (horizontal)
            context.DrawLine(IndicatorPen, new Point(at, 0), new Point(at, depth));
        else
            context.DrawLine(IndicatorPen, new Point(0, at), new Point(depth, at));
    }
}
