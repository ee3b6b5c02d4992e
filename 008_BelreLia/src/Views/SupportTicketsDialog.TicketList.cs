/*
 * Loads the signed-in user's support ticket quota and a paged ticket list into this dialog, and
 * builds the row controls for each ticket. The first load starts when the host calls
 * OnEnterAnimationCompleted, or from a 1.5 s fallback after the control is attached; the
 * _enterLoadStarted flag means only the first of the two runs. LoadAsync shows the quota and then
 * calls ReloadListAsync, which resets the paging state, fetches the first page and keeps fetching
 * until the list can scroll. Later pages come from the scroll handler. _listVersion lets a reload
 * discard results from fetches that are still running for the old list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Hosting;
using BelreLia.Models;
using Support.Tickets;

namespace BelreLia.Views;

public partial class SupportTicketsDialog : UserControl, IOverlayPageEnter
{
    /// <summary>
    /// Each request asks for 20 rows, and SkipCount is _loadedCount, so the third request skips 40.
    /// </summary>
    private const int PageSize = 20;

    /// <summary>
    /// When the root is narrower than this, it gets the "compact" class.
    /// </summary>
    public const double CompactMaxWidth = 640;

    public const double OverlayMaxWidth = 900;
    public const double OverlayMaxHeight = 720;

    // st-row-wide 的固定列宽。
    private const string RowColumnsSpec = "112,*,104,84,96,150";

    private SupportTicketQuotaDto? _quota;
    private SupportTicketDetailDto? _detail;
    /// <summary>
    /// Rows appended so far, which is also the skip offset for the next page.
    /// </summary>
    private int _loadedCount;
    private long _totalCount;
    /// <summary>
    /// Set while a fetch is running, so scroll events and viewport filling cannot start a second
    /// overlapping fetch.
    /// </summary>
    private bool _loadingMore;
    private bool _busy;
    /// <summary>
    /// Set by whichever entry path runs first, so the initial load happens once.
    /// </summary>
    private bool _enterLoadStarted;
    /// <summary>
    /// Incremented on every reload; each fetch captures it and ignores its own result if it has
    /// changed.
    /// </summary>
    private int _listVersion;

    /// <summary>
    /// For example, 40 loaded of 45 total means more pages remain. An empty page forces the total
    /// down to the loaded count, which ends paging.
    /// </summary>
    private bool HasMore => _loadedCount < _totalCount;

    public SupportTicketsDialog()
    {
        InitializeComponent();

        var statusCombo = this.FindControl<ComboBox>("StatusCombo");
        if (statusCombo is not null)
        {
            statusCombo.ItemsSource = SupportValueOption.CreateStatusFilters();
            statusCombo.SelectedIndex = 0;
        }

        var categoryCombo = this.FindControl<ComboBox>("CategoryCombo");
        if (categoryCombo is not null)
        {
            categoryCombo.ItemsSource = SupportCategoryOption.CreateAll();
            categoryCombo.SelectedIndex = 0;
        }

        var priorityCombo = this.FindControl<ComboBox>("PriorityCombo");
        if (priorityCombo is not null)
        {
            priorityCombo.ItemsSource = SupportValueOption.CreatePriorities();
            // The priority combo starts on its second option, not the first.
            priorityCombo.SelectedIndex = 1;
        }

        var root = this.FindControl<DockPanel>("StRoot");
        if (root is not null)
        {
            // Re-evaluated on every resize. A width of 600 adds "compact" and a width of 700
            // removes it.
            root.SizeChanged += (_, e) => SetCompact(e.NewSize.Width < CompactMaxWidth);
        }

        // 滚动宿主监听与兜底回落加载。
        AttachedToVisualTree += (_, _) =>
        {
            // Runs on every attach. HookScrollHosts unsubscribes before subscribing, so attaching
            // again does not double the handlers.
            HookScrollHosts();
            FallbackLoadAsync();
        };
    }

    /// <summary>
    /// If the host never reports that the enter animation finished, this starts the load itself
    /// after 1.5 s.
    /// </summary>
    private async System.Threading.Tasks.Task FallbackLoadAsync()
    {
        if (_enterLoadStarted)
        {
            return;
        }

        await System.Threading.Tasks.Task.Delay(1500);
        OnEnterAnimationCompleted();
    }

    public void OnEnterAnimationCompleted()
    {
        if (_enterLoadStarted)
        {
            return;
        }

        // Set before the load starts, so a later call from the other entry path returns at once.
        _enterLoadStarted = true;
        _ = LoadAsync();
    }

    private void SetCompact(bool compact)
    {
        var root = this.FindControl<DockPanel>("StRoot");
        // Skips the update when the class already matches, because size events fire repeatedly.
        if (root is null || root.Classes.Contains("compact") == compact)
        {
            return;
        }

        root.Classes.Set("compact", compact);
    }

    /// <summary>
    /// A missing service stops here with an error message. A quota failure only reports an error,
    /// and the list still reloads.
    /// </summary>
    private async System.Threading.Tasks.Task LoadAsync()
    {
        var appService = ServiceLocator.TryGetService<ISupportTicketAppService>();
        if (appService is null)
        {
            SetStatus(Loc.T("Msg:PrintServerErrTicketUnavailable"), isError: true);
            return;
        }

        try
        {
            _quota = await appService.GetMyQuotaAsync();
            ShowQuota(_quota);
        }
        catch (Exception ex)
        {
            SetStatus("加载工单额度失败：" + Describe(ex), isError: true);
        }

        await ReloadListAsync();
    }

    private void ShowQuota(SupportTicketQuotaDto quota)
    {
        // Treated as full only when a positive cap is reached. For example, 3/3 gives the warning
        // colour, while a cap of 0 never does.
        var full = quota.MaxOpenCount > 0 && quota.OpenCount >= quota.MaxOpenCount;

        var openChipText = this.FindControl<TextBlock>("OpenChipText");
        if (openChipText is not null)
        {
            openChipText.Text = $"未关闭工单 {quota.OpenCount}/{quota.MaxOpenCount}";
        }

        var openChip = this.FindControl<Border>("OpenChip");
        if (openChip is not null)
        {
            ApplyChipColor(openChip, full ? "st-chip-warning" : "st-chip-info");
        }

        var quotaHint = this.FindControl<TextBlock>("QuotaHintText");
        if (quotaHint is not null)
        {
            // The hint shows only when creation is denied and the reason is not blank.
            quotaHint.Text = quota.CanCreate ? string.Empty : quota.DenyReason ?? string.Empty;
            quotaHint.IsVisible = !quota.CanCreate && !string.IsNullOrWhiteSpace(quotaHint.Text);
        }

        var newButton = this.FindControl<Button>("NewButton");
        if (newButton is not null)
        {
            newButton.IsEnabled = quota.CanCreate;
            newButton.Content = quota.CanCreate ? Loc.T("Ticket:NewTicket") : Loc.T("Msg:PrintSubmitAfterUpgrade");
        }
    }

    /// <summary>
    /// Clearing the rows and counters and bumping the version makes any older in-flight fetch drop
    /// its page. Resetting _loadingMore lets the new first fetch start even while that older fetch
    /// is still pending.
    /// </summary>
    private async System.Threading.Tasks.Task ReloadListAsync()
    {
        var panel = this.FindControl<StackPanel>("TicketListPanel");
        if (panel is not null)
        {
            panel.Children.Clear();
        }

        _loadedCount = 0;
        _totalCount = 0;
        _listVersion++;
        _loadingMore = false;

        await FetchNextPageAsync();
        await FillViewportAsync();
    }

    // 取下一页并追加，供首屏加载与滚动分页共用。
    private async System.Threading.Tasks.Task FetchNextPageAsync()
    {
        if (_loadingMore)
        {
            return;
        }

        var appService = ServiceLocator.TryGetService<ISupportTicketAppService>();
        if (appService is null)
        {
            return;
        }

        // With no selection, or a negative option value, the status becomes -1 and the request
        // sends no status filter.
        var status = ((this.FindControl<ComboBox>("StatusCombo"))?.SelectedItem as SupportValueOption)?.Value ?? -1;
        var filter = this.FindControl<TextBox>("SearchBox")?.Text?.Trim();

        var version = _listVersion;
        _loadingMore = true;
        // The loading footer appears only for later pages, not the first.
        SetFooter(_loadedCount > 0 ? "正在加载…" : null);

        try
        {
            var page = await appService.GetMyListAsync(new GetMySupportTicketsInput
            {
                SkipCount = _loadedCount,
                MaxResultCount = PageSize,
                Status = status >= 0 ? status : default(int?),
                Filter = string.IsNullOrWhiteSpace(filter) ? null : filter,
            });

            // A reload happened while this request was awaiting, so the page belongs to a list
            // that no longer exists.
            if (version != _listVersion)
            {
                return;
            }

            _totalCount = page.TotalCount;
            AppendRows(page.Items);

            // 防御性终止：返回空页时强制收尾，避免无限循环请求。
            if (page.Items.Count == 0)
            {
                _totalCount = _loadedCount;
            }

            var empty = this.FindControl<TextBlock>("ListEmptyText");
            if (empty is not null)
            {
                // The empty-state text shows only when nothing at all has loaded.
                empty.IsVisible = _loadedCount == 0;
            }
        }
        catch (Exception ex)
        {
            SetStatus("加载工单列表失败：" + Describe(ex), isError: true);
        }
        finally
        {
            // Only the current list's fetch clears the flag and footer. A stale fetch must not
            // unblock or hide the newer fetch's state.
            if (version == _listVersion)
            {
                _loadingMore = false;
                SetFooter(null);
            }
        }
    }

    private void AppendRows(IReadOnlyList<SupportTicketDto> tickets)
    {
        var panel = this.FindControl<StackPanel>("TicketListPanel");
        if (panel is null)
        {
            return;
        }

        foreach (var ticket in tickets)
        {
            panel.Children.Add(BuildTicketRow(ticket));
        }

        // Counted after the rows are added; this is the offset for the next page.
        _loadedCount += tickets.Count;
    }

    private void SetFooter(string? text)
    {
        var footer = this.FindControl<TextBlock>("ListFooterText");
        if (footer is null)
        {
            return;
        }

        footer.Text = text ?? string.Empty;
        footer.IsVisible = !string.IsNullOrEmpty(text);
    }

    // 滚动接近底部时触发分页。
    private void OnListScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scroll)
        {
            return;
        }

        if (_loadingMore || !HasMore)
        {
            return;
        }

        // A zero-height viewport, before layout, would make the threshold test meaningless.
        if (scroll.Viewport.Height <= 0)
        {
            return;
        }

        // For example, with extent 1000 and viewport 400, an offset of 320 leaves 280, which is
        // below 300 (0.75 × 400), so the next page is fetched.
        var remaining = scroll.Extent.Height - (scroll.Offset.Y + scroll.Viewport.Height);
        if (remaining < scroll.Viewport.Height * 0.75)
        {
            FetchNextPageAsync();
        }
    }

    // 挂在滚动祖先与后代上，不依赖具体哪个 ScrollViewer 负责列表。
    private void HookScrollHosts()
    {
        // Walks from this control upward, including itself, and collects every ScrollViewer, then
        // adds every ScrollViewer inside it.
        var all = new List<ScrollViewer>();
        for (Visual? parent = this; parent is not null; parent = parent.GetVisualParent())
        {
            if (parent is ScrollViewer viewer)
            {
                all.Add(viewer);
            }
        }

        all.AddRange(this.GetVisualDescendants().OfType<ScrollViewer>());

        foreach (var viewer in all)
        {
            // Removing the handler first keeps exactly one subscription per viewer, however often
            // this runs.
            viewer.ScrollChanged -= OnListScrollChanged;
            viewer.ScrollChanged += OnListScrollChanged;
        }
    }

    // 视口尚不可滚动时继续加载，直到可滚动、没有更多数据或达到轮数上限。
    private async System.Threading.Tasks.Task FillViewportAsync()
    {
        // Caps viewport filling at 30 extra fetches, which is at most 600 rows at 20 per page.
        const int maxRounds = 30;

        var guard = 0;
        while (guard < maxRounds)
        {
            if (_loadingMore || !HasMore)
            {
                return;
            }

            var scroller = ActiveScroller;
            if (scroller is null)
            {
                return;
            }

            // The 4 px margin stops a near-equal extent from counting as scrollable.
            var scrollable = scroller.Extent.Height > scroller.Viewport.Height + 4;
            if (scrollable)
            {
                return;
            }

            await FetchNextPageAsync();
            // The short pause lets layout update the extent before the next check.
            await System.Threading.Tasks.Task.Delay(48);
            guard++;
        }
    }

    private ScrollViewer? ActiveScroller
    {
        get
        {
            // The nearest ancestor ScrollViewer is used only if it has a real viewport and content
            // taller than it. Otherwise the named ListScroll is used.
            var owner = this.GetVisualAncestors()
                .OfType<ScrollViewer>()
                .FirstOrDefault();
            if (owner is not null && owner.Viewport.Height > 0 && owner.Extent.Height > owner.Viewport.Height + 4)
            {
                return owner;
            }

            return this.FindControl<ScrollViewer>("ListScroll");
        }
    }

    /// <summary>
    /// Replaces the rows with the given tickets and sets the total to the loaded count, so HasMore
    /// is false and scrolling fetches nothing. The version is not changed.
    /// </summary>
    internal void BuildTicketList(IReadOnlyList<SupportTicketDto> tickets)
    {
        var panel = this.FindControl<StackPanel>("TicketListPanel");
        if (panel is null)
        {
            return;
        }

        panel.Children.Clear();
        AppendRows(tickets);
        _totalCount = _loadedCount;
    }

    /// <summary>
    /// Each row holds both a wide grid and a compact stack in one Panel; the root's "compact" class
    /// styling decides which is seen. Tag carries the ticket Id for the click handler.
    /// </summary>
    private Button BuildTicketRow(SupportTicketDto ticket)
    {
        var stack = new StackPanel { Spacing = 3, Margin = new Thickness(16, 8) };
        stack.Classes.Add("st-row-compact");
        stack.Children.Add(CompactHead(ticket));
        stack.Children.Add(CompactLine($"{ticket.TicketNo} · {ticket.CategoryDisplayName} · {ticket.PriorityDisplayName} · " +
                                       $"最后活动 {ticket.LastActivityTime.ToLocalTime():yyyy-MM-dd HH:mm}", TextSecondary));
        if (!string.IsNullOrWhiteSpace(ticket.LastMessagePreview))
        {
            stack.Children.Add(CompactLine(ticket.LastMessagePreview, TextMuted));
        }

        var wide = new Grid { ColumnDefinitions = new ColumnDefinitions(RowColumnsSpec) };
        wide.Classes.Add("st-row-wide");
        wide.Children.Add(Cell(ticket.TicketNo, 0, TextSecondary));
        wide.Children.Add(TitleCell(ticket));
        wide.Children.Add(Cell(ticket.CategoryDisplayName, 2, TextPrimary));
        wide.Children.Add(Cell(ticket.PriorityDisplayName, 3, TextPrimary));
        wide.Children.Add(StatusCell(ticket, 4));
        // Column indexes 0 to 5 match the six widths in RowColumnsSpec.
        wide.Children.Add(Cell(ticket.LastActivityTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), 5, TextSecondary));

        // 宽布局与紧凑布局叠放在同一个 Panel 中。
        var body = new Panel();
        body.Children.Add(wide);
        body.Children.Add(stack);

        var button = new Button
        {
            Content = body,
            Tag = ticket.Id,
        };
        button.Classes.Add("st-row");
        button.Click += OnTicketRowClick;
        return button;
    }

    private static TextBlock Cell(string text, int column, IBrush foreground)
    {
        var block = new TextBlock
        {
            Text = text,
            Margin = new Thickness(16),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = foreground,
        };
        Grid.SetColumn(block, column);
        return block;
    }

    // 标题列 = 标题 + 最后消息摘要双行。
    private static Control TitleCell(SupportTicketDto ticket)
    {
        var stack = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 2,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };

        stack.Children.Add(new TextBlock
        {
            Text = ticket.Title,
            FontWeight = FontWeight.Medium,
            Foreground = TextPrimary,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        if (!string.IsNullOrWhiteSpace(ticket.LastMessagePreview))
        {
            stack.Children.Add(new TextBlock
            {
                Text = ticket.LastMessagePreview,
                FontSize = 12,
                Foreground = TextSecondary,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }

        Grid.SetColumn(stack, 1);
        return stack;
    }

    private static Control StatusCell(SupportTicketDto ticket, int column)
    {
        var chip = BuildStatusChip(ticket.Status, ticket.StatusDisplayName);
        // The horizontal-only margin aligns the chip with the 16 px padding of the other cells.
        chip.Margin = new Thickness(16, 0);
        Grid.SetColumn(chip, column);
        return chip;
    }

    // 窄布局头行：状态胶囊贴右、标题撑满。
    private static DockPanel CompactHead(SupportTicketDto ticket)
    {
        var head = new DockPanel();

        var chip = BuildStatusChip(ticket.Status, ticket.StatusDisplayName);
        DockPanel.SetDock(chip, Dock.Right);
        head.Children.Add(chip);

        head.Children.Add(new TextBlock
        {
            Text = ticket.Title,
            FontWeight = FontWeight.Medium,
            Foreground = TextPrimary,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        });

        return head;
    }

    private static TextBlock CompactLine(string text, IBrush foreground)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = foreground,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
    }

    private static Border BuildStatusChip(int status, string text)
    {
        var chip = new Border { Child = new TextBlock { Text = text } };
        chip.Classes.Add("st-chip");
        ApplyChipColor(chip, StatusChipClass(status));
        return chip;
    }

    /// <summary>
    /// Statuses 0–3 get distinct colours; any other value falls back to the default class.
    /// </summary>
    private static string StatusChipClass(int status)
    {
        return status switch
        {
            0 => "st-chip-warning",
            1 => "st-chip-info",
            2 => "st-chip-success",
            3 => "st-chip-dark",
            _ => "st-chip-default",
        };
    }

    private static void ApplyChipColor(Border chip, string colorClass)
    {
        // Every known colour class is removed before the new one is added, so a chip such as the
        // quota chip can switch colour and keeps only one.
        foreach (var cls in ChipColorClasses)
        {
            chip.Classes.Remove(cls);
        }

        chip.Classes.Add(colorClass);
    }

    private async void OnRefreshClick(object? sender, RoutedEventArgs e)
    {
        // Refresh reloads the quota as well as the list.
        await LoadAsync();
    }

    private async void OnStatusFilterChanged(object? sender, SelectionChangedEventArgs e)
    {
        await ReloadListAsync();
    }

    private async void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marking Enter handled stops it from reaching other handlers after the search starts.
        e.Handled = true;
        await ReloadListAsync();
    }
}
