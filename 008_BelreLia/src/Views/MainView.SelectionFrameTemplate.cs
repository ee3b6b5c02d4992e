/*
 * Builds the overlay drawn around a selected item as one Grid whose size, visibility, rotation and
 * label all come from bindings on the DataContext. BuildSelectionFrame stacks a border, a stem,
 * eight resize handles, a rotation knob and a size badge inside that Grid. CreateSelectionHandle
 * makes each handle, and BindHiddenWhenHorizontalOnly hides the stem, the knob and the four corner
 * handles whenever HorizontalResizeOnly is true. Children are added in order, so later ones draw
 * over earlier ones and the badge sits on top.
 */
#pragma warning disable CS0105
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BelreLia.Services;
using BelreLia.ViewModels;
using SkiaSharp;
namespace BelreLia.Views;

public partial class MainView : UserControl
{
    // ==================== 私有字段 ====================
    
    private string? _currentFolderPath;

    private Control BuildSelectionFrame()
    {
        // The transform origin is at absolute (0,0), so the pivot comes only from the CenterX and
        // CenterY bound below. ClipToBounds false lets the border, stem, knob and handles, which
        // sit at negative margins, show outside the Grid.
        var grid = new Grid
        {
            ClipToBounds = false,
            RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute)
        };
        // ReflectionBinding resolves these property names against the DataContext by reflection at
        // runtime, so the compiler does not check them and a renamed view-model property breaks
        // the binding.
        grid.Bind(Layoutable.WidthProperty, new ReflectionBinding("Width"));
        grid.Bind(Layoutable.HeightProperty, new ReflectionBinding("Height"));
        grid.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowSelectionFrame"));

        var rotate = new RotateTransform();
        // Rotation pivots about HalfWidth and HalfHeight, so for a 200 by 100 item the frame turns
        // around (100, 50), its centre.
        rotate.Bind(RotateTransform.AngleProperty, AnchoredBinding("Rotation", grid));
        rotate.Bind(RotateTransform.CenterXProperty, AnchoredBinding("HalfWidth", grid));
        rotate.Bind(RotateTransform.CenterYProperty, AnchoredBinding("HalfHeight", grid));
        grid.RenderTransform = rotate;

        // The 2-pixel border is pulled out by a -2 margin, so it draws just outside the item's
        // edges instead of covering its content.
        var frame = new Border
        {
            Classes = { "sel-frame" },
            BorderBrush = (IBrush?)this.FindResource("SelectionFrameBrush"),
            BorderThickness = new Thickness(2),
            Margin = new Thickness(-2)
        };
        frame.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowSelectionRectangle"));
        grid.Children.Add(frame);

        // The negative top margin equals the stem's height, so the stem rises from the top-centre
        // edge to exactly SelStemLength above it.
        var stem = new Border
        {
            Classes = { "sel-stem", "h-c", "v-t" },
            Width = 2,
            Height = SelStemLength,
            Background = (IBrush?)this.FindResource("SelectionFrameBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -SelStemLength, 0, 0)
        };
        BindHiddenWhenHorizontalOnly(stem);
        grid.Children.Add(stem);

        // Each handle is 9 wide, so a 4.5 offset centres it on its edge or corner. Only the four
        // corners pass true and disappear in horizontal-only mode, while the four edge midpoints
        // stay visible.
        grid.Children.Add(CreateSelectionHandle("h-l", "v-t", HorizontalAlignment.Left, VerticalAlignment.Top, new Thickness(-4.5, -4.5, 0, 0), true));
        grid.Children.Add(CreateSelectionHandle("h-c", "v-t", HorizontalAlignment.Center, VerticalAlignment.Top, new Thickness(0, -4.5, 0, 0), false));
        grid.Children.Add(CreateSelectionHandle("h-r", "v-t", HorizontalAlignment.Right, VerticalAlignment.Top, new Thickness(0, -4.5, -4.5, 0), true));
        grid.Children.Add(CreateSelectionHandle("h-l", "v-c", HorizontalAlignment.Left, VerticalAlignment.Center, new Thickness(-4.5, 0, 0, 0), false));
        grid.Children.Add(CreateSelectionHandle("h-r", "v-c", HorizontalAlignment.Right, VerticalAlignment.Center, new Thickness(0, 0, -4.5, 0), false));
        grid.Children.Add(CreateSelectionHandle("h-l", "v-b", HorizontalAlignment.Left, VerticalAlignment.Bottom, new Thickness(-4.5, 0, 0, -4.5), true));
        grid.Children.Add(CreateSelectionHandle("h-c", "v-b", HorizontalAlignment.Center, VerticalAlignment.Bottom, new Thickness(0, 0, 0, -4.5), false));
        grid.Children.Add(CreateSelectionHandle("h-r", "v-b", HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0, 0, -4.5, -4.5), true));

