/*
 * Builds the visual templates for the template library view in code rather than markup. Two panel
 * templates lay out item lists: a horizontal stack spaced 8 units apart for the industry chips and
 * a wrap panel for templates. Two data templates render each industry item, one as a clickable
 * chip and one as a row of icon, name and count. Their bindings use property names looked up at
 * runtime, so any item exposing those names can be shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BelreLia.Views;

public partial class TemplateLibraryView : UserControl
{
    private static ITemplate<Panel?> CreateChipPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d
        });
    }

    private IDataTemplate CreateIndustryChipTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button();
            button.Classes.Add("folder-chip");
            // The "active" class follows the item's IsSelected, letting styles mark the selected
            // chip.
            button.BindClass("active", new ReflectionBinding("IsSelected"), null!);
            // Every chip's click goes to the shared OnIndustryChipClick handler, which tells chips
            // apart by their sender.
            button.AddHandler(Button.ClickEvent, OnIndustryChipClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var text = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            text.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            button.Content = text;

            return button;
        });
    }

    private static IDataTemplate CreateIndustryRowTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            // The icon and count columns take their natural width, so the name gets whatever space
            // is left and trims with an ellipsis when it overflows.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };

            // The fixed 24-unit width keeps names aligned across rows whatever glyph each icon
            // shows.
            var icon = new TextBlock
            {
                FontSize = 15d,
                Width = 24d,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(icon, 0);
            icon.Bind(TextBlock.TextProperty, new ReflectionBinding("Icon"));
            grid.Children.Add(icon);

            var name = new TextBlock
            {
                FontSize = 14d,
                Foreground = new ImmutableSolidColorBrush(0xFF424242u),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            grid.Children.Add(name);

            var count = new TextBlock
            {
                FontSize = 12d,
                Foreground = new ImmutableSolidColorBrush(0x8A000000u),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(count, 2);
            count.Bind(TextBlock.TextProperty, new ReflectionBinding("CountText"));
            grid.Children.Add(count);

            return grid;
        });
    }

    private static ITemplate<Panel?> CreateTemplateWrapPanelTemplate()
    {
        // Template cards flow onto a new line when the row runs out of width.
        return new FuncTemplate<Panel?>(() => new WrapPanel
        {
            Orientation = Orientation.Horizontal
        });
    }
}
