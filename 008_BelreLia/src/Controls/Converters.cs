using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BelreLia.Core.Barcodes;
using BelreLia.Models;
using Material.Icons;

namespace BelreLia.Converters;

/// <summary>
/// bool → !bool, in both directions. Anything that is not true (false, null, another type) gives
/// true.
/// </summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not true;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not true;
}

/// <summary>
/// true → TrueValue, anything else → FalseValue.
/// </summary>
public sealed class BoolToValueConverter : IValueConverter
{
    public object? TrueValue { get; set; }
    public object? FalseValue { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? TrueValue : FalseValue;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// True when the value is not null.
/// </summary>
public sealed class NotNullConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Element → the icon shown in the element list. An unknown element type gets a generic shape
/// icon.
/// </summary>
public sealed class ElementIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value switch
        {
            TextElement => MaterialIconKind.FormatText,
            BarcodeElement { IsQrCode: true } => MaterialIconKind.Qrcode,
            BarcodeElement => MaterialIconKind.Barcode,
            ImageElement => MaterialIconKind.ImageOutline,
            ShapeElement => MaterialIconKind.ShapeOutline,
            LineElement => MaterialIconKind.VectorLine,
            TableElement => MaterialIconKind.Table,
            SerialElement => MaterialIconKind.Numeric,
            RfidRegionElement => MaterialIconKind.Nfc,
            IconSymbolElement => MaterialIconKind.StarOutline,
            _ => MaterialIconKind.ShapeOutline
        };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Cuts a string to the number of characters given as the parameter and appends "…". For
/// example, parameter 16 turns a 20-character name into its first 16 characters plus "…". Without
/// a usable parameter the text is returned unchanged.
/// </summary>
public sealed class StringClampConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var text = value?.ToString() ?? string.Empty;
        if (!int.TryParse(parameter?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var max) || max <= 0)
            return text;
        return text.Length > max ? text[..max] + "…" : text;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// True when the string is null or empty. The parameter "invert" gives the opposite, true when
/// there is text.
/// </summary>
public sealed class StringEmptyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var empty = string.IsNullOrEmpty(value?.ToString());
        var invert = string.Equals(parameter?.ToString(), "invert", StringComparison.OrdinalIgnoreCase);
        return invert ? !empty : empty;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Barcode symbology key (one of BarcodeFormats.Keys) → its display name.
/// </summary>
public sealed class BarcodeFormatNameConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string symbology ? BarcodeFormats.DisplayName(symbology) : value?.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// True only when every bound value is true.
/// </summary>
public sealed class AllTrueConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        => values.All(v => v is true);
}

/// <summary>
/// A page's IsActive → its tab background: the primary tint when active, transparent otherwise.
/// </summary>
public sealed class ActiveTemplateBackgroundConverter : IValueConverter
{
    private static readonly IBrush ActiveBrush = new ImmutableSolidColorBrush(Color.Parse("#EEEBFC"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? ActiveBrush : Brushes.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// ZoomLevel → the border thickness of a cell's edit / selection frame. The frame sits inside the
/// zoomed canvas, so dividing by the zoom keeps it 2 screen pixels wide at every zoom.
/// </summary>
public sealed class CellFrameThicknessConverter : IValueConverter
{
    private const double FrameScreenPx = 2;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => new Thickness(value is double zoom ? FrameScreenPx / Math.Max(zoom, 0.01) : FrameScreenPx);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// (Row, Column, table BorderThickness) → the margin of a cell's edit / selection frame. A cell
/// draws only its right and bottom lines, outside the frame's area; the table's outer line runs
/// through the top of row 0 and the left of column 0, so only those edges are inset by the border
/// thickness.
/// </summary>
public sealed class CellFrameInsetConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        var row = values.Count > 0 && values[0] is int r ? r : 0;
        var column = values.Count > 1 && values[1] is int c ? c : 0;
        var border = values.Count > 2 && values[2] is double t && t > 0 ? t : 0;
        return new Thickness(column == 0 ? border : 0, row == 0 ? border : 0, 0, 0);
    }
}

/// <summary>
/// ShapeKind → whether it is <see cref="Kind"/>; drives which outline of a shape is visible.
/// </summary>
public sealed class ShapeKindIsConverter : IValueConverter
{
    public ShapeKind Kind { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is ShapeKind kind && kind == Kind;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// ShapeElement → the outline geometry of <see cref="Kind"/> in the element's own Width × Height
/// box, with the same vertices the PNG and SVG exporters use: triangle apex at the top centre,
/// rhombus corners at the edge midpoints. The ISO warning body is the triangle; with
/// <see cref="Mark"/> set, the exclamation mark drawn inside it is returned instead.
/// </summary>
public sealed class ShapePathConverter : IValueConverter
{
    public ShapeKind Kind { get; set; }
    public bool Mark { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not ShapeElement shape)
            return null;
        double w = Math.Max(0, shape.Width), h = Math.Max(0, shape.Height);
        if (Kind == ShapeKind.IsoWarning && Mark)
            return ExclamationMark(w, h);
        return Kind switch
        {
            ShapeKind.Triangle or ShapeKind.IsoWarning => Polygon(new Point(w / 2, 0), new Point(w, h), new Point(0, h)),
            ShapeKind.Rhombus => Polygon(new Point(w / 2, 0), new Point(w, h / 2), new Point(w / 2, h), new Point(0, h / 2)),
            _ => null
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static Geometry Polygon(params Point[] points)
    {
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(points[0], true);
            for (var i = 1; i < points.Length; i++)
                g.LineTo(points[i], true);
            g.EndFigure(true);
        }
        return geometry;
    }

    /// <summary>
    /// A bar tapering downwards over 38–70 % of the height and a dot centred at 81 %, both on the
    /// vertical centre line, so the mark sits in the wide lower part of the triangle.
    /// </summary>
    private static Geometry ExclamationMark(double w, double h)
    {
        double cx = w / 2;
        double top = h * 0.38, bottom = h * 0.70;
        double topHalf = w * 0.05, bottomHalf = w * 0.035;
        double dot = Math.Min(w, h) * 0.05;
        return new GeometryGroup
        {
            Children =
            {
                Polygon(new Point(cx - topHalf, top), new Point(cx + topHalf, top),
                    new Point(cx + bottomHalf, bottom), new Point(cx - bottomHalf, bottom)),
                new EllipseGeometry(new Rect(cx - dot, h * 0.81 - dot, dot * 2, dot * 2))
            }
        };
    }
}

/// <summary>
/// ValidationSeverity → the badge colour of a validation row: red error, orange warning, blue info.
/// </summary>
public sealed class SeverityToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        Core.Validation.ValidationSeverity.Error => Brushes.Crimson,
        Core.Validation.ValidationSeverity.Warning => Brushes.DarkOrange,
        _ => Brushes.SteelBlue,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
