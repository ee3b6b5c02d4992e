using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace BelreLia.Models;

/// <summary>
/// A freestanding straight line of specified length and angle.
/// Its centre lies at (X + Width / 2, Y); EndPoint is computed from Width.
/// </summary>
public partial class LineElement : ElementBase
{
    [ObservableProperty] private string _lineColor = "#000000";
    [ObservableProperty] private double _thickness = 2;
    [ObservableProperty] private LineStyleKind _lineStyle;

    /// <summary>
    /// 96 px per inch divided by 25.4 mm per inch, about 3.78 px per mm.
    /// </summary>
    public const double PxPerMm = 96.0 / 25.4;

    public override string TypeName => "线条";

    /// <summary>
    /// Lines keep the exported width equal to their length; vertical resize is
    /// ignored and height is corrected back to zero.
    /// </summary>
    public override bool HorizontalResizeOnly => true;

    /// <summary>
    /// Horizontal clickable thickness. Even very thin lines retain a
    /// finger-friendly strip while the export still uses the true stroke.
    /// </summary>
    public double HitBandHeight => Math.Max(20, Thickness + 8);
    /// <summary>
    /// The band is centred on the line, e.g. thickness 2 gives band 20 and offset 10, and thickness
    /// 30 gives band 38 and offset 19.
    /// </summary>
    public override double ContentTopOffset => HitBandHeight / 2;

    /// <summary>
    /// End point in element-local coordinates relative to the
    /// element's top-left corner.
    /// </summary>
    public Point EndPoint => new(Width, 0);

    /// <summary>Start point in paper (absolute) coordinates.</summary>
    public Point StartPoint => LocalToPaper(-Width / 2);

    /// <summary>End point in paper (absolute) coordinates.</summary>
    public Point PaperEndPoint => LocalToPaper(+Width / 2);

    /// <summary>Length of the line (same as Width).</summary>
    public double Length => Width;

    /// <summary>Angle in degrees clockwise from horizontal (negative = CCW).</summary>
    public double Angle => Rotation;

    public double AngleInRadians => Rotation * Math.PI / 180.0;
    public IBrush ColorBrush => ParseBrush(LineColor);

    /// <summary>
    /// Widened stroke used for the selection halo behind the line; it never
    /// changes the exported vector geometry.
    /// </summary>
    public double HaloThickness => Thickness + 6;

    /// <summary>
    /// Dots use round caps, which reach half a thickness past each end, so only dotted lines widen
    /// the frame, and only horizontally.
    /// </summary>
    public override Thickness SelectionFrameOutset =>
        new(LineStyle == LineStyleKind.Dot ? Thickness / 2 : 0, 0, LineStyle == LineStyleKind.Dot ? Thickness / 2 : 0, 0);

    // The normal line frame is deliberately tighter than the generic element
    // margin.
    public override double SelectionFrameGap => 2.5;

    public override Thickness HoverFrameMargin
    {
        get
        {
            // Negative margins grow the frame outward, e.g. thickness 2 gives 2.5 above and below.
            var topBottom = Thickness / 2 + 1.5;
            var leftRight = LineStyle == LineStyleKind.Dot ? topBottom : 1.5;
            return new Thickness(-leftRight, -topBottom, -leftRight, -topBottom);
        }
    }

    public AvaloniaList<double> DashArray
    {
        get
        {
            // Avalonia dash lengths are multiples of the stroke thickness, so millimetre lengths
            // are converted to pixels and divided by it. The 0.1 floor avoids dividing by zero.
            // Dash at thickness 2 gives about 3.78 and 2.27.
            var t = Math.Max(0.1, Thickness);
            // A zero-length dash with round caps draws one dot every two thicknesses.
            if (LineStyle == LineStyleKind.Dot) return new() { 0, 2 };
            var pattern = LineStyle switch
            {
                LineStyleKind.Dash => new[] { 2d, 1.2d },
                LineStyleKind.DashDot => new[] { 2d, 1d, 0.4d, 1d },
                _ => Array.Empty<double>()
            };
            var result = new AvaloniaList<double>();
            foreach (var value in pattern)
                result.Add(value * PxPerMm / t);
            return result;
        }
    }

    /// <summary>
    /// Round caps are what make the zero-length dot dashes visible.
    /// </summary>
    public PenLineCap StrokeLineCapKind => LineStyle == LineStyleKind.Dot ? PenLineCap.Round : PenLineCap.Flat;

    private bool _fixingHeight;

    /// <summary>
    /// localX is the signed distance from the centre along the line, e.g. X=0, Y=10, Width=100 at
    /// 90° gives start (50,-40) and end (50,60).
    /// </summary>
    private Point LocalToPaper(double localX)
    {
        var rad = AngleInRadians;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        return new Point(
            X + Width / 2 + localX * cos,
            Y + localX * sin
        );
    }

