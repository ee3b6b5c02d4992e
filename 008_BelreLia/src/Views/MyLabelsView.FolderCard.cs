/*
 * Builds in code the visual tree for one folder tile: a card whose style classes and texts bind by
 * reflection to the item's data context, and whose width and font sizes bind to the enclosing
 * UserControl's data context. An icon, a title that swaps with an inline rename box, and a
 * subtitle are stacked under an overlaid "more" button. That button's flyout items get localized
 * headers from a markup extension evaluated outside XAML.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BelreLia.Abp.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace BelreLia.Views;

public partial class MyLabelsView : UserControl
{
    private Border BuildFolderCard()
    {
        var card = new Border
        {
            Padding = new Thickness(0)
        };
        card.Classes.Add("cloud-card");
        // These classes switch with the item's drag and selection flags, so styles keyed on them
        // react without any handlers here.
        card.BindClass("drop", new ReflectionBinding("IsDropTarget"), null);
        card.BindClass("sort-target", new ReflectionBinding("IsSortTarget"), null);
        card.BindClass("selected", new ReflectionBinding("IsCardSelected"), null);
        // Width comes from TileWidth on the view's data context, not the item's, so all cards
        // share one width.
        card.Bind(Layoutable.WidthProperty, new ReflectionBinding("$parent[UserControl].DataContext.TileWidth"));

        var hitArea = new Border();
        hitArea.Classes.Add("tile-hit");
        card.Child = hitArea;

        // A grid is used so the more button can sit in the same cell over the content; its
        // negative margins push it toward the top-right corner.
        var grid = new Grid();
        hitArea.Child = grid;

        var content = new StackPanel
        {
            Spacing = 10
        };
        grid.Children.Add(content);

        var thumb = new Border();
        thumb.Classes.Add("cloud-thumb");
        content.Children.Add(thumb);
        thumb.Child = new MaterialIcon
        {
            Kind = MaterialIconKind.Folder,
            Width = 34,
            Height = 34,
            Foreground = new ImmutableSolidColorBrush(0xFF594AE2),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var texts = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0)
        };
        content.Children.Add(texts);

        var title = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            Foreground = new ImmutableSolidColorBrush(0xFF424242),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        texts.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        title.Bind(TextBlock.FontSizeProperty, new ReflectionBinding("$parent[UserControl].DataContext.CardTitleFontSize"));
        // The title and the rename box bind to opposite values of IsRenaming, so only one shows at
        // a time; the more button also hides while renaming.
        title.Bind(IsVisibleProperty, new ReflectionBinding("!IsRenaming"));

        var renameBox = new TextBox();
        texts.Children.Add(renameBox);
        // TwoWay writes edits back to RenameText; the key-down and lost-focus handlers decide when
        // renaming ends.
        renameBox.Bind(TextBox.TextProperty, new ReflectionBinding("RenameText") { Mode = BindingMode.TwoWay });
        renameBox.Classes.Add("rename-input");
        renameBox.Bind(IsVisibleProperty, new ReflectionBinding("IsRenaming"));
        renameBox.AddHandler(InputElement.KeyDownEvent, OnFolderRenameKeyDown);
        renameBox.AddHandler(InputElement.LostFocusEvent, OnFolderRenameLostFocus);

        var subtitle = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0x8A000000)
        };
        texts.Children.Add(subtitle);
        subtitle.Bind(TextBlock.TextProperty, new ReflectionBinding("CardSubtitle"));
        subtitle.Bind(TextBlock.FontSizeProperty, new ReflectionBinding("$parent[UserControl].DataContext.CardMetaFontSize"));

        var moreButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -10, -10, 0)
        };
        grid.Children.Add(moreButton);
        moreButton.Classes.Add("card-more");
        moreButton.Bind(IsVisibleProperty, new ReflectionBinding("!IsRenaming"));
        moreButton.Click += OnCardMoreClick;

        var menu = new MenuFlyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight
        };
        menu.Items.Add(CreateFolderMenuItem("Labels:Open", OnFolderOpenClick));
        menu.Items.Add(CreateFolderMenuItem("Labels:Rename", OnFolderRenameClick));
        menu.Items.Add(CreateFolderMenuItem("Ui:Delete", OnFolderDeleteClick));
        moreButton.Flyout = menu;

        moreButton.Content = new MaterialIcon
        {
            Kind = MaterialIconKind.DotsHorizontal,
            Width = 18,
            Height = 18
        };

        // Bindings that start with $parent[UserControl] resolve only once the card is attached
        // beneath the UserControl.
        return card;
    }

    private static MenuItem CreateFolderMenuItem(string key, EventHandler<RoutedEventArgs> onClick)
    {
        var item = new MenuItem();
        // The extension can return either a binding or a plain value; a binding has to be attached
        // with Bind, because assigning it to Header would show the binding object itself.
        object header = new LExtension(key).ProvideValue(new HeaderValueTarget(item));
        if (header is BindingBase binding)
        {
            item.Bind(MenuItem.HeaderProperty, binding);
        }
        else
        {
            item.Header = header;
        }
        item.Click += onClick;
        return item;
    }

    /// <summary>
    /// A minimal provider passed to ProvideValue: it returns itself for any service type it
    /// implements, such as IProvideValueTarget, and null for every other type.
    /// </summary>
    private sealed class HeaderValueTarget : IServiceProvider, IProvideValueTarget
    {
        public HeaderValueTarget(object targetObject)
        {
            TargetObject = targetObject;
        }

        public object TargetObject { get; }

        /// <summary>
        /// Names Header as the property being filled, together with the menu item as the target
        /// object.
        /// </summary>
        public object TargetProperty => MenuItem.HeaderProperty;

        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
