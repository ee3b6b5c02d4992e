/*
 * Builds in code the visuals for navigation entries: each item becomes a button holding an icon, a
 * name and a count in a three-column grid, bound by reflection to the item's IsSelected, Name and
 * CountText. Clicks on all buttons go to OnNavItemClick. A second template lays the items out in a
 * horizontal wrap panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using System.Linq;

namespace BelreLia.Views;

public partial class MyLabelsView : UserControl
{
    /// <summary>
    /// Both template arguments are ignored, so the bindings resolve against the DataContext given
    /// to each button; any item with these property names works, and a missing name fails only at
    /// runtime.
    /// </summary>
    private FuncDataTemplate<object> CreateNavItemTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button();
            button.Classes.Add("nav-item");
            // The "active" class follows IsSelected, so styles can mark the selected entry.
            button.BindClass("active", new ReflectionBinding("IsSelected"), null);
            // One handler is shared by every generated button.
            button.Click += OnNavItemClick;

            // The icon and count take their natural width and the name fills the rest, so a long
            // name is squeezed rather than pushing the count out.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            button.Content = grid;

            var icon = new MaterialIcon
            {
                Kind = (MaterialIconKind)3192,
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 26, 0)
            };
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            grid.Children.Add(name);

            var count = new TextBlock
            {
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0x8A000000u),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(count, 2);
            count.Bind(TextBlock.TextProperty, new ReflectionBinding("CountText"));
            grid.Children.Add(count);

            return button;
        });

    /// <summary>
    /// Items flow left to right and wrap onto new rows when the width runs out.
    /// </summary>
    private static FuncTemplate<Panel?> CreateItemsPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
}
