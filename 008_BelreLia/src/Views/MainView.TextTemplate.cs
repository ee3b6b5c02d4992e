/*
 * Builds in code the visual tree for one canvas element. A rotatable border holds a grid that
 * stacks a hover layer, the element's border drawing, an inline text editor, a display text block
 * and an edit frame. Almost every property is bound by name with ReflectionBinding to the item's
 * data context, so the element model supplies size, typography, padding and editing state. The
 * editor and the display text share the same font, alignment, spacing, line height and skew
 * bindings, so both lay out the text with the same metrics. The editor's text and the frame
 * thickness are instead bound to the enclosing UserControl's data context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BelreLia.Controls;
using BelreLia.Models;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    private Control BuildElementItem()
    {
        // The origin is pinned to absolute (0,0) because the rotation supplies its own centre. For
        // a 200 by 100 element, HalfWidth and HalfHeight give a pivot of (100,50), the element's
        // middle.
        var root = new Border
        {
            Background = Brushes.Transparent,
            RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute)
        };

        var rotation = new RotateTransform();
        // The angle and both centre coordinates come from the element's Rotation, HalfWidth and
        // HalfHeight values through AnchoredBinding, anchored on the root border.
        rotation.Bind(RotateTransform.AngleProperty, AnchoredBinding("Rotation", root));
        rotation.Bind(RotateTransform.CenterXProperty, AnchoredBinding("HalfWidth", root));
        rotation.Bind(RotateTransform.CenterYProperty, AnchoredBinding("HalfHeight", root));
        root.RenderTransform = rotation;

        var grid = new Grid();
        root.Child = grid;
        // Only the grid gets an explicit size from the model. The root border has none of its own
        // and takes the grid's size.
        grid.Bind(Layoutable.WidthProperty, new ReflectionBinding("Width"));
        grid.Bind(Layoutable.HeightProperty, new ReflectionBinding("Height"));

        var hoverLayer = new Border();
        grid.Children.Add(hoverLayer);
        hoverLayer.Classes.Add("hover-layer");
        // A transparent background, rather than none, keeps the whole hover layer hit-testable so
        // pointer-over styles can fire.
        hoverLayer.Background = Brushes.Transparent;
        hoverLayer.Bind(Layoutable.MarginProperty, new ReflectionBinding("HoverFrameMargin"));

        var elementBorder = new ElementBorderControl();
        grid.Children.Add(elementBorder);
        elementBorder.Bind(ElementBorderControl.BorderProperty, new ReflectionBinding("Border"));

        var inlineEdit = new TextBox();
        grid.Children.Add(inlineEdit);
        inlineEdit.Classes.Add("inline-edit");
        inlineEdit.Bind(Layoutable.WidthProperty, new ReflectionBinding("ContentBoxWidth"));
        inlineEdit.HorizontalAlignment = HorizontalAlignment.Left;
        inlineEdit.Bind(Layoutable.MarginProperty, new ReflectionBinding("TextPaddingValue"));
        // This binding reaches past the item to the first UserControl ancestor's data context.
        // TypeResolver maps the name in the path to that type. With TwoWay and PropertyChanged,
        // every keystroke is written back to ElementContentEditorText.
        inlineEdit.Bind(TextBox.TextProperty, new ReflectionBinding("$parent[UserControl].DataContext.ElementContentEditorText")
        {
            TypeResolver = (_, _) => typeof(UserControl),
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        inlineEdit.Bind(TemplatedControl.FontSizeProperty, new ReflectionBinding("FontSize"));
        inlineEdit.Bind(TemplatedControl.FontFamilyProperty, new ReflectionBinding("FontFamilyValue"));
        inlineEdit.Bind(TemplatedControl.FontWeightProperty, new ReflectionBinding("FontWeightValue"));
        inlineEdit.Bind(TemplatedControl.FontStyleProperty, new ReflectionBinding("FontStyleValue"));
        inlineEdit.Bind(TemplatedControl.ForegroundProperty, new ReflectionBinding("ForegroundBrush"));
        inlineEdit.Bind(TextBox.TextAlignmentProperty, new ReflectionBinding("TextAlignment"));
        inlineEdit.Bind(TextBox.TextWrappingProperty, new ReflectionBinding("TextWrapping"));
        inlineEdit.Bind(ScrollViewer.HorizontalScrollBarVisibilityProperty, new ReflectionBinding("InlineEditHorizontalScrollBarVisibility"));
        inlineEdit.Bind(TemplatedControl.LetterSpacingProperty, new ReflectionBinding("LetterSpacing"));
        inlineEdit.Bind(TextBox.LineHeightProperty, new ReflectionBinding("DisplayLineHeight"));
        inlineEdit.Bind(TextBox.VerticalContentAlignmentProperty, new ReflectionBinding("TextVerticalAlignment"));
        inlineEdit.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Absolute);
        inlineEdit.Bind(Visual.RenderTransformProperty, new ReflectionBinding("ItalicSkewTransform"));
        // The editor is shown only while the element is in editing mode.
        inlineEdit.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsEditing"));
        // These two handlers tie the editor's keyboard and focus events to the rest of the view.
        inlineEdit.KeyDown += OnInlineEditKeyDown;
        inlineEdit.LostFocus += OnInlineEditLostFocus;

        var textCanvas = new Canvas();
        grid.Children.Add(textCanvas);
        // The canvas sits above the editor and hover layer in the grid. Turning off hit testing
        // lets clicks and hover reach those layers.
        textCanvas.IsHitTestVisible = false;

        // A Canvas does not constrain its children. Binding the height and clipping to bounds
        // keeps text that overflows vertically inside the element's box.
        var textHost = new Border();
        textCanvas.Children.Add(textHost);
        textHost.Bind(Decorator.PaddingProperty, new ReflectionBinding("TextPaddingValue"));
        textHost.Bind(Layoutable.HeightProperty, new ReflectionBinding("Height"));
        textHost.ClipToBounds = true;
        textHost.VerticalAlignment = VerticalAlignment.Top;

        var displayText = new TextBlock();
        textHost.Child = displayText;
        displayText.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayText"));
        // Width follows the content box, and MaxWidth adds a further cap from MaxTextWidth.
        displayText.Bind(Layoutable.MaxWidthProperty, new ReflectionBinding("MaxTextWidth"));
        displayText.Bind(Layoutable.WidthProperty, new ReflectionBinding("ContentBoxWidth"));
        displayText.Bind(TextBlock.FontSizeProperty, new ReflectionBinding("FontSize"));
        displayText.Bind(TextBlock.FontFamilyProperty, new ReflectionBinding("FontFamilyValue"));
        displayText.Bind(TextBlock.FontWeightProperty, new ReflectionBinding("FontWeightValue"));
        displayText.Bind(TextBlock.FontStyleProperty, new ReflectionBinding("FontStyleValue"));
        displayText.Bind(TextBlock.TextDecorationsProperty, new ReflectionBinding("TextDecorationsValue"));
        displayText.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("TextFillBrush"));
        displayText.Bind(TextBlock.TextAlignmentProperty, new ReflectionBinding("TextAlignment"));
        displayText.Bind(TextBlock.TextWrappingProperty, new ReflectionBinding("TextWrapping"));
        displayText.Bind(TextBlock.LineHeightProperty, new ReflectionBinding("DisplayLineHeight"));
        displayText.Bind(TextBlock.LetterSpacingProperty, new ReflectionBinding("LetterSpacing"));
        displayText.Bind(Layoutable.VerticalAlignmentProperty, new ReflectionBinding("TextVerticalAlignment"));
        displayText.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Absolute);
        displayText.Bind(Visual.RenderTransformProperty, new ReflectionBinding("ItalicSkewTransform"));

        var editFrame = new Border();
        // Added last, so it draws above every other layer.
        grid.Children.Add(editFrame);
        editFrame.Classes.Add("edit-frame");
        // The frame thickness follows the view's ZoomLevel through the CellFrameThickness
        // converter resource, looked up from this control.
        editFrame.Bind(Border.BorderThicknessProperty, new ReflectionBinding("$parent[UserControl].DataContext.ZoomLevel")
        {
            TypeResolver = (_, _) => typeof(UserControl),
            Converter = this.FindResource("CellFrameThickness") as IValueConverter
        });
        editFrame.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsEditing"));

        return root;
    }
}
