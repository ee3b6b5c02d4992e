/*
 * Replaces the ComboBox drop-down on Android and iOS windows narrower than 600 with a bottom sheet
 * drawn over the window. Install hooks each TopLevel once with a tunnel-phase press handler. On a
 * left press inside an enabled ComboBox, that handler marks the event handled and calls ShowAsync.
 * ShowAsync copies the items into a ListBox on a dimmed overlay and mirrors the selected index. A
 * new choice is written back to the ComboBox before the overlay is removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;

namespace BelreLia.Controls;

/// <summary>
/// Mobile ComboBox 替换器：手机端弹出的下拉面板改为底部滑动抽屉。
/// 仅作用于手机（Android/iOS + 宽<600），桌面/平板/浏览器保持原生 ComboBox 下拉。
/// 流程：PointerPressed 时吃掉事件（阻止原生下拉），自绘覆盖层，
/// 复用同一个 ComboBox 的 Items / ItemTemplate / SelectedIndex。
/// </summary>
internal static class MobileComboPicker
{
    public const double MobileMaxWidth = 600;

    /// <summary>
    /// TopLevels already hooked, compared by reference, so a repeated Install adds no second
    /// handler.
    /// </summary>
    private static readonly List<TopLevel> Installed = new();

    public static void Install(TopLevel? top)
    {
        if (top == null) return;
        if (Installed.Any(t => ReferenceEquals(t, top))) return;

        // 捕获阶段：ComboBox 自身的弹出动作在冒泡阶段，这里先拦截。
        top.AddHandler(
            InputElement.PointerPressedEvent,
            OnPointerPressed,
            handledEventsToo: true,
            routes: RoutingStrategies.Tunnel);

        Installed.Add(top);
    }

    /// <summary>
    /// Any platform other than Android or iOS gets false whatever its width; on those two the
    /// current client width decides on every press.
    /// </summary>
    private static bool IsMobile(TopLevel top) =>
        (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
        ? top.ClientSize.Width < MobileMaxWidth
        : false;

    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not TopLevel top) return;
        if (!e.GetCurrentPoint(top).Properties.IsLeftButtonPressed) return;
        if (!IsMobile(top)) return;

        if (e.Source is not Visual srcVisual) return;
        // A press can land on any part of the ComboBox template, so the search climbs the visual
        // tree from the source itself.
        var combo = srcVisual.FindAncestorOfType<ComboBox>(includeSelf: true);
        if (combo == null) return;
        if (!combo.IsEnabled) return;

        // 吃掉事件：原生 ComboBox 下拉不再弹出。
        e.Handled = true;

        // The task is discarded; ShowAsync completes as soon as the overlay is attached, and its
        // own event handlers close the sheet later.
        _ = ShowAsync(combo);
    }

    /// <summary>原生 ComboBoxItem / TextBlock / string 统一取显示文本，供另一种容器复用数据</summary>
    private static object ToDisplayItem(object item)
    {
        // A ComboBoxItem yields its string Content, else a TextBlock Content's Text, else
        // Content.ToString(), with empty strings for nulls; any other item, such as a plain
        // string, is returned unchanged.
        return item switch
        {
            ComboBoxItem cbi => cbi.Content as string
                ?? (cbi.Content is TextBlock tb ? (tb.Text ?? string.Empty) : cbi.Content?.ToString() ?? string.Empty),
            TextBlock tb => tb.Text ?? string.Empty,
            null => string.Empty,
            _ => item
        };
    }

    internal static Task ShowAsync(ComboBox combo)
    {
        var top = TopLevel.GetTopLevel(combo);
        if (top == null) return Task.CompletedTask;

        // 真实 Items 可能是 ComboBoxItem 也可能直接是字符串（如版本号 ComboBox）
        var raw = combo.Items.OfType<object>().ToList();
        if (raw.Count == 0) return Task.CompletedTask;
        var realItems = raw.Select(ToDisplayItem).ToList();
        // Example: items "1.0" and "2.0" come back unchanged, so itemsDiffer is false and the
        // ItemTemplate is reused; a ComboBoxItem holding "A" becomes "A", the lists differ, and
        // the template is dropped so plain text renders.
        bool itemsDiffer = raw.Count > 0 && !realItems.SequenceEqual(raw);

        var overlay = new Grid
        {
            Background = new SolidColorBrush(Color.Parse("#66000000"))
        };

        // Capped at 60% of window height but never below 220: an 800-high window gives 480, a
        // 300-high one gives 220.
        var sheet = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(16, 16, 0, 0),
            VerticalAlignment = VerticalAlignment.Bottom,
            MaxHeight = Math.Max(220, top.ClientSize.Height * 0.6),
            Padding = new Thickness(0, 0, 0, 8),
            BoxShadow = BoxShadows.Parse("0 -4 20 0 #33000000")
        };

        var list = new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 0, 0, 4),
            // Items 未被转换成显示文本时，直接复用同一个 ItemTemplate
            ItemTemplate = itemsDiffer ? null : combo.ItemTemplate
        };

        list.ItemsSource = realItems;
        // 每一条左对齐，统一缩进、行高与字号
        list.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(20, 0)),
                new Setter(Layoutable.MinHeightProperty, 48d),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.FontSizeProperty, 15d)
            }
        });

        // 顶部标题条：一行内放标题 + 取消
        var titleBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 6, 6, 6)
        };
        var titleText = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(combo.PlaceholderText) ? "请选择" : combo.PlaceholderText,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse("#424242")),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0)
        };
        var cancelBtn = new Button
        {
            Content = "取消",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(16, 8),
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.Parse("#594AE2")),
            CornerRadius = new CornerRadius(8)
        };
        Grid.SetColumn(cancelBtn, 1);
        titleBar.Children.Add(titleText);
        titleBar.Children.Add(cancelBtn);

        var contentPanel = new DockPanel();
        DockPanel.SetDock(titleBar, Dock.Top);
        contentPanel.Children.Add(titleBar);
        // Added last so the DockPanel fills the space under the title bar with the list.
        contentPanel.Children.Add(list);

        sheet.Child = contentPanel;
        overlay.Children.Add(sheet);

        // Removes the overlay from whatever Panel now holds it; once it is removed the check
        // fails, so further calls do nothing.
        void Close()
        {
            if (overlay.Parent is Panel parentPanel)
                parentPanel.Children.Remove(overlay);
        }

        cancelBtn.Click += (_, _) => Close();
        overlay.PointerPressed += (_, ev) =>
        {
            // Presses inside the sheet bubble here with another Source, so only a press on the
            // dimmed backdrop closes.
            if (ReferenceEquals(ev.Source, overlay))
                Close();
        };

        // 同步当前选中项
        list.SelectedIndex = combo.SelectedIndex;
        // The index is copied before this handler is attached, so the initial sync does not close
        // the sheet. Indexes match one to one because realItems keeps order and count.
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedIndex < 0) return;
            combo.SelectedIndex = list.SelectedIndex;
            Close();
        };

        DialogHost.Attach(top, overlay);
        return Task.CompletedTask;
    }
}
