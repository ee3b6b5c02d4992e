/*
 * Builds, in code, the visual tree for one template card: a bordered tile holding a tappable
 * thumbnail area, a name line, a meta line, an error line and an apply button. Item values such as
 * Name, Thumbnail and IsApplying bind by reflection to the card's own DataContext. Sizes and font
 * sizes come through ParentContextBinding from the DataContext of the nearest UserControl
 * ancestor, so those bindings resolve only once the card sits inside one. Double taps, thumbnail
 * taps and apply clicks go to the class's OnCardDoubleTapped, OnThumbnailTapped and OnApplyClick
 * handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using BelreLia.Abp.Localization;

namespace BelreLia.Views;

public partial class TemplateLibraryView : UserControl
{
    private const MaterialIconKind NoThumbnailIconKind = (MaterialIconKind)3949;
    private const MaterialIconKind PendingIconKind = (MaterialIconKind)6780;
    private const MaterialIconKind ApplyIconKind = (MaterialIconKind)5348;

    /// <summary>
    /// Direct plus Bubble lets a handler fire both when its own element raises the event and when a
    /// child's event bubbles up to it; the tunnel phase is not included.
    /// </summary>
    private const RoutingStrategies HandlerRouting = RoutingStrategies.Direct | RoutingStrategies.Bubble;

    /// <summary>
    /// Prefixing the path with "DataContext." makes the binding read from the ancestor's view model
    /// rather than the card's item, so "TileWidth" becomes "DataContext.TileWidth" on the nearest
    /// UserControl.
    /// </summary>
    private static ReflectionBinding ParentContextBinding(string property) =>
        new ReflectionBinding("DataContext." + property)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };

    /// <summary>
    /// The serviceProvider is only used for the localized apply label, and the null-forgiving
    /// operator passes even a null provider through to ProvideValue.
    /// </summary>
    private Control BuildTemplateCard(IServiceProvider? serviceProvider)
    {
        var card = new Border();
        card.Classes.Add("cloud-card");
        // The "selected" style class is added while IsCardSelected is true and removed when it is
        // false.
        card.BindClass("selected", new ReflectionBinding("IsCardSelected"), null);
        card.Bind(Layoutable.WidthProperty, ParentContextBinding("TileWidth"));
        card.AddHandler(InputElement.DoubleTappedEvent, OnCardDoubleTapped, HandlerRouting);

        var content = new StackPanel { Spacing = 6 };
        card.Child = content;

        var thumbnailFrame = new Border
        {
            Height = 72,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        thumbnailFrame.Classes.Add("cloud-thumb-paper");
        thumbnailFrame.AddHandler(InputElement.TappedEvent, OnThumbnailTapped, HandlerRouting);
        content.Children.Add(thumbnailFrame);

        // A Panel puts all its children in one cell, so the image and both icons overlap, with
        // later children drawn on top.
        var thumbnailPanel = new Panel();
        thumbnailFrame.Child = thumbnailPanel;

        var thumbnail = new Image
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(3)
        };
        thumbnail.Bind(Image.SourceProperty, new ReflectionBinding("Thumbnail"));
        thumbnailPanel.Children.Add(thumbnail);

        var placeholderIcon = new MaterialIcon
        {
            Kind = NoThumbnailIconKind,
            Width = 26,
            Height = 26,
            Foreground = new ImmutableSolidColorBrush(0xFFBDBDBD),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The "!" prefix negates the bound value, so this icon shows only when HasThumbnail is
        // false.
        placeholderIcon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!HasThumbnail"));
        thumbnailPanel.Children.Add(placeholderIcon);

        var pendingIcon = new MaterialIcon
        {
            Kind = PendingIconKind,
            Width = 20,
            Height = 20,
            Foreground = new ImmutableSolidColorBrush(0xFFBDBDBD),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // This binding is independent of the placeholder's, so both icons can be visible at once
        // when there is no thumbnail and IsThumbnailPending is true.
        pendingIcon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsThumbnailPending"));
        thumbnailPanel.Children.Add(pendingIcon);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFF424242),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        title.Bind(TextBlock.FontSizeProperty, ParentContextBinding("CardTitleFontSize"));
        content.Children.Add(title);

        var meta = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0x8A000000),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        meta.Bind(TextBlock.TextProperty, new ReflectionBinding("MetaText"));
        meta.Bind(TextBlock.FontSizeProperty, ParentContextBinding("CardMetaFontSize"));
        content.Children.Add(meta);

        var error = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFFD32F2F),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        error.Bind(TextBlock.TextProperty, new ReflectionBinding("ThumbnailError"));
        // With IsNotNullOrEmpty, both a null and an empty ThumbnailError hide the line, so it
        // takes no space in the StackPanel.
        error.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ThumbnailError")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        content.Children.Add(error);

        var applyButton = new Button();
        applyButton.Classes.Add("apply-btn");
        applyButton.AddHandler(Button.ClickEvent, OnApplyClick, HandlerRouting);
        // The button is disabled while IsApplying is true, so it cannot be clicked again until
        // that flag clears.
        applyButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("!IsApplying"));
        content.Children.Add(applyButton);

        var applyContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        applyButton.Content = applyContent;

        applyContent.Children.Add(new MaterialIcon
        {
            Kind = ApplyIconKind,
            Width = 14,
            Height = 14,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
        });

        var applyLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        // ProvideValue may return either a binding or a plain value, so both cases are handled
        // below; a null result leaves the label's text null.
        var applyText = new LExtension("Template:UseTemplate").ProvideValue(serviceProvider!);
        if (applyText is BindingBase applyTextBinding)
        {
            applyLabel.Bind(TextBlock.TextProperty, applyTextBinding);
        }
        else
        {
            applyLabel.Text = applyText?.ToString();
        }
        applyContent.Children.Add(applyLabel);

        // Only the outer Border is returned; every other control is reachable solely as a
        // descendant of it.
        return card;
    }
}
