/*
 * Hosts a template library page and wires its UI events to a TemplateLibraryViewModel created in
 * the constructor. On each Loaded the page reports its width, then either initializes or refreshes
 * the list, and afterwards keeps pulling pages until the content overflows the viewport. Scrolling
 * near the bottom requests further pages. Industry chips, the keyword box, the refresh button and
 * selection changes all go through the same refresh-then-fill path. Escape is caught at the window
 * level while the page is loaded, and it closes the full-screen preview.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BelreLia.ViewModels;
using System.Threading.Tasks;

namespace BelreLia.Views;

public partial class TemplateLibraryView : UserControl
{
    /// <summary>
    /// Industry Id of the last selection-driven refresh; it starts null, so a selection change that
    /// leaves the Id null does not refresh.
    /// </summary>
    private Guid? _refreshedIndustryId;
    /// <summary>
    /// False until the first Loaded; that first load runs InitializeAsync, and every later Loaded
    /// runs RefreshAsync instead.
    /// </summary>
    private bool _refreshedOnce;

    /// <summary>
    /// Kept so Unloaded removes the handler from the same TopLevel it was added to.
    /// </summary>
    private TopLevel? _escHost;

    public TemplateLibraryView()
    {
        InitializeComponent();

        // 移动端：根容器挂 "mobile" class，复用 .mobile 样式覆盖层（跟项目其它页一致）
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
        {
            Classes.Add("mobile");
        }

        DataContext = new TemplateLibraryViewModel();

        SizeChanged += (_, e) => Vm?.SetHostWidth(e.NewSize.Width);

        Loaded += (_, _) =>
        {
            Vm?.SetHostWidth(Bounds.Width);
            if (!_refreshedOnce)
            {
                _refreshedOnce = true;
                _ = InitializeAndFillAsync();
            }
            else
                _ = RefreshAndFillAsync();
        };
        // Attached on every Loaded and removed on every Unloaded, so a page that is loaded again
        // holds one handler rather than stacking them.
        Loaded += (_, _) => AttachEscape();
        Unloaded += (_, _) => DetachEscape();
    }

    private void AttachEscape()
    {
        _escHost = TopLevel.GetTopLevel(this);
        // Tunnel routing lets the window-level handler see Escape before the focused descendant
        // does, so the preview closes even while a text box has focus.
        _escHost?.AddHandler(InputElement.KeyDownEvent, OnPreviewEscape,
            RoutingStrategies.Tunnel);
    }

    private void DetachEscape()
    {
        _escHost?.RemoveHandler(InputElement.KeyDownEvent, OnPreviewEscape);
        _escHost = null;
        // 离开页面时重置预览，防止残留状态
        Vm?.ClosePreview();
    }

    private void OnPreviewEscape(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && Vm is { IsPreviewOpen: true })
        {
            Vm.ClosePreview();
            e.Handled = true;
        }
    }

    private TemplateLibraryViewModel? Vm => DataContext as TemplateLibraryViewModel;

    // ---------- 首屏沉浸 + 懒加载滚动 ----------

    private ScrollViewer? _contentScroll;

    /// <summary>
    /// The ??= caches the first non-null lookup; a null result is looked up again on the next
    /// access.
    /// </summary>
    private ScrollViewer? ContentScroller =>
        _contentScroll ??= this.FindControl<ScrollViewer>("ContentScroll");

    private async Task InitializeAndFillAsync()
    {
        var vm = Vm;
        if (vm is null) return;
        await vm.InitializeAsync();
        await FillViewportAsync();
    }

    private async Task RefreshAndFillAsync()
    {
        var vm = Vm;
        if (vm is null) return;
        await vm.RefreshAsync();
        await FillViewportAsync();
    }

    /// <summary>
    /// 滚动接近容器底部 → 自动拉下一页。
    /// </summary>
    private void OnContentScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        var vm = Vm;
        // Returns while a load is in flight, so a burst of scroll events does not queue
        // overlapping page requests.
        if (vm is null || vm.IsLoadingMore || !vm.CanLoadMore) return;
        var sv = ContentScroller;
        if (sv is null) return;
        // Example: with Extent 2000, Offset 1000 and Viewport 800, remaining is 200, which is
        // below 600, so the next page is requested.
        var remaining = sv.Extent.Height - (sv.Offset.Y + sv.Viewport.Height);
        if (remaining < sv.Viewport.Height * 0.75)
            _ = vm.LoadMoreAsync();
    }

    /// <summary>
    /// 内容不够填满视口 → 自动拉下一页（只限本次，避免滚条出现后反复拉到底）。
    /// </summary>
    private async Task FillViewportAsync()
    {
        var vm = Vm;
        if (vm is null) return;
        // At most 30 pages are fetched per fill, which bounds the loop if the extent never
        // outgrows the viewport.
        for (var guard = 0; guard < 30; guard++)
        {
            if (!vm.CanLoadMore || vm.IsLoadingMore || vm.IsBusy) break;
            var sv = ContentScroller;
            if (sv is null) break;
            // The 4 px margin lets the fill stop only once the content actually overflows, rather
            // than on a rounding-level difference.
            if (sv.Extent.Height > sv.Viewport.Height + 4) break;
            await vm.LoadMoreAsync();
            // The short pause gives layout time to update Extent before the next overflow check.
            await Task.Delay(48);
        }
    }

    /// <summary>当前页面的视图模型。</summary>
    public TemplateLibraryViewModel? Templates => Vm;

    private void OnContentAreaSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        Vm?.SetContentWidth(e.NewSize.Width);
    }

    private void OnBackClick(object? sender, RoutedEventArgs e)
    {
        Vm?.RequestClose();
    }

    private void OnRefreshClick(object? sender, RoutedEventArgs e)
    {
        _ = RefreshAndFillAsync();
    }

    private async void OnKeywordKeyDown(object? sender, KeyEventArgs e)
    {
        // 手机软键盘的"搜索"键回车触发搜索
        if (e.Key == Key.Enter && Vm is not null)
        {
            await RefreshAndFillAsync();
        }
    }

    private async void OnIndustryChipClick(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;

        if (sender is Control { DataContext: TemplateIndustryItem item })
        {
            vm.SelectIndustry(item);
            await RefreshAndFillAsync();
        }
    }

    /// <summary>选中行业变化时刷新列表（与 chip 点击并存；Id 没变就不重复刷）。</summary>
    private async void OnIndustrySelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;
        var id = vm.SelectedIndustry?.Id;
        // Equal Ids, both null included, return early, so a chip click that already refreshed is
        // not refreshed again here.
        if (id == _refreshedIndustryId) return;
        _refreshedIndustryId = id;
        await RefreshAndFillAsync();
    }

    private async void OnCardDoubleTapped(object? sender, TappedEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;

        if (sender is Control { DataContext: TemplateCardItem card })
        {
            await vm.ApplyAsync(card);
        }
    }

    private void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;

        if (sender is Control { DataContext: TemplateCardItem card })
        {
            vm.ApplyAsync(card);
        }
    }

    /// <summary>点击缩略图（或"预览"按钮）→ 打开全屏预览。</summary>
    private void OnThumbnailTapped(object? sender, TappedEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;

        if (sender is Control { DataContext: TemplateCardItem card })
        {
            // Marking the tap handled keeps ancestor Tapped handlers from reacting to the preview
            // tap as well.
            e.Handled = true;
            vm.OpenPreview(card);
        }
    }

    /// <summary>预览遮罩点击 → 关闭预览。</summary>
    private void OnPreviewScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        Vm?.ClosePreview();
        e.Handled = true;
    }

    private void OnPreviewCloseClick(object? sender, RoutedEventArgs e)
    {
        Vm?.ClosePreview();
    }

    /// <summary>预览顶栏"使用此模板"按钮 → 跟在列表里点"使用"走同一路径。</summary>
    private void OnPreviewApplyClick(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        // The card is read into a local before ClosePreview runs, so the apply call does not
        // depend on PreviewCard after the preview is closed.
        if (vm?.PreviewCard is not { } card) return;
        vm.ClosePreview();
        vm.ApplyAsync(card);
    }
}
