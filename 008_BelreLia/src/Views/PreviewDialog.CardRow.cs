/*
 * Builds, in code, one card row for the preview list, binding by name to a data item's IsCurrent,
 * IsSelected, Name and SizeText. Clicks on the check box go to OnCardCheckClick, and pointer
 * releases on the name area go to OnCardRowTapped.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BelreLia.Views;

/// <summary>预览弹窗：图片卡片网格 + 关闭，无任何"保存"行为。</summary>
public partial class PreviewDialog : UserControl
{
    private Control BuildCardRow()
    {
        var row = new Border();
        row.Classes.Add("card-row");
        // Adds the "current" style class to the row while IsCurrent is true, and removes it while
        // it is false.
        row.BindClass("current", new ReflectionBinding("IsCurrent"), null);

        // Three columns, left to right: the check box, the bar sized to their content, and the
        // name area taking the remaining width.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*")
        };
        row.Child = layout;

        var check = new CheckBox();
        layout.Children.Add(check);
        check.Classes.Add("card-check");
        check.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsSelected"));
        check.VerticalAlignment = VerticalAlignment.Center;
        // Direct plus Bubble lets the handler see a Click raised on the check box itself.
        check.AddHandler(Button.ClickEvent, OnCardCheckClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var currentBar = new Border();
        layout.Children.Add(currentBar);
        Grid.SetColumn(currentBar, 1);
        currentBar.Classes.Add("card-current-bar");
        currentBar.Width = 3;
        currentBar.Height = 14;
        currentBar.CornerRadius = new CornerRadius(2);
        currentBar.Margin = new Thickness(2, 0, 6, 0);
        currentBar.VerticalAlignment = VerticalAlignment.Center;

        var content = new Grid();
        layout.Children.Add(content);
        Grid.SetColumn(content, 2);
        content.ColumnDefinitions = new ColumnDefinitions("*,Auto");
        // A zero-alpha brush is invisible but makes the whole grid hit-testable, so releases on
        // empty space between the two texts still reach the handler.
        content.Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFF));
        content.Margin = new Thickness(0, 0, 2, 0);
        content.AddHandler(InputElement.PointerReleasedEvent, OnCardRowTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var nameText = new TextBlock();
        content.Children.Add(nameText);
        nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        nameText.Classes.Add("card-name");
        nameText.FontSize = 12.5;
        nameText.VerticalAlignment = VerticalAlignment.Center;
        // The name column is star-sized while the size column is Auto, so long names get an
        // ellipsis and the size stays fully visible.
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;

        var sizeText = new TextBlock();
        content.Children.Add(sizeText);
        Grid.SetColumn(sizeText, 1);
        sizeText.Bind(TextBlock.TextProperty, new ReflectionBinding("SizeText"));
        sizeText.FontSize = 12;
        sizeText.Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF424242));
        sizeText.Margin = new Thickness(8, 0, 0, 0);
        sizeText.VerticalAlignment = VerticalAlignment.Center;

        return row;
    }
}
