/*
 * Shows one symbol from the icon library, looked up by IconId, as separate stroke and fill
 * geometries painted with one colour. The derived properties are recomputed on each read, so the
 * change hooks and OnSizeChanged only raise notifications to make bindings re-read them. The icon
 * is scaled by Width and Height over 100, so a 200-wide element gets IconScaleX of 2.
 */
using Avalonia.Media;
using BelreLia.Core.Icons;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.Models;

/// <summary>
/// Built-in SVG icon rendered as native filled/stroked path geometry.
/// </summary>
public partial class IconSymbolElement : ElementBase
{
    [ObservableProperty] private string _iconId = "laundry.wash.40";
    [ObservableProperty] private string _iconColor = "#000000";
    [ObservableProperty] private double _lineWeight;

    /// <summary>
    /// Null when IconId matches no library entry; IconName then falls back to its fixed label.
    /// </summary>
    public IconSymbol? Symbol => IconLibrary.Find(IconId);

    public string IconName => Symbol?.Name ?? "未知图标";
    public override string TypeName => IconName;
    public override string DisplayName => IconName;
    public Geometry? StrokeGeometry => IconGeometry.ForSymbol(Symbol, IconLayerStyle.Stroke);
    public Geometry? FillGeometry => IconGeometry.ForSymbol(Symbol, IconLayerStyle.Fill);
    public IBrush ColorBrush => ParseBrush(IconColor);
    public double StrokeThicknessInViewBox => IconGeometry.StrokeThickness(LineWeight, Width, Height);
    public double IconScaleX => Width / 100;
    public double IconScaleY => Height / 100;

    protected override void OnSizeChanged()
    {
        OnPropertyChanged(nameof(StrokeThicknessInViewBox));
        OnPropertyChanged(nameof(IconScaleX));
        OnPropertyChanged(nameof(IconScaleY));
    }

    /// <summary>
    /// Any exception from parsing, including a null or malformed string, yields a black brush
    /// instead.
    /// </summary>
    private static IBrush ParseBrush(string? hex)
    {
        try
        {
            return new SolidColorBrush(Color.Parse(hex!));
        }
        catch
        {
            return Brushes.Black;
        }
    }

    /// <summary>
    /// Every property derived from Symbol must be re-raised here; colour and stroke thickness do
    /// not depend on the id.
    /// </summary>
    partial void OnIconIdChanged(string value)
    {
        OnPropertyChanged(nameof(Symbol));
        OnPropertyChanged(nameof(IconName));
        OnPropertyChanged(nameof(TypeName));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(StrokeGeometry));
        OnPropertyChanged(nameof(FillGeometry));
    }

    partial void OnIconColorChanged(string value) => OnPropertyChanged(nameof(ColorBrush));
    partial void OnLineWeightChanged(double value) => OnPropertyChanged(nameof(StrokeThicknessInViewBox));
}
