/*
 * Builds, entirely in code, the card that shows one label in the labels view, and wires its
 * controls to event handlers on the same view. A bordered card holds a grid: a stacked column with
 * thumbnail, name or rename box, and size and modified texts, with a "more" button laid over it
 * that opens a menu of label actions. Each card's DataContext is its label item, so plain bindings
 * read item properties. ViewModelBinding reaches the hosting view's DataContext for shared sizing.
 * Menu headers come from localization keys through SetLocalizedHeader, which needs the caller's
 * service provider.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using BelreLia.Abp.Localization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Material.Icons;
using Material.Icons.Avalonia;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Http.Client;
using ZXing;
using ZXing.Common;

namespace BelreLia.Views;

public partial class MyLabelsView : UserControl
{
    /// <summary>
    /// Icon kinds are numeric casts of MaterialIconKind; the first is drawn in the thumbnail, the
    /// second on the menu button.
    /// </summary>
    private const MaterialIconKind FolderCardIconKind = (MaterialIconKind)6598;
    private const MaterialIconKind CardMoreIconKind = (MaterialIconKind)2518;

    /// <summary>
    /// Prefixes the path with "DataContext." and resolves it from the nearest ancestor UserControl,
    /// so "TileWidth" reads the view's DataContext.TileWidth instead of a property on the card's
    /// label item.
    /// </summary>
    private static ReflectionBinding ViewModelBinding(string path) =>
        new ReflectionBinding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

    private static void SetLocalizedHeader(MenuItem item, string key, IServiceProvider serviceProvider)
    {
        // The localization extension can yield either a binding or a ready value, and both cases
        // are handled below.
        object value = new LExtension(key).ProvideValue(serviceProvider);
        // A binding is attached so the header follows its source; any other value is set once as
        // the header.
        if (value is BindingBase binding)
            item.Bind(MenuItem.HeaderProperty, binding);
        else
            item.Header = value;
    }

    /// <summary>
    /// Builds one label card in code. Plain ReflectionBindings resolve against the card's own
    /// DataContext (the label item), and ViewModelBinding ones against the hosting view.
    /// </summary>
    private Control BuildLabelCard(IServiceProvider serviceProvider)
    {
        var card = new Border();
        card.Classes.Add("cloud-card");
        // Toggles the "selected" style class from the item's IsCardSelected.
        card.BindClass("selected", new ReflectionBinding("IsCardSelected"), null);
        // Width comes from the view model, so every card shares one tile width.
        card.Bind(Layoutable.WidthProperty, ViewModelBinding("TileWidth"));

        var grid = new Grid();
        card.Child = grid;

        var content = new StackPanel { Spacing = 10 };
        grid.Children.Add(content);

        var thumb = new Border();
        content.Children.Add(thumb);
        thumb.Classes.Add("cloud-thumb");
        thumb.Child = new MaterialIcon
        {
            Kind = FolderCardIconKind,
            Width = 34,
            Height = 34,
            Foreground = new ImmutableSolidColorBrush(0xFF424242),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var nameText = new TextBlock();
        content.Children.Add(nameText);
        nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        nameText.Bind(TextBlock.FontSizeProperty, ViewModelBinding("CardTitleFontSize"));
        nameText.FontWeight = FontWeight.SemiBold;
        nameText.Foreground = new ImmutableSolidColorBrush(0xFF424242);
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        // The "!" negation makes the name text and the rename box mutually exclusive: exactly one
        // shows, depending on IsRenaming.
        nameText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsRenaming"));

        var renameBox = new TextBox();
        content.Children.Add(renameBox);
        // TwoWay writes typed text back to the item's RenameText. The key and focus-loss handlers
        // on the view then react to the edit.
        renameBox.Bind(TextBox.TextProperty, new ReflectionBinding("RenameText") { Mode = BindingMode.TwoWay });
        renameBox.Classes.Add("rename-input");
        renameBox.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsRenaming"));
        renameBox.KeyDown += OnRenameKeyDown;
        renameBox.LostFocus += OnRenameLostFocus;

        var metaPanel = new StackPanel { Margin = new Thickness(0, -4, 0, 0) };
        content.Children.Add(metaPanel);

        var sizeText = new TextBlock();
        metaPanel.Children.Add(sizeText);
        sizeText.Bind(TextBlock.TextProperty, new ReflectionBinding("FolderSizeText"));
        sizeText.Bind(TextBlock.FontSizeProperty, ViewModelBinding("CardMetaFontSize"));
        sizeText.Foreground = new ImmutableSolidColorBrush(0x8A000000);
        sizeText.TextTrimming = TextTrimming.CharacterEllipsis;

        var modifiedText = new TextBlock();
        metaPanel.Children.Add(modifiedText);
        modifiedText.Bind(TextBlock.TextProperty, new ReflectionBinding("ModifiedText"));
        modifiedText.Bind(TextBlock.FontSizeProperty, ViewModelBinding("CardMetaFontSize"));
        modifiedText.Foreground = new ImmutableSolidColorBrush(0x8A000000);

        var moreButton = new Button();
        // Added to the grid rather than the stack, so it overlays the content in the top-right
        // corner. The -10 margins push it outward past the card's padding edge.
        grid.Children.Add(moreButton);
        moreButton.Classes.Add("card-more");
        moreButton.HorizontalAlignment = HorizontalAlignment.Right;
        moreButton.VerticalAlignment = VerticalAlignment.Top;
        moreButton.Margin = new Thickness(0, -10, -10, 0);
        // The button has both a Click handler and a Flyout, so a click runs the handler and also
        // opens the menu.
        moreButton.Click += OnCardMoreClick;

        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };

        var openItem = new MenuItem();
        menu.Items.Add(openItem);
        SetLocalizedHeader(openItem, "Labels:Open", serviceProvider);
        openItem.Click += OnOpenClick;

        var quickPrintItem = new MenuItem();
        menu.Items.Add(quickPrintItem);
        quickPrintItem.Header = "快捷打印";
        quickPrintItem.Click += OnQuickPrintClick;

        var renameItem = new MenuItem();
        menu.Items.Add(renameItem);
        SetLocalizedHeader(renameItem, "Labels:Rename", serviceProvider);
        renameItem.Click += OnRenameClick;

        var duplicateItem = new MenuItem();
        menu.Items.Add(duplicateItem);
        SetLocalizedHeader(duplicateItem, "Labels:Duplicate", serviceProvider);
        duplicateItem.Click += OnDuplicateClick;

        var deleteItem = new MenuItem();
        menu.Items.Add(deleteItem);
        SetLocalizedHeader(deleteItem, "Ui:Delete", serviceProvider);
        deleteItem.Click += OnDeleteClick;

        // Attaching the menu as the button's Flyout makes it open from the button, aligned to the
        // button's bottom-right edge.
        moreButton.Flyout = menu;
        moreButton.Content = new MaterialIcon
        {
            Kind = CardMoreIconKind,
            Width = 18,
            Height = 18
        };

        return card;
    }
}
