/*
 * Builds Avalonia overlay template pieces in code: a non-clipping items canvas, a delete-handle
 * layer and a title/detail row. The delete layer and the row take their size and text from
 * bindings on the data context: Width, Height, Title and Detail. Pressing the delete handle is
 * routed to OnDeleteElementPointerPressed.
 */
using System;
using System.Net.Http;
using BelreLia.Abp.Localization;
using BelreLia.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    private static Canvas BuildOverlayItemsPanel()
    {
        var canvas = new Canvas();
        // Template priority outranks ordinary style setters, but a local value can still override
        // it.
        canvas.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
        return canvas;
    }

    private Canvas BuildDeleteHandleLayer(IServiceProvider serviceProvider)
    {
        var canvas = new Canvas();
        // Binding to the data context's Width and Height makes the layer match the item's size;
        // with ClipToBounds off, children may extend past its edges.
        canvas.Bind(WidthProperty, new Binding("Width"));
        canvas.Bind(HeightProperty, new Binding("Height"));
        canvas.ClipToBounds = false;

        var deleteHandle = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            Background = new ImmutableSolidColorBrush(0xFFE5484D),
            BorderBrush = new ImmutableSolidColorBrush(0xFFFFFFFF),
            BorderThickness = new Thickness(1.5),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The sel-delete class gives styles a selector for this handle, since it gets no Canvas
        // position here.
        deleteHandle.Classes.Add("sel-delete");
        deleteHandle.PointerPressed += OnDeleteElementPointerPressed;
        // The localized tooltip is resolved once, when the layer is built, using the given service
        // provider.
        ToolTip.SetTip(deleteHandle, new LExtension("Ui:Delete").ProvideValue(serviceProvider));
        // The 14x14 icon is centered inside the 24x24 round border.
        deleteHandle.Child = new PathIcon
        {
            Width = 14,
            Height = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            Data = Geometry.Parse("M6,19c0,1.1 0.9,2 2,2h8c1.1,0 2,-0.9 2,-2V7H6v12zM19,4h-3.5l-1,-1h-5l-1,1H5v2h14V4z"),
        };
        canvas.Children.Add(deleteHandle);

        return canvas;
    }

    private Grid BuildTitleDetailRow()
    {
        // Auto gives the title its natural width, and the detail fills whatever remains.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
        };

        var title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        Grid.SetColumn(title, 0);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(title);

        // Long detail text is cut off with an ellipsis to stay within its star column.
        var detail = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0x8A000000),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(detail, 1);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        grid.Children.Add(detail);

        return grid;
    }
}