        // The knob sits 31 pixels above the top edge at top-centre, on the stem's line, and is
        // hidden together with the stem.
        var knob = new Border
        {
            Classes = { "sel-knob", "h-c", "v-t" },
            Width = SelKnobSize,
            Height = SelKnobSize,
            CornerRadius = new CornerRadius(5.5),
            Background = (IBrush?)this.FindResource("SelectionRotateBrush"),
            BorderBrush = (IBrush?)this.FindResource("SelectionKnobRingBrush"),
            BorderThickness = new Thickness(1.5),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -31, 0, 0)
        };
        BindHiddenWhenHorizontalOnly(knob);
        grid.Children.Add(knob);

        // The canvas and the badge both skip hit testing, so pointer input passes through them to
        // the handles and the item beneath.
        var badgeCanvas = new Canvas
        {
            ClipToBounds = false,
            IsHitTestVisible = false
        };
        var badge = new Border
        {
            Classes = { "sel-badge" },
            Background = (IBrush?)this.FindResource("SelectionBadgeBrush"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 1, 6, 1),
            IsHitTestVisible = false
        };
        // The badge's visibility and text follow ShowSizeBadge and SizeAngleText, independent of
        // the frame's border.
        badge.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowSizeBadge"));
        var badgeText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(Colors.White)
        };
        badgeText.Bind(TextBlock.TextProperty, new ReflectionBinding("SizeAngleText"));
        badge.Child = badgeText;
        badgeCanvas.Children.Add(badge);
        grid.Children.Add(badgeCanvas);

        return grid;
    }

    /// <summary>
    /// The horizontal and vertical class pair lets styles target a handle by its position,
    /// alongside the shared sel-handle class.
    /// </summary>
    private Border CreateSelectionHandle(string horizontalClass, string verticalClass, HorizontalAlignment horizontal, VerticalAlignment vertical, Thickness margin, bool hideWhenHorizontalOnly)
    {
        var handle = new Border
        {
            Classes = { "sel-handle", horizontalClass, verticalClass },
            Width = 9,
            Height = 9,
            CornerRadius = new CornerRadius(LineGlowWidth, LineGlowWidth, LineGlowWidth, LineGlowWidth),
            Background = (IBrush?)this.FindResource("SelectionHandleFillBrush"),
            BorderBrush = (IBrush?)this.FindResource("SelectionHandleStrokeBrush"),
            BorderThickness = new Thickness(1.5),
            HorizontalAlignment = horizontal,
            VerticalAlignment = vertical,
            Margin = margin
        };
        if (hideWhenHorizontalOnly)
        {
            BindHiddenWhenHorizontalOnly(handle);
        }
        return handle;
    }

    private void BindHiddenWhenHorizontalOnly(Control control)
    {
        // Through InverseBoolConverter, the control is visible exactly when HorizontalResizeOnly
        // is false.
        control.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HorizontalResizeOnly")
        {
            Converter = (IValueConverter?)this.FindResource("InverseBoolConverter")
        });
    }
}
