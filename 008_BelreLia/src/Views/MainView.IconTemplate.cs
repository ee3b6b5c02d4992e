/*
 * Builds in code the visual for one rotatable icon item, with every value bound by reflection to
 * the item's data context. A transparent border turns about a centre taken from the item and holds
 * a canvas sized to the item. On the canvas a stroke path and then a fill path are drawn, each
 * scaled from the canvas origin by the item's icon scale.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Builds a rotatable icon item: a transparent border rotated about the item's centre,
    /// holding a canvas with a stroke path and a fill path, both scaled by the item's icon scale.
    /// </summary>
    private static Control BuildRotatedIcon()
    {
        var rotation = new RotateTransform();

        var border = new Border
        {
            Background = Brushes.Transparent,
            RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute),
            RenderTransform = rotation,
        };
        // A RotateTransform has no data context of its own, so its bindings are tied to the
        // border. With the origin at (0,0) absolute, HalfWidth and HalfHeight give the pivot: 20
        // and 10 turn the icon about (20,10).
        rotation.Bind(RotateTransform.AngleProperty, AnchoredBinding("Rotation", border));
        rotation.Bind(RotateTransform.CenterXProperty, AnchoredBinding("HalfWidth", border));
        rotation.Bind(RotateTransform.CenterYProperty, AnchoredBinding("HalfHeight", border));

        var canvas = new Canvas();
        border.Child = canvas;
        canvas.Bind(WidthProperty, new ReflectionBinding("Width"));
        canvas.Bind(HeightProperty, new ReflectionBinding("Height"));
        // Paths scaled past the canvas size still draw outside it.
        canvas.ClipToBounds = false;

        var strokePath = new Path();
        canvas.Children.Add(strokePath);
        strokePath.Bind(Path.DataProperty, new ReflectionBinding("StrokeGeometry"));
        strokePath.Bind(Shape.StrokeProperty, new ReflectionBinding("ColorBrush"));
        // The scale transform also widens the pen, so this thickness is in geometry units, before
        // the icon scale.
        strokePath.Bind(Shape.StrokeThicknessProperty, new ReflectionBinding("StrokeThicknessInViewBox"));
        strokePath.StrokeJoin = PenLineJoin.Round;
        strokePath.StrokeLineCap = PenLineCap.Round;
        strokePath.Fill = Brushes.Transparent;
        strokePath.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute);
        var strokeScale = new ScaleTransform();
        strokeScale.Bind(ScaleTransform.ScaleXProperty, AnchoredBinding("IconScaleX", strokePath));
        strokeScale.Bind(ScaleTransform.ScaleYProperty, AnchoredBinding("IconScaleY", strokePath));
        strokePath.RenderTransform = strokeScale;

        var fillPath = new Path();
        // Added after the stroke path, so it is drawn on top of it.
        canvas.Children.Add(fillPath);
        fillPath.Bind(Path.DataProperty, new ReflectionBinding("FillGeometry"));
        fillPath.Bind(Shape.FillProperty, new ReflectionBinding("ColorBrush"));
        // Scaling from (0,0) with scales 2 and 3 maps a geometry point (5,3) to (10,9), the same
        // as on the stroke path.
        fillPath.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute);
        var fillScale = new ScaleTransform();
        fillScale.Bind(ScaleTransform.ScaleXProperty, AnchoredBinding("IconScaleX", fillPath));
        fillScale.Bind(ScaleTransform.ScaleYProperty, AnchoredBinding("IconScaleY", fillPath));
        fillPath.RenderTransform = fillScale;

        return border;
    }
}
