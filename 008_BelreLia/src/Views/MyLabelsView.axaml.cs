/*
 * Code-behind for the labels library view that turns toolbar, search, sort and per-item button
 * events into calls on the view model (Vm). Inline create, rename and move flows work by setting
 * flags on a folder or label item, such as IsRenaming or IsMoving, and then finding the templated
 * TextBox whose DataContext is that item. Creating a label runs a page-setup dialog, then the
 * view-model create call, then inline rename. The IsEmbedded setter and UpdateBreadcrumbTitle
 * share the _embedded flag to switch between the standalone layout and the layout used inside the
 * main window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelreLia.Controls;
using BelreLia.Models;
using BelreLia.ViewModels;
using Material.Icons.Avalonia;

namespace BelreLia.Views;

public partial class MyLabelsView : UserControl
{
    // ↳ 标签区工具条
    private void OnOpenTemplates(object? sender, RoutedEventArgs e) => Vm?.RequestTemplates();

    // ↳ 底部 + 新建文件夹（内联重命名）：原先降级 TextBox 在 Win11 落点不准，
    //   参照画册模块改为列表内内联编辑
    private async void OnShowNewFolder(object? sender, RoutedEventArgs e)
    {
        await CreateFolderInlineAsync();
    }

    public async Task CreateFolderInlineAsync()
    {
        if (Vm is null) return;
        // The view model creates the folder first, and a null result ends the flow before any
        // rename state is set.
        var folder = await Vm.CreateNewFolderAsync();
        if (folder is null) return;
        // Rename mode is entered before focusing because FocusRenameBox looks for a TextBox whose
        // DataContext is this folder.
        Vm.BeginRenameFolder(folder);
        FocusRenameBox(folder);
    }

    // ↳ 搜索框
    private void OnSearchChanged(object? sender, KeyEventArgs e)
    {
        if (Vm is null || sender is not TextBox box) return;
        // Keyword is reassigned on every key event with the box's full text, and a null Text
        // becomes an empty string.
        Vm.Keyword = box.Text ?? "";
    }

    // ↳ 排序
    private void OnSortOptionClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // The menu item's Tag holds the sort index as a string. For example, Tag "2" sets
        // SortIndex to 2, and a Tag that is not numeric is ignored.
        if (sender is MenuItem item && item.Tag is string s &&
            int.TryParse(s, out int idx))
        {
            Vm.SortIndex = idx;
        }
    }

    private void OnMoveTargetChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The ComboBox position is stored on the item itself, so each row keeps its own move
        // choice. OnMoveClick sets the starting value.
        if (sender is ComboBox cb && cb.DataContext is CloudLabelItem item)
            item.MoveTargetIndex = cb.SelectedIndex;
    }

    /// <summary>
    /// 嵌入主窗口 contentHost 时由 MainWindow 设置：
    /// 标签库 header 已由页面自带标题条（CrumbBar）接管，隐藏遗留的
    /// LabelsAppBar，并在「非子目录」视图保留与素材页一致的内容起始
    /// 位置（一个标题高度）；子目录时收回并显示返回 + 当前目录名。
    /// </summary>
    public bool IsEmbedded
    {
        set
        {
            _embedded = value;
            var bar = this.FindControl<Border>("LabelsAppBar");
            if (bar is not null) bar.IsVisible = !value;
            // The handler is attached at most once, guarded by _breadcrumbHooked, so repeated sets
            // do not stack subscriptions. It is attached only if Vm already exists when the setter
            // runs.
            if (value && !_breadcrumbHooked && Vm is { } vm)
            {
                _breadcrumbHooked = true;
                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(MyLabelsViewModel.IsRootView))
                        UpdateBreadcrumbTitle();
                };
            }
            // This runs on every set, including false, so clearing the flag restores the
            // standalone layout.
            UpdateBreadcrumbTitle();
        }
    }

    private void UpdateBreadcrumbTitle()
    {
        // root is true only when the view is embedded and the view model is at the root view. When
        // the view is not embedded, root is false, so the title and crumb bar are shown.
        bool root = _embedded && Vm is { IsRootView: true };
        var title = this.FindControl<TextBlock>("BreadcrumbTitle");
        if (title is not null) title.IsVisible = !root;
        var counter = this.FindControl<TextBlock>("BreadcrumbCounter");
        // The counter depends only on embedding, not on whether the view is at the root.
        if (counter is not null) counter.IsVisible = !_embedded;
        // 子目录面包屑条收回（返回按钮右侧的「目录/ path」已承载层级信息）
        var crumb = this.FindControl<Grid>("CrumbBar");
        if (crumb is not null) crumb.IsVisible = !root;
        // 根视图：内容紧贴分页条（更大间距）；子目录视图恢复
        var panel = this.FindControl<DockPanel>("ContentPanel");
        if (panel is not null)
            panel.Margin = root ? new Thickness(0, 10, 0, 20)
                                : new Thickness(0, 18, 0, 20);
        // 根视图只剩「+ 新建文件夹」一个元素：按钮上浮对齐返回按钮行
        // （与模板/分组的「返回按钮 + 新建」双元素行等高）
        var srow = this.FindControl<Grid>("SearchRow");
        if (srow is not null)
            srow.Margin = root ? new Thickness(24, 6, 24, 14)
                               : new Thickness(24, 0, 24, 14);
    }

    // ↳ 新建标签（先选幅面再内联编辑名称）
    public async Task CreateLabelInlineAsync()
    {
        if (Vm is null) return;
        // Without a dialog host, label creation quietly does nothing.
        var host = DialogHost.Resolve(this);
        if (host is null) return;
        // The dialog opens with a 100 × 60 mm page, square corners and a 5 mm grid.
        var dialog = new PageSetupControl(
            new PageSetupRequest(
                Abp.Localization.Loc.T("Msg:LabelsDefaultName1"),
                WidthMm: 100, HeightMm: 60,
                CornerRadiusMm: 0, GridSpacingMm: 5,
                ApplyToAllPages: false),
            pageCount: 1);
        var setup = await dialog.ShowAsync(host);
        // A null setup means the dialog was dismissed, so no label is created.
        if (setup is null) return;
        var created = await Vm.CreateLabelAsync(setup);
        if (created is null) return;
        // 进入内联编辑状态，用户可直接修改名称或退出
        created.RenameText = created.Name;
        created.IsRenaming = true;
        FocusRenameBox(created);
    }

    private async void OnCreateLabel(object? sender, RoutedEventArgs e)
        => await CreateLabelInlineAsync();

    private void OnRetryLoad(object? sender, RoutedEventArgs e)
        => Vm?.RefreshAsync();

    private void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        // The returned task is discarded so the click handler returns at once.
        if (ItemOf(sender) is { } item && Vm is { } vm)
            _ = vm.OpenAsync(item);
    }

    private void OnQuickPrintClick(object? sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item && Vm is { } vm)
            _ = vm.QuickPrintAsync(item);
    }

    /// <summary>触点是否落在按钮/输入类控件上（用于屏蔽其冒泡的双击/单击长按）</summary>
    private static bool IsInteractiveSource(object? source)
    {
        // The walk runs from the hit visual through every visual parent, so a text element inside
        // a Button also counts as interactive.
        for (Visual? v = source as Visual; v is not null; v = v.GetVisualParent())
            if (v is Button or TextBox or ComboBox or ListBox) return true;
        return false;
    }

    private void OnRenameClick(object? sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        // Enters the same inline edit state as a newly created label.
        item.RenameText = item.Name;
        item.IsRenaming = true;
        FocusRenameBox(item);
    }

    /// <summary>
    /// 进入重命名态后聚焦并全选 TextBox（模板库内联重命名同款手法）。
    /// 标签列表是自绘项模板：项被转成 ContainerFromItem 包裹层，刚挂入
    /// 视觉树时 VisualDescendants 往往还搜不到内嵌 TextBox，单次 Loaded
    /// 时机下会静默聚焦失败。除首发 Loaded 外追加几轮延迟重试（幂等：
    /// 已聚焦即跳过，避免焦点未变化再触发 Loaded 造成反复全选）。
    /// </summary>
    private void FocusRenameBox(object item)
    {
        FocusRenameBoxCore(item);
        // One immediate attempt is made, then retries run at 180, 500 and 900 ms. Each attempt
        // posts its work at Loaded priority.
        foreach (int delayMs in new[] { 180, 500, 900 })
        {
            DispatcherTimer.RunOnce(() => FocusRenameBoxCore(item),
                TimeSpan.FromMilliseconds(delayMs));
        }
    }

    private void FocusRenameBoxCore(object item)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Matching is by object identity on DataContext across the whole view, so the same
            // code serves both label and folder items.
            var tb = this.GetVisualDescendants().OfType<TextBox>()
                .FirstOrDefault(t => ReferenceEquals(t.DataContext, item));
            // Skipping a box that is already focused keeps later retries from reselecting text the
            // user has started typing.
            if (tb is null || tb.IsFocused) return;
            tb.Focus();
            tb.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    // ↳ 重命名：回车 / 失焦落库，Esc 取消
    private void OnRenameKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (tb.DataContext is not CloudLabelItem item) return;
        // Enter commits the typed text, while Escape only leaves rename mode and keeps Name
        // unchanged. Both mark the key handled so it does not bubble further.
        if (e.Key == Key.Enter)
        {
            Vm!.RenameAsync(item, tb.Text ?? "");
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            item.IsRenaming = false;
            e.Handled = true;
        }
    }

    private void OnRenameLostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (tb.DataContext is not CloudLabelItem item) return;
        // Escape has already cleared IsRenaming, so a later loss of focus does not commit the
        // abandoned text.
        if (!item.IsRenaming) return; // 已经被 Enter / Esc 收尾
        Vm!.RenameAsync(item, tb.Text ?? "");
    }

    /// <summary>
    /// 退出子目录等动作可能让某个重命名 TextBox 失焦/被移除：先确认入库，
    /// 否则 <see cref="CloudLabelItem.Name"/> 仍是原名，下次进该文件夹会重建回显旧名。
    /// </summary>
    private void CommitPendingRename(object? source)
    {
        if (Vm is null) return;
        // Scans every TextBox in the view and commits at most one pending rename, for a label or a
        // folder, then stops.
        foreach (var tb in this.GetVisualDescendants().OfType<TextBox>())
        {
            if (ReferenceEquals(tb, source)) continue;
            // Boxes that are the source, or that contain it, are skipped so a click inside the box
            // being edited does not commit it.
            if (source is Visual v && tb.IsVisualAncestorOf(v)) continue; // 点在重命名框上，便于取消
            if (tb.DataContext is CloudLabelItem item && item.IsRenaming)
            {
                Vm.RenameAsync(item, tb.Text ?? "");
                return;
            }
            if (tb.DataContext is CloudFolderItem folder && folder.IsRenaming)
            {
                Vm.RenameFolderAsync(folder, tb.Text ?? "");
                return;
            }
        }
    }

    // ↳ 复制一份
    private void OnDuplicateClick(object? sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
            Vm?.DuplicateAsync(item);
    }

    // ↳ 移动（设计图给筛选框；落地用内联 ComboBox）
    private void OnMoveClick(object? sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item || Vm is null) return;
        // 初始选中当前所在分组（未知时落到「未分组」）
        int idx = Vm.MoveTargets.ToList()
            .FindIndex(f => f.Id == item.FolderId);
        item.MoveTargetIndex = idx < 0 ? 0 : idx;
        // IsMoving shows the inline ComboBox. OnMoveConfirm hands the item to MoveAsync, and
        // OnMoveCancel clears the flag.
        item.IsMoving = true;
    }

    private void OnMoveConfirm(object? sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
            Vm?.MoveAsync(item);
    }

    private void OnMoveCancel(object? sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
            item.IsMoving = false;
    }

    private async void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item || Vm is null) return;
        var confirm = new ConfirmDialogControl("删除标签",
            "确定要删除「" + item.Name + "」吗？删除后无法恢复。",
            null, Abp.Localization.Loc.T("Ui:Delete"));
        var host = DialogHost.Resolve(this);
        // A missing dialog host is treated as Cancel, so nothing is deleted without a
        // confirmation.
        ConfirmResult result = host is null ? ConfirmResult.Cancel : await confirm.ShowAsync(host);
        if (result == ConfirmResult.Cancel) return;
        await Vm.DeleteAsync(item);
    }

    private void OnViewSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // The view model gets the new width on every resize, and OnViewLoaded supplies the first
        // value from Bounds.
        Vm?.SetHostWidth(e.NewSize.Width);
    }

    private void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        Vm?.SetHostWidth(Bounds.Width);
        UpdateUserName();
        // A standalone view refreshes its data directly, while an embedded view goes through
        // FallbackInitialLoadAsync instead.
        if (!_embedded)
        {
            Vm?.RefreshAsync();
            return;
        }
        FallbackInitialLoadAsync();
    }
}
