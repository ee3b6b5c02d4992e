/*
 * A modal font picker that lists local fonts, filters them by search text and resolves a task with
 * the chosen font or null. ShowAsync opens the overlay and returns the pending task. SetFonts
 * loads the list and enables the search and selection handlers. Picking an item completes the task
 * and closes the dialog, and any other close resolves null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BelreLia.Services.Fonts;
using BelreLia.Abp.Localization;

namespace BelreLia.Controls;

/// <summary>
/// 本机字体选择器：按 DisplayText 搜索过滤。
/// 返回选中的 LocalFontInfo，取消返回 null。
/// </summary>
public partial class LocalFontPickerControl : UserControl
{
    /// <summary>
    /// Only the first result sticks, so each instance resolves once.
    /// </summary>
    private readonly TaskCompletionSource<LocalFontInfo?> _tcs = new();
    private readonly ObservableCollection<LocalFontInfo> _items = new();
    private IReadOnlyList<LocalFontInfo> _all = System.Array.Empty<LocalFontInfo>();
    /// <summary>
    /// Stays false until SetFonts runs, so search and selection events before then do nothing.
    /// </summary>
    private bool _ready;

    public LocalFontPickerControl()
    {
        InitializeComponent();
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
            Classes.Add("mobile");
        FontList.ItemsSource = _items;
    }

    public void SetState(string message)
    {
        FontList.IsVisible = false;
        StateBlock.Text = message;
        // A blank message hides the state text as well, leaving both list and message hidden.
        StateBlock.IsVisible = !string.IsNullOrWhiteSpace(message);
    }

    public void SetFonts(IReadOnlyList<LocalFontInfo> fonts)
    {
        _all = fonts ?? System.Array.Empty<LocalFontInfo>();
        _ready = true;
        // Reapplies any query typed before the fonts arrived.
        ApplyFilter(SearchBox.Text ?? string.Empty);
    }

    /// <summary>
    /// 弹起模态，取消回 null。
    /// </summary>
    public Task<LocalFontInfo?> ShowAsync(TopLevel host)
    {
        // With no host, nothing is shown and the task is already resolved with null.
        if (host is null)
            return Task.FromResult<LocalFontInfo?>(null);

        // When the overlay finishes, null is set; if Close already stored a font, this
        // TrySetResult is ignored.
        DialogHost.ShowOverlayAsync(
            host,
            this,
            Loc.T("Msg:LocalFontTitle"),
            true,
            false,
            true,
            true,
            560,
            560,
            true,
            true,
            false,
            8,
            new Thickness(32)
        ).ContinueWith(_ => _tcs.TrySetResult(null), TaskScheduler.Default);
        return _tcs.Task;
    }

    private void OnSearchChanged(object? sender, TextChangedEventArgs e)
    {
        if (_ready) ApplyFilter(SearchBox.Text ?? string.Empty);
    }

    /// <summary>Case-insensitive substring over DisplayText.</summary>
    private void ApplyFilter(string query)
    {
        // " sans " becomes "sans", matching any DisplayText containing it in any case; an empty
        // query keeps every font.
        string q = (query ?? string.Empty).Trim();
        IReadOnlyList<LocalFontInfo> next = q.Length == 0
            ? _all
            : _all.Where(f => f.DisplayText.Contains(q, System.StringComparison.OrdinalIgnoreCase)).ToList();

        // 先取消选中，再替换列表。
        FontList.SelectedItem = null;
        _items.Clear();
        foreach (var f in next) _items.Add(f);

        // Zero matches, including an empty font list, hides the list and shows the localized empty
        // message.
        bool hasData = next.Count > 0;
        FontList.IsVisible = hasData;
        bool empty = !hasData;
        StateBlock.Text = empty ? Loc.T("Msg:LocalFontEmpty") : string.Empty;
        StateBlock.IsVisible = empty;
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        // Covers the null selection set while filtering, so refiltering never closes the dialog.
        if (FontList.SelectedItem is not LocalFontInfo f) return;
        // 选中即提交，无需额外“应用”按钮
        Close(f);
    }

    private void Close(LocalFontInfo? result)
    {
        if (!_tcs.Task.IsCompleted) _tcs.TrySetResult(result);
        DialogHost.CloseDialog(this);
    }
}
