/*
 * Builds in code the visual for one shape item: a canvas holding a rectangle, an ellipse and four
 * paths, stacked and bound by property name to the item's data context. Converter resources looked
 * up by key pick which children show from the item's Shape value and build path geometry from the
 * whole item. The enclosing Border rotates everything by a bound angle about the HalfWidth and
 * HalfHeight values.
 */
using BelreLia.Services.Auth;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System.Net.Http;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    private Control BuildShapeItem()
    {
        var canvas = new Canvas();
        var rotation = new RotateTransform();
        // AnchoredBinding gets the canvas passed in. Because the Border below sets an absolute
        // zero origin, CenterX and CenterY act as offsets from its top-left corner.
        rotation.Bind(RotateTransform.AngleProperty, AnchoredBinding("Rotation", canvas));
        rotation.Bind(RotateTransform.CenterXProperty, AnchoredBinding("HalfWidth", canvas));
        rotation.Bind(RotateTransform.CenterYProperty, AnchoredBinding("HalfHeight", canvas));

        BindSize(canvas);

        var rectangle = new Rectangle();
        canvas.Children.Add(rectangle);
        BindSize(rectangle);
        BindOutline(rectangle);
        rectangle.Bind(IsVisibleProperty, ConvertedBinding("Shape", "ShapeIsRect"));

        var ellipse = new Ellipse();
        canvas.Children.Add(ellipse);
        BindSize(ellipse);
        BindOutline(ellipse);
        ellipse.Bind(IsVisibleProperty, ConvertedBinding("Shape", "ShapeIsEllipse"));

        var triangle = new ShapePath();
        canvas.Children.Add(triangle);
        BindOutline(triangle);
        triangle.Bind(IsVisibleProperty, ConvertedBinding("Shape", "ShapeIsTriangle"));
        // Path "." hands the whole item to the converter, so the geometry can depend on several
        // properties. The paths skip BindSize because their extent comes from that geometry.
        triangle.Bind(ShapePath.DataProperty, ConvertedBinding(".", "TrianglePath"));

        var rhombus = new ShapePath();
        canvas.Children.Add(rhombus);
        BindOutline(rhombus);
        rhombus.Bind(IsVisibleProperty, ConvertedBinding("Shape", "ShapeIsRhombus"));
        rhombus.Bind(ShapePath.DataProperty, ConvertedBinding(".", "RhombusPath"));

        var warningBody = new ShapePath();
        canvas.Children.Add(warningBody);
        BindOutline(warningBody);
        warningBody.StrokeJoin = PenLineJoin.Round;
        warningBody.Bind(IsVisibleProperty, ConvertedBinding("Shape", "ShapeIsIsoWarning"));
        warningBody.Bind(ShapePath.DataProperty, ConvertedBinding(".", "IsoWarningBody"));

        var warningMark = new ShapePath();
        canvas.Children.Add(warningMark);
        // The mark has no stroke and is filled with the outline brush, so it draws in the border
        // colour over the body.
        warningMark.Bind(Shape.FillProperty, new ReflectionBinding("BorderBrush"));
        warningMark.Bind(IsVisibleProperty, ConvertedBinding("Shape", "ShapeIsIsoWarning"));
        warningMark.Bind(ShapePath.DataProperty, ConvertedBinding(".", "IsoWarningMark"));

        // A transparent rather than null background lets the Border receive pointer hits over its
        // whole area, not only over drawn strokes.
        return new Border
        {
            Background = new ImmutableSolidColorBrush(Colors.Transparent),
            RenderTransformOrigin = new RelativePoint(0d, 0d, RelativeUnit.Absolute),
            RenderTransform = rotation,
            Child = canvas
        };
    }

    private static void BindSize(Control control)
    {
        control.Bind(WidthProperty, new ReflectionBinding("Width"));
        control.Bind(HeightProperty, new ReflectionBinding("Height"));
    }

    private static void BindOutline(Shape shape)
    {
        shape.Bind(Shape.FillProperty, new ReflectionBinding("FillBrush"));
        shape.Bind(Shape.StrokeProperty, new ReflectionBinding("BorderBrush"));
        shape.Bind(Shape.StrokeThicknessProperty, new ReflectionBinding("BorderThickness"));
    }

    private ReflectionBinding ConvertedBinding(string path, string converterKey)
    {
        // Because of the "as" cast, a missing key or a resource that is not an IValueConverter
        // leaves Converter null instead of throwing.
        return new ReflectionBinding(path)
        {
            Converter = this.FindResource(converterKey) as IValueConverter
        };
    }
}