    /// <summary>
    /// Set the line to span from <paramref name="start"/> to <paramref name="end"/>
    /// in paper (absolute, top-left origin) coordinates.
    /// Position, Width/Height and Rotation are derived from the span.
    /// </summary>
    public void SetEndpoints(Point start, Point end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var rawLength = Math.Sqrt(dx * dx + dy * dy);
        // Coincident endpoints still keep a tiny positive width.
        var length = Math.Max(rawLength, 0.01);
        // A zero-length span has no direction, so the current rotation is kept.
        var deg = Math.Abs(dx) < 0.0001 && Math.Abs(dy) < 0.0001
            ? Rotation
            : Math.Atan2(dy, dx) * 180.0 / Math.PI;

        // The flag keeps OnSizeChanged from re-entering its height correction while Height and
        // Width are assigned.
        _fixingHeight = true;
        Height = 0;
        Width = length;
        Rotation = deg;
        // X is the left edge of the unrotated box, e.g. start (0,0) and end (100,100) give length
        // 141.42, 45°, X -20.71 and Y 50.
        X = (start.X + end.X) / 2 - length / 2;
        Y = (start.Y + end.Y) / 2;
        _fixingHeight = false;
        RaiseLineGeometryChanged();
    }

    /// <summary>
    /// Move only one endpoint to <paramref name="p"/> in paper coordinates.
    /// The opposite endpoint remains fixed exactly.
    /// </summary>
    public void MoveEndpoint(bool moveStart, Point p)
    {
        // The fixed endpoint is read first because SetEndpoints rewrites X, Y, Width and Rotation.
        var fixedPoint = moveStart ? PaperEndPoint : StartPoint;
        if (moveStart) SetEndpoints(p, fixedPoint);
        else SetEndpoints(fixedPoint, p);
    }

    /// <summary>Preserve the start point and current length while rotating.</summary>
    public void SetAngle(double degrees)
    {
        // The start is captured before SetEndpoints moves the element.
        var start = StartPoint;
        var length = Math.Max(Length, 0.01);
        var rad = degrees * Math.PI / 180.0;
        SetEndpoints(start, new Point(
            start.X + length * Math.Cos(rad),
            start.Y + length * Math.Sin(rad)));
    }

    /// <summary>Preserve the start point and current angle while changing length.</summary>
    public void SetLength(double length)
    {
        var start = StartPoint;
        var rad = AngleInRadians;
        SetEndpoints(start, new Point(
            start.X + length * Math.Cos(rad),
            start.Y + length * Math.Sin(rad)));
    }

    /// <summary>Preserve center, length, height zero and edit only orientation.</summary>
    public void SetAngleAroundCenter(double degrees)
    {
        // Rotation turns about the centre, so position and width stay unchanged.
        Rotation = degrees;
        RaiseLineGeometryChanged();
    }

    public void SetStartPoint(Point p)
    {
        var end = PaperEndPoint;
        SetEndpoints(p, end);
    }

    public void SetPaperEndPoint(Point p)
    {
        var start = StartPoint;
        SetEndpoints(start, p);
    }

    private void RaiseLineGeometryChanged()
    {
        OnPropertyChanged(nameof(EndPoint));
        OnPropertyChanged(nameof(StartPoint));
        OnPropertyChanged(nameof(PaperEndPoint));
        OnPropertyChanged(nameof(Length));
        OnPropertyChanged(nameof(Angle));
    }

    protected override void OnSizeChanged()
    {
        OnPropertyChanged(nameof(EndPoint));
        OnPropertyChanged(nameof(Length));

        // The model height remains mathematically zero so an angled
        // stroke cannot become a tilted rectangle.
        if (!_fixingHeight && Math.Abs(Height) > 0.0001)
        {
            _fixingHeight = true;
            Height = 0;
            _fixingHeight = false;
        }
        RaiseLineGeometryChanged();
    }

    public LineElement()
    {
        Width = 150;
        Height = 0;
        PropertyChanged += (_, e) =>
        {
            // Position and rotation also move the paper endpoints, so they re-notify the geometry
            // too.
            if (e.PropertyName is nameof(Rotation) or nameof(X) or nameof(Y) or nameof(Width))
                RaiseLineGeometryChanged();
        };
    }

    private static IBrush ParseBrush(string? hex)
    {
        try { return new SolidColorBrush(Color.Parse(hex!)); }
        catch { return Brushes.Black; }
    }

    partial void OnLineColorChanged(string value) => OnPropertyChanged(nameof(ColorBrush));
    /// <summary>
    /// Hit band, content offset, frames and dash lengths all scale with thickness.
    /// </summary>
    partial void OnThicknessChanged(double value)
    {
        OnPropertyChanged(nameof(HaloThickness));
        OnPropertyChanged(nameof(SelectionFrameOutset));
        OnPropertyChanged(nameof(SelectionFrameMargin));
        OnPropertyChanged(nameof(HoverFrameMargin));
        OnPropertyChanged(nameof(HitBandHeight));
        OnPropertyChanged(nameof(ContentTopOffset));
        OnPropertyChanged(nameof(ContentTop));
        OnPropertyChanged(nameof(DashArray));
    }
    partial void OnLineStyleChanged(LineStyleKind value)
    {
        OnPropertyChanged(nameof(DashArray));
        OnPropertyChanged(nameof(StrokeLineCapKind));
        OnPropertyChanged(nameof(SelectionFrameOutset));
        OnPropertyChanged(nameof(SelectionFrameMargin));
        OnPropertyChanged(nameof(HoverFrameMargin));
    }
}
