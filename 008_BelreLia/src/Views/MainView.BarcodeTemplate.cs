/*
 * Builds in code the visual tree for a barcode element on the canvas: a transparent frame that
 * rotates about its center and holds a grid stacking a hover layer, a border control, the barcode
 * with its caption, an inline editor and an edit frame. Nearly every property is bound by name to
 * the item's data context, so that context must expose those names. The barcode shows while
 * IsEditing is false, and the editor and edit frame show while it is true. Edited text goes to the
 * enclosing UserControl's view model, and key and focus-loss events go to the owning MainView.
 */
using System;
using Avalonia;
using Volo.Abp.ExceptionHandling;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using BelreLia.Controls;
using BelreLia.Models;
using BelreLia.Services;
using BelreLia.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using System.Net.Http.Headers;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using Material.Icons.Avalonia;
using Material.Icons;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    private partial class CanvasItemTemplates
    {
        /// <summary>
        /// The provider must supply an IRootObjectProvider whose root is a MainView, or the cast on
        /// the next line throws.
        /// </summary>
        public static object BuildBarcodeItem(IServiceProvider p)
        {
            // The root MainView is needed later for the editor's event handlers and for the
            // converter resource lookup.
            var root = (MainView)((IRootObjectProvider)p.GetService(typeof(IRootObjectProvider))!).RootObject;

            // A transparent brush, unlike no background, makes the whole frame hit-testable for
            // pointer input.
            var frame = new Avalonia.Controls.Border
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                RenderTransformOrigin = new RelativePoint(0.0, 0.0, RelativeUnit.Absolute)
            };

            // Because the origin above is absolute (0,0), the center is given in pixels from the
            // top-left, so for a 200 by 80 item the binding to HalfWidth and HalfHeight rotates
            // about (100, 40).
            var rotation = new RotateTransform();
            rotation.Bind(RotateTransform.AngleProperty, AnchoredBinding("Rotation", frame));
            rotation.Bind(RotateTransform.CenterXProperty, AnchoredBinding("HalfWidth", frame));
            rotation.Bind(RotateTransform.CenterYProperty, AnchoredBinding("HalfHeight", frame));
            frame.RenderTransform = rotation;

            var panel = new Grid();
            frame.Child = panel;
            // The frame has no size of its own and takes its size from this grid.
            panel.Bind(Layoutable.WidthProperty, new ReflectionBinding("Width"));
            panel.Bind(Layoutable.HeightProperty, new ReflectionBinding("Height"));

            var hoverLayer = new Avalonia.Controls.Border();
            panel.Children.Add(hoverLayer);
            hoverLayer.Classes.Add("hover-layer");
            hoverLayer.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            hoverLayer.Bind(Layoutable.MarginProperty, new ReflectionBinding("HoverFrameMargin"));

            // Children added later draw on top of earlier ones.
            var borderControl = new ElementBorderControl();
            panel.Children.Add(borderControl);
            borderControl.Bind(ElementBorderControl.BorderProperty, new ReflectionBinding("Border"));

            var barcodeBorder = new Avalonia.Controls.Border();
            panel.Children.Add(barcodeBorder);
            barcodeBorder.Classes.Add("barcode-border");
            // Clipping here and on the inner grid keeps a stretched image or long caption inside
            // the element's bounds.
            barcodeBorder.ClipToBounds = true;
            barcodeBorder.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsEditing"));

            var barcodeGrid = new Grid();
            barcodeBorder.Child = barcodeGrid;
            barcodeGrid.ClipToBounds = true;
            // The image always sits in the star row 1, and BarcodeTextRow moves the caption into
            // row 0 above it or row 2 below it.
            barcodeGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.0, GridUnitType.Auto) });
            barcodeGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });
            barcodeGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.0, GridUnitType.Auto) });

            var barcodeImage = new Avalonia.Controls.Image();
            barcodeGrid.Children.Add(barcodeImage);
            Grid.SetRow(barcodeImage, 1);
            barcodeImage.Bind(Avalonia.Controls.Image.SourceProperty, new ReflectionBinding("BarcodeImage"));
            // Fill ignores the image's aspect ratio so the bars cover the whole middle row.
            barcodeImage.Stretch = Stretch.Fill;

            var barcodeText = new TextBlock();
            barcodeGrid.Children.Add(barcodeText);
            barcodeText.Bind(Grid.RowProperty, new ReflectionBinding("BarcodeTextRow"));
            barcodeText.Classes.Add("barcode-text");
            barcodeText.VerticalAlignment = VerticalAlignment.Top;
            barcodeText.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayValue"));
            barcodeText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowText"));
            barcodeText.Bind(TextBlock.FontFamilyProperty, new ReflectionBinding("TextFontFamilyValue"));
            barcodeText.Bind(TextBlock.FontSizeProperty, new ReflectionBinding("TextFontSize"));
            barcodeText.Bind(TextBlock.FontWeightProperty, new ReflectionBinding("TextFontWeightValue"));
            barcodeText.Bind(Layoutable.MarginProperty, new ReflectionBinding("BarcodeTextMargin"));
            barcodeText.Bind(TextBlock.TextAlignmentProperty, new ReflectionBinding("TextAlignment"));
            barcodeText.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("BarColorBrush"));
            // Text too long for the width ends in an ellipsis instead of wrapping.
            barcodeText.TextTrimming = TextTrimming.CharacterEllipsis;

            var editor = new TextBox();
            panel.Children.Add(editor);
            editor.Classes.Add("inline-edit");
            // The text comes from the view model of the nearest UserControl in the logical tree,
            // not from the item, and is written back on every keystroke.
            editor.Bind(TextBox.TextProperty, new ReflectionBinding("DataContext.ElementContentEditorText")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                    Tree = TreeType.Logical
                },
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            editor.Bind(TemplatedControl.FontSizeProperty, new ReflectionBinding("InlineEditFontSize"));
            editor.Bind(TemplatedControl.FontFamilyProperty, new ReflectionBinding("TextFontFamilyValue"));
            editor.TextAlignment = TextAlignment.Center;
            editor.Bind(TemplatedControl.ForegroundProperty, new ReflectionBinding("BarColorBrush"));
            editor.TextWrapping = TextWrapping.Wrap;
            // Disabling the horizontal scrollbar together with wrapping keeps long input wrapping
            // inside the element's width.
            ScrollViewer.SetHorizontalScrollBarVisibility(editor, ScrollBarVisibility.Disabled);
            editor.VerticalContentAlignment = VerticalAlignment.Center;
            editor.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsEditing"));
            // Listening on both Direct and Bubble lets the handler see events raised on the editor
            // itself and events that bubble up from its inner parts.
            editor.AddHandler(InputElement.KeyDownEvent, root.OnInlineEditKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            editor.AddHandler(InputElement.LostFocusEvent, root.OnInlineEditLostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var editFrame = new Avalonia.Controls.Border();
            panel.Children.Add(editFrame);
            editFrame.Classes.Add("edit-frame");
            // The thickness follows the view model's ZoomLevel through the CellFrameThickness
            // converter. If that resource is missing or is not a converter, the cast gives null
            // and the raw ZoomLevel is bound.
            editFrame.Bind(Avalonia.Controls.Border.BorderThicknessProperty, new ReflectionBinding("DataContext.ZoomLevel")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                    Tree = TreeType.Logical
                },
                Converter = root.FindResource("CellFrameThickness") as IValueConverter
            });
            editFrame.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsEditing"));

            // The outer frame is the template's root, so rotation and hit-testing apply to
            // everything inside it.
            return frame;
        }
    }
}
