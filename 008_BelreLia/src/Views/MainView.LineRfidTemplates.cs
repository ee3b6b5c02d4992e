/*
 * Builds the visual trees for two kinds of items, a line and an RFID region, in code rather than
 * markup. Each returns a transparent Border whose RotateTransform takes its angle and pivot from
 * AnchoredBinding calls on that root. Inside it, a Grid is sized from the data context through
 * ReflectionBinding. The line item draws a Line in a band of HitBandHeight, with a zero-height
 * host for its hover frame. The region item stacks a dashed rectangle, a caption and a hover frame
 * in one Grid cell. Bound names such as EndPoint or RegionBrush must match the item's members,
 * because reflection bindings resolve them at runtime.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BelreLia.Views;

public partial class MainView
{
    private static Control BuildLineItem()
    {
        // A transparent brush, rather than no background, lets pointer input hit the whole border
        // area.
        var root = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
        };
        root.Classes.Add("line-root");
        // With the origin fixed at absolute (0,0), the pivot comes only from the CenterX and
        // CenterY bindings below.
        root.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute);

        var rotate = new RotateTransform();
        rotate.Bind(RotateTransform.AngleProperty, AnchoredBinding("Rotation", root));
        rotate.Bind(RotateTransform.CenterXProperty, AnchoredBinding("HalfWidth", root));
        // The vertical pivot is ContentTopOffset, the same value that places the line on the
        // canvas, so the item turns about the drawn line.
        rotate.Bind(RotateTransform.CenterYProperty, AnchoredBinding("ContentTopOffset", root));
        root.RenderTransform = rotate;

        var grid = new Grid();
        root.Child = grid;
        grid.Bind(Layoutable.WidthProperty, new ReflectionBinding("Width"));
        // The height comes from HitBandHeight rather than the stroke thickness, so the grid can
        // give a taller target than the visible line.
        grid.Bind(Layoutable.HeightProperty, new ReflectionBinding("HitBandHeight"));
        grid.ClipToBounds = false;

        var canvas = new Canvas();
        grid.Children.Add(canvas);

        var line = new Line();
        canvas.Children.Add(line);
        line.Bind(Canvas.TopProperty, new ReflectionBinding("ContentTopOffset"));
        // Only EndPoint is bound, so the item's data sets the line's length and direction from the
        // canvas origin.
        line.StartPoint = new Point(0, 0);
        line.Bind(Line.EndPointProperty, new ReflectionBinding("EndPoint"));
        line.Bind(Shape.StrokeProperty, new ReflectionBinding("ColorBrush"));
        line.Bind(Shape.StrokeThicknessProperty, new ReflectionBinding("Thickness"));
        line.Bind(Shape.StrokeDashArrayProperty, new ReflectionBinding("DashArray"));
        line.Bind(Shape.StrokeLineCapProperty, new ReflectionBinding("StrokeLineCapKind"));

        // The host has zero height and is centred in the band, with clipping off, so the hover
        // frame sits on the band's middle and its extent depends on HoverFrameMargin.
        var hoverHost = new Grid
        {
            Height = 0,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false
        };
        grid.Children.Add(hoverHost);

        var hoverFrame = new Border();
        hoverHost.Children.Add(hoverFrame);
        hoverFrame.Classes.Add("line-glow");
        hoverFrame.Classes.Add("hover-layer");
        hoverFrame.Bind(Layoutable.MarginProperty, new ReflectionBinding("HoverFrameMargin"));
        hoverFrame.BorderThickness = new Thickness(1.5, 1.5, 1.5, 1.5);
        // This frame ignores hit testing, so pointer events go to the root instead.
        hoverFrame.IsHitTestVisible = false;

        return root;
    }

    private static Control BuildRfidRegionItem()
    {
        var root = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute)
        };

        var rotate = new RotateTransform();
        rotate.Bind(RotateTransform.AngleProperty, AnchoredBinding("Rotation", root));
        rotate.Bind(RotateTransform.CenterXProperty, AnchoredBinding("HalfWidth", root));
        // The region turns about its own centre, unlike the line, which turns about its content
        // offset.
        rotate.Bind(RotateTransform.CenterYProperty, AnchoredBinding("HalfHeight", root));
        root.RenderTransform = rotate;

        var grid = new Grid();
        root.Child = grid;
        grid.Bind(Layoutable.WidthProperty, new ReflectionBinding("Width"));
        grid.Bind(Layoutable.HeightProperty, new ReflectionBinding("Height"));

        var region = new Rectangle();
        grid.Children.Add(region);
        region.Bind(Shape.StrokeProperty, new ReflectionBinding("RegionBrush"));
        region.StrokeThickness = 1.5;
        region.StrokeDashArray = new AvaloniaList<double> { 4.0, 3.0 };
        // The fill has a low alpha byte (0x14 of 0xFF), so the area under the region stays
        // visible.
        region.Fill = new ImmutableSolidColorBrush(0x14FF9800u);

        var caption = new TextBlock
        {
            Text = "RFID 区域",
            FontSize = 11
        };
        grid.Children.Add(caption);
        caption.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("RegionBrush"));
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        caption.VerticalAlignment = VerticalAlignment.Center;
        caption.IsHitTestVisible = false;

        var hoverFrame = new Border();
        grid.Children.Add(hoverFrame);
        hoverFrame.Classes.Add("hover-layer");
        // This transparent background makes the region's hover frame receive hits across its whole
        // area.
        hoverFrame.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
        hoverFrame.Bind(Layoutable.MarginProperty, new ReflectionBinding("HoverFrameMargin"));

        return root;
    }
}
