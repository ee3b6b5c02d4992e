/*
 * Builds the item templates for the serial image canvas in code: a text item and an image item,
 * each sized by its bound Width and Height. Each is wrapped in a rotating host whose angle and
 * pivot come from the item's data, so both item kinds rotate the same way.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BelreLia.Controls;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    private static Border CreateRotatedItemHost(Control child)
    {
        // The angle and both center coordinates are bound through AnchoredBinding with the child
        // passed in, so the transform follows the child's item values.
        var rotation = new RotateTransform();
        rotation.Bind(RotateTransform.AngleProperty, AnchoredBinding("Rotation", child));
        rotation.Bind(RotateTransform.CenterXProperty, AnchoredBinding("HalfWidth", child));
        rotation.Bind(RotateTransform.CenterYProperty, AnchoredBinding("HalfHeight", child));

        // The alpha-zero brush is invisible but non-null, so the host still takes pointer hits.
        // With an absolute (0,0) origin, the pivot comes only from CenterX and CenterY. For
        // example, HalfWidth 100 and HalfHeight 50 rotate the item about (100,50) from its
        // top-left corner.
        return new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute),
            RenderTransform = rotation,
            Child = child
        };
    }

    private static Control BuildTextItemTemplate()
    {
        var textBlock = new TextBlock();
        // ReflectionBinding looks up each property name on the DataContext at runtime, so a
        // misspelled name only fails when the template is used.
        textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("PreviewValue"));
        textBlock.Bind(TextBlock.FontSizeProperty, new ReflectionBinding("FontSize"));
        textBlock.Bind(TextBlock.FontFamilyProperty, new ReflectionBinding("FontFamilyValue"));
        textBlock.Bind(TextBlock.FontWeightProperty, new ReflectionBinding("FontWeightValue"));
        textBlock.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("ForegroundBrush"));
        textBlock.Bind(TextBlock.TextAlignmentProperty, new ReflectionBinding("TextAlignment"));
        textBlock.Bind(Layoutable.VerticalAlignmentProperty, new ReflectionBinding("TextVerticalAlignment"));
        // A fixed box lets the bound text and vertical alignment place the text inside the item's
        // area.
        textBlock.Bind(Layoutable.WidthProperty, new ReflectionBinding("Width"));
        textBlock.Bind(Layoutable.HeightProperty, new ReflectionBinding("Height"));

        return CreateRotatedItemHost(textBlock);
    }

    private static Control BuildImageItemTemplate()
    {
        // Grid children stack in the order they are added: hover layer at the bottom, then the
        // border, then the image on top.
        var grid = new Grid();
        grid.Bind(Layoutable.WidthProperty, new ReflectionBinding("Width"));
        grid.Bind(Layoutable.HeightProperty, new ReflectionBinding("Height"));

        var hoverLayer = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
        };
        hoverLayer.Classes.Add("hover-layer");
        // The margin is bound separately, so the hover frame can extend past or sit inside the
        // item's bounds.
        hoverLayer.Bind(Layoutable.MarginProperty, new ReflectionBinding("HoverFrameMargin"));
        grid.Children.Add(hoverLayer);

        var elementBorder = new ElementBorderControl();
        elementBorder.Bind(ElementBorderControl.BorderProperty, new ReflectionBinding("Border"));
        grid.Children.Add(elementBorder);

        var image = new Image
        {
            Stretch = Stretch.Fill
        };
        image.Bind(Image.SourceProperty, new ReflectionBinding("Image"));
        grid.Children.Add(image);

        return CreateRotatedItemHost(grid);
    }
}
