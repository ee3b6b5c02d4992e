/*
 * A rectangle, ellipse, triangle, rhombus or warning sign with fill and border colours and a
 * border width. Brushes are parsed from strings on each read. The border width widens the
 * selection frame, so thickness changes notify the frame properties.
 */
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.Models;

public partial class ShapeElement : ElementBase
{
    [ObservableProperty] private ShapeKind _shape;
    [ObservableProperty] private string _fill = "Transparent";
    [ObservableProperty] private string _border = "#000000";
    [ObservableProperty] private double _borderThickness = 1;

    /// <summary>
    /// Any ShapeKind not listed falls through to the generic label.
    /// </summary>
    public override string TypeName => Shape switch
    {
        ShapeKind.Rectangle => "矩形",
        ShapeKind.Ellipse => "椭圆",
        ShapeKind.Triangle => "三角形",
        ShapeKind.Rhombus => "菱形",
        ShapeKind.IsoWarning => "ISO 符号",
        _ => "图形"
    };

    public IBrush FillBrush => ParseBrush(Fill);
    public IBrush BorderBrush => ParseBrush(Border);

    /// <summary>
    /// A stroke is centred on the edge, so half of it lies outside: a thickness of 4 pushes the
    /// frame out 2 on each side. The negated test also gives zero for negative and NaN values.
    /// </summary>
    public override Thickness SelectionFrameOutset =>
        !(BorderThickness > 0)
            ? default
            : new Thickness(
                BorderThickness / 2,
                BorderThickness / 2,
                BorderThickness / 2,
                BorderThickness / 2);

    public override Thickness SnapOutset => VisibleBorderOutset;

    private static IBrush ParseBrush(string hex)
    {
        try
        {
            return new SolidColorBrush(Color.Parse(hex));
        }
        catch
        {
            // Unlike the other elements, a bad colour here falls back to transparent, so the fill
            // or border simply disappears.
            return Brushes.Transparent;
        }
    }

    partial void OnShapeChanged(ShapeKind value) => OnPropertyChanged(nameof(TypeName));
    partial void OnFillChanged(string value) => OnPropertyChanged(nameof(FillBrush));
    partial void OnBorderChanged(string value) => OnPropertyChanged(nameof(BorderBrush));

    /// <summary>
    /// SelectionFrameMargin is raised as well so frames bound to it also refresh.
    /// </summary>
    partial void OnBorderThicknessChanged(double value)
    {
        OnPropertyChanged(nameof(SelectionFrameOutset));
        OnPropertyChanged(nameof(SelectionFrameMargin));
    }
}
