/*
 * Derives the main window's responsive chrome from a few measured inputs: host width and height,
 * status-bar height, bottom safe area, soft-keyboard height and the forced-mobile flag. It turns
 * them into pane sizes, margins, z-order and visibility flags, and these are computed getters
 * rather than stored values. The Set…/Apply… entry points store each new measurement and then
 * raise PropertyChanged for the getters that depend on it. Opening and closing panes goes through
 * SetToolboxOpenAsync and SetPropertiesOpenAsync, which animate with AnimatePaneSizeAsync and keep
 * the toolbox and properties pane mutually exclusive on narrow layouts. Snap methods use
 * generation counters so that a newer snap silences an older one. Switching the active document
 * moves event subscriptions from the old document to the new one and reloads the template
 * elements.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using BelreLia.Abp.Localization;
using BelreLia.Core.Integration;
using BelreLia.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelreLia.ViewModels;

/// <summary>应用主视图模型：聚合画布、工具箱与属性面板状态。</summary>
public partial class MainViewModel
{
    public AssistantViewModel Assistant { get; }

    /// <summary>
    /// 右侧属性面板可见宽度：手机竖屏占满宽度；其余按宿主宽度 1/3 限制在上下限之间。
    /// </summary>
    public double NarrowPaneContentWidth
    {
        get
        {
            // Phone portrait gives the pane the whole host width, floored at 0 so an unmeasured or
            // negative width cannot produce a negative size.
            if (IsPhoneFullWidthPane)
            {
                return Math.Max(0, HostWidth);
            }

            if (IsCompactLandscape)
            {
                // Compact landscape caps the pane lower than other narrow layouts. For example, a
                // host 900 wide yields 900 / 3 = 300, which is kept unless it falls below the
                // minimum or above the compact cap.
                return Math.Clamp(HostWidth / 3, NarrowPaneMinContentWidth, CompactLandscapePaneWidth);
            }
            return Math.Clamp(HostWidth / 3, NarrowPaneMinContentWidth, WidePaneContentWidth);
        }
    }

    /// <summary>窄屏且非横屏：属性与工具箱占满宽度（如竖屏手机）。</summary>
    public bool IsPhoneFullWidthPane => !IsWideLayout && HostWidth < PaneFullWidthMaxHostWidth;

    /// <summary>窄屏 + 手机横屏：低高度但横向足够宽。</summary>
    public bool IsCompactLandscape =>
        !IsWideLayout
        && HostHeight > 0
        && HostHeight < CompactLandscapeMaxHostHeight
        && HostWidth > HostHeight;

    /// <summary>
    /// 工具按钮宽度：始终铺满画板顶部。
    /// 与工具箱、属性面板不重叠，同时两栏打开也能看到全部元素。
    /// </summary>
    public double ToolTileWidth
    {
        get
        {
            // One 32-unit slot is reserved in every layout, and a second 32-unit slot only when
            // the pane sits beside the canvas rather than below it.
            var windowControlsWidth = 32 + (IsPhoneFullWidthPane ? 0 : 32);
            // On phone portrait the properties pane lies under the canvas, so its width is not
            // subtracted. Otherwise the tiles share only what is left of the host width.
            var availableWidth = HostWidth
                                 - (IsPhoneFullWidthPane ? 0 : PropertiesWidth)
                                 - windowControlsWidth;
            // NaN means no fixed width, so the layout sizes the tiles itself when there is nothing
            // left to share.
            if (availableWidth <= 0) return double.NaN;

            // Each tile gets the floored per-tile share, capped at MaxToolTileWidth and then
            // raised to MinToolTileWidth. For example, 700 available across 10 tiles gives 70
            // before clamping. Because Max is applied last, the minimum wins if the two bounds
            // ever cross.
            return Math.Max(
                MinToolTileWidth,
                Math.Min(MaxToolTileWidth, Math.Floor(availableWidth / ToolTileCount)));
        }
    }

    /// <summary>工具箱页签宽度由分栏标题实测决定，外层不限制最大宽度。</summary>
    public double ToolboxTilesMaxWidth => 1_000_000;

    /// <summary>顶部格式工具栏与底部元素工具栏合并（手机）。</summary>
    public bool IsPhoneFormatBar => IsPhoneFullWidthPane;

    /// <summary>手机竖屏：底部工具栏固定宽度。</summary>
    public double ToolboxColumnWidth => IsPhoneFullWidthPane ? 142 : double.NaN;

    /// <summary>工具栏停靠方向：手机竖屏靠左，其余靠上。</summary>
    public Dock ToolboxToolsDock => IsPhoneFullWidthPane ? Dock.Left : Dock.Top;

    /// <summary>
    /// 工具区纵向滚动：手机竖屏按需滚动，其余禁用。
    /// </summary>
    public ScrollBarVisibility ToolboxVerticalScrollVisibility =>
        IsPhoneFullWidthPane
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Disabled;

    /// <summary>
    /// The default phone pane height is a quarter of the host height, but never more than the
    /// currently usable height. For example, a host 800 high gives 200, unless the keyboard has
    /// shrunk PhonePaneMaxHeight below that.
    /// </summary>
    public double PhonePaneDefaultHeight =>
        Math.Max(0, Math.Min(HostHeight / 4, PhonePaneMaxHeight));

    /// <summary>
    /// Usable height is what remains after the app bar and the soft keyboard, floored at 0 so a
    /// tall keyboard on a short host cannot yield a negative limit.
    /// </summary>
    public double PhonePaneMaxHeight =>
        Math.Max(0, HostHeight - AppBarHeight - SoftKeyboardHeight);

    /// <summary>
    /// AI 输入栏外边距：软键盘弹起时底部为 0。
    /// </summary>
    public Thickness AssistantComposerPadding =>
        new(10, 8, 10, SoftKeyboardHeight > 0 ? 0 : 8);

    /// <summary>输入栏卡片内边距：软键盘弹起时底部为 0。</summary>
    public Thickness AssistantComposerCardPadding =>
        new(8, 6, 8, SoftKeyboardHeight > 0 ? 0 : 6);

    /// <summary>当前软键盘高度，由平台层设置。</summary>
    public double SoftKeyboardHeight => SoftKeyboardInset.Height;

    /// <summary>
    /// 手机端为属性面板高度，其余为自动。
    /// </summary>
    public double PaneHeightOrAuto =>
        IsPhoneFullWidthPane ? PropertiesPaneHeight : double.NaN;

    /// <summary>手机端面板沉底向上生长；其余拉伸填满。</summary>
    public VerticalAlignment PaneVerticalAlignment => IsPhoneFullWidthPane
        ? VerticalAlignment.Bottom
        : VerticalAlignment.Stretch;

    /// <summary>属性栏上边边框线与宽屏模式下内容区左侧交界线。</summary>
    public Thickness PropertiesPaneBorderThickness => IsPhoneFullWidthPane
        ? new Thickness(0, 1, 0, 0)
        : new Thickness(1, 0, 0, 0);

    /// <summary>竖屏 / 非宽屏：右侧边缘的 ❮ 展开按钮。</summary>
    public bool ShowPropertiesEdgeHandle => !IsWideLayout && !IsPhoneFullWidthPane;

    /// <summary>折叠时的侧栏宽度：宽屏窄条本体；否则 0 由 EdgeHandle 接管。</summary>
    private double CollapsedPaneWidth => IsWideLayout ? CollapsedWidth : 0;

    /// <summary>右侧面板（工具箱 / 属性）展开目标宽度。</summary>
    public double PaneContentWidth => IsWideLayout ? WidePaneContentWidth : NarrowPaneContentWidth;

    /// <summary>
    /// 右侧面板展开宽度：窄屏面板覆盖画布顶部、独立收起；
    /// 宽屏仍按容器宽度限制最大宽度。
    /// </summary>
    private double ExpandedPaneWidth
    {
        get
        {
            // Wide layouts are capped by PaneMaxWidth and narrow ones by the narrow content width.
            // Either way the result never exceeds the host width and never drops below
            // CollapsedWidth.
            var maxWidth = IsWideLayout ? PaneMaxWidth : NarrowPaneContentWidth;
            return Math.Max(CollapsedWidth, Math.Min(maxWidth, HostWidth));
        }
    }

    /// <summary>工具箱区域展开宽度（与属性栏共用）。</summary>
    public double ToolboxExpandedWidth => ExpandedPaneWidth;

    /// <summary>属性栏区域展开宽度（与工具箱共用）。</summary>
    public double PropertiesExpandedWidth => ExpandedPaneWidth;

    /// <summary>顶栏单行：紧凑放在格式按钮左侧，固定不换行。</summary>
    public bool IsAppBarSingleRow => HostWidth >= AppBarSingleRowMinWidth;

    /// <summary>顶栏空间紧张：隐藏次要按钮。</summary>
    public bool IsCompactAppBar => HostWidth < CompactAppBarMaxWidth;

    /// <summary>浏览器全屏 API 是否可用（仅 WebAssembly）。</summary>
    public bool IsBrowserFullscreenAvailable => BrowserFullscreen.IsAvailable;

    /// <summary>
    /// 顶栏是否显示元素/页面语境的快捷操作（仅手机端格式栏）。
    /// </summary>
    public bool ShowAppBarQuickActions => IsAppBarSingleRow
                                          && IsPhoneFormatBar
                                          && IsFormatToolbarVisible;

    /// <summary>手机端格式按钮的专用动作行；选中元素/页面旋转是常驻工具，不算模式按钮。</summary>
    public bool ShowPhoneFormatActionsRow =>
        IsPhoneFormatBar
        && IsFormatToolbarVisible
        && (SupportsTextFormat || IsBorderElementSelected || ShowsLayoutButton);

    /// <summary>顶栏高度：单行与双行各自取值。</summary>
    public double AppBarHeight => IsAppBarSingleRow ? WideAppBarHeight : NarrowAppBarHeight;

    /// <summary>
    /// AppBarHeight feeds PhonePaneMaxHeight, so a change in the app-bar row mode must also refresh
    /// both phone pane heights.
    /// </summary>
    private void NotifyAppBarQuickActionsChanged()
    {
        OnPropertyChanged(nameof(ShowAppBarQuickActions));
        OnPropertyChanged(nameof(ShowPhoneFormatActionsRow));
        OnPropertyChanged(nameof(AppBarHeight));
        OnPropertyChanged(nameof(PhonePaneDefaultHeight));
        OnPropertyChanged(nameof(PhonePaneMaxHeight));
        // After the limit shrinks, an open phone pane that is taller than the new limit is pulled
        // down to it, so it does not extend past the usable area.
        if (IsPhoneFullWidthPane && IsPropertiesOpen && PropertiesPaneHeight > PhonePaneMaxHeight)
        {
            PropertiesPaneHeight = PhonePaneMaxHeight;
        }
    }

    /// <summary>宽屏：菜单在第一行第二列；手机：菜单在第二行。</summary>
    public int AppBarMenuRow => IsPhoneFormatBar != false ? 1 : 0;
    public int AppBarMenuColumn => !IsPhoneFormatBar ? 1 : 0;

    /// <summary>宽屏：菜单列 span 1；手机：跨三列。</summary>
    public int AppBarMenuColumnSpan => !IsPhoneFormatBar ? 1 : 3;

    // ---------- 其他窄屏适配 ----------

    /// <summary>窄屏（手机横屏 + 竖屏）。用于 XAML 条件分支。</summary>
    public bool IsNarrowLayout => !IsWideLayout;

    /// <summary>标签栏最小高度：窄屏 34，宽屏 41。</summary>
    public double DocTabsMinHeight => IsWideLayout ? 41 : 34;

    /// <summary>模板栏内边距：宽屏按手柄宽度，窄屏按展开状态收窄。</summary>
    public Avalonia.Thickness TemplateBarPadding => IsWideLayout
        ? new(PaneHandleWidth, 8)
        : IsTemplateBarOpen
            ? new(8, 4)
            : new(8, 2);

    /// <summary>
    /// A closed template bar on a narrow layout keeps a 30-unit minimum height. Open narrow and all
    /// wide layouts use their configured heights.
    /// </summary>
    public double TemplateBarMinHeight => IsWideLayout ? WideTemplateBarHeight : IsTemplateBarOpen ? NarrowTemplateBarHeight : 30;

    [RelayCommand]
    private Task ToggleTemplateBarAsync() => SetTemplateBarOpenAsync(!IsTemplateBarOpen);

    /// <summary>统一入口：同步 IsTemplateBarOpen 与 TemplateBarHeight 动画（收起/展开共用）。</summary>
    private async Task SetTemplateBarOpenAsync(bool open)
    {
        // A toggle that arrives while the bar is animating is dropped rather than queued. The flag
        // is cleared in finally, so a failed animation cannot lock the bar.
        if (_templateBarAnimating)
        {
            return;
        }

        _templateBarAnimating = true;
        try
        {
            // The open flag flips before the animation starts, so bindings react at once while the
            // height eases from its current value to the target or to 0.
            IsTemplateBarOpen = open;
            var height = open ? (IsWideLayout ? WideTemplateBarHeight : NarrowTemplateBarHeight) : 0;
            await AnimatePaneSizeAsync(TemplateBarHeight, height, v => TemplateBarHeight = v, durationMs: 240);
        }
        finally
        {
            _templateBarAnimating = false;
        }
    }

    /// <summary>底部导航高度（布局计算所需）。</summary>
    public double BottomNavHeight => BottomNavBarHeight;

    /// <summary>
    /// 状态栏：窄屏在工具箱或属性面板打开时隐藏，避免遮挡。
    /// </summary>
    public bool IsStatusBarVisible =>
        IsWideLayout || (!IsToolboxOpen && !IsPropertiesOpen);

    /// <summary>
    /// SheetTabBar：窗口模式下始终显示；手机竖屏下键盘弹起时隐藏以避免遮挡。
    /// 桌面窗口 base（SoftKeyboardHeight=0）→ 显示； 手机竖屏 base（0px，键盘关） → 显示；手机竖屏+键盘
    /// → 隐藏； 手机横屏 base（0px，键盘关） → 显示。
    /// </summary>
    public bool ShowSheetTabBar =>
        SoftKeyboardHeight <= 0;

    /// <summary>
    /// 当前布局是否 &quot;宽屏&quot;。
    /// 未强制移动端布局且宿主宽度达到宽屏阈值。
    /// </summary>
    public bool IsWideLayout =>
        !Hosting.LayoutMode.ForceMobileLayout && HostWidth >= WideLayoutMinWidth;

    /// <summary>
    /// The properties pane defaults to open only when mobile layout is not forced and the host is
    /// neither Android nor iOS. The inputs are parameters, so the rule can be evaluated without the
    /// real platform.
    /// </summary>
    internal static bool ShouldDefaultPropertiesOpen(
        bool forceMobileLayout,
        bool isAndroid,
        bool isIOS)
        => !forceMobileLayout && !isAndroid && !isIOS;

    private static bool DefaultPropertiesOpen =>
        ShouldDefaultPropertiesOpen(
            Hosting.LayoutMode.ForceMobileLayout,
            OperatingSystem.IsAndroid(),
            OperatingSystem.IsIOS());

    public bool IsQuickPaletteOpen => QuickPanel == QuickPanelKind.ElementPalette;
    public bool IsQuickListOpen => QuickPanel == QuickPanelKind.ElementList;
    public bool IsQuickDataOpen => QuickPanel == QuickPanelKind.Data;
    public bool IsQuickPropsOpen => QuickPanel == QuickPanelKind.ElementProps;
    public bool IsFormatToolbarVisible => !IsPreviewMode && !IsQuickPaletteOpen;

    /// <summary>
    /// On the phone bar, outside preview mode, the toolbox row is hidden exactly when something is
    /// selected and the quick panel is None or ElementProps. Elsewhere it shows while the palette
    /// is open or nothing is selected.
    /// </summary>
    public bool IsToolboxRowVisible => IsPhoneFormatBar
        ? !IsPreviewMode
          && !(HasSelection && QuickPanel is QuickPanelKind.None or QuickPanelKind.ElementProps)
        : !IsPreviewMode && (IsQuickPaletteOpen || !HasSelection);

    /// <summary>
    /// On the phone bar, outside preview mode, this condition is the exact complement of the
    /// toolbox row's, so the format row and the toolbox row take turns in the same slot.
    /// </summary>
    public bool IsFormatBarRowVisible => IsPhoneFormatBar
        ? !IsPreviewMode
          && HasSelection
          && QuickPanel is QuickPanelKind.None or QuickPanelKind.ElementProps
        : IsFormatToolbarVisible && HasSelection;

    public bool IsPropertiesAppBarActive => IsPropertiesOpen;

    public int PropertiesTabIndex
    {
        // Several panel kinds read back as the same index: Data reads as 1 and ElementList as 0.
        // Any unlisted kind, including None, reads as 2.
        get => QuickPanel switch
        {
            QuickPanelKind.ElementPalette => 0,
            QuickPanelKind.ElementProps => 1,
            QuickPanelKind.Data => 1,
            QuickPanelKind.ElementList => 0,
            _ => 2,
        };
        set
        {
            // Writing 0 or 1 selects the palette or properties panel. Any other value clears the
            // quick panel.
            QuickPanel = value switch
            {
                0 => QuickPanelKind.ElementPalette,
                1 => QuickPanelKind.ElementProps,
                _ => QuickPanelKind.None,
            };
            // Index 2 also starts opening the assistant. The returned task is not awaited, so the
            // setter returns before the pane finishes animating.
            if (value == 2)
            {
                ShowAssistantTab();
            }
        }
    }

    public bool IsToolboxTabActive => QuickPanel == QuickPanelKind.ElementPalette;
    public bool IsPropertiesTabActive => QuickPanel == QuickPanelKind.ElementProps;
    public bool IsAssistantTabActive => IsPropertiesOpen;

    [RelayCommand]
    private Task TogglePropertiesPageAsync()
    {
        // Closing records an explicit wish to keep the pane closed, which ResetPanesForNewDocument
        // later clears.
        if (IsPropertiesOpen)
        {
            _propertiesPaneUserTouched = true;
            _userWantsPropertiesOpen = false;
            return SetPropertiesOpenAsync(false);
        }

        MarkPropertiesWantedOpen();
        return SetPropertiesOpenAsync(true);
    }

    [RelayCommand]
    private Task OpenAssistantPageAsync() => ShowAssistantTab();

    public void ShowPropertiesTab() => QuickPanel = QuickPanelKind.ElementProps;

    public async Task ShowAssistantTab()
    {
        // The assistant is opened and the user's wish is recorded before the pane starts animating
        // open.
        Assistant.Open();
        MarkPropertiesWantedOpen();
        await SetPropertiesOpenAsync(true);
    }

    public void ShowToolboxTab() => QuickPanel = QuickPanelKind.ElementPalette;

    [RelayCommand]
    private Task OpenToolboxTabAsync()
    {
        ShowToolboxTab();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task OpenAssistantTabAsync() => ShowAssistantTab();

    /// <summary>
    /// On phone portrait the canvas gives up the pane height minus the status-bar height at the
    /// bottom, because the pane extends down over the status bar. For example, a pane 300 high with
    /// a 24-unit status bar yields a bottom margin of 276. Elsewhere the canvas gives up the pane
    /// width on the right.
    /// </summary>
    public Thickness CanvasMargin =>
        IsPhoneFullWidthPane
            ? new Thickness(0, 0, 0, Math.Max(0, PropertiesPaneHeight - _statusBarHeight))
            : new Thickness(0, 0, PropertiesWidth, 0);

    /// <summary>
    /// 状态栏右侧让出属性栏宽度；手机端占满宽度。
    /// </summary>
    public Thickness StatusBarMargin =>
        new(0, 0, IsPhoneFullWidthPane ? 0 : PropertiesWidth, 0);

    /// <summary>工具箱开关：工具箱右边缘；清零时降为 0 整体收起。</summary>
    public Thickness ToolboxHandleMargin =>
        new(Math.Max(0, ToolboxWidth), 0, 0, 0);

    /// <summary>
    /// 属性栏开关：紧贴属性栏左边缘。
    /// </summary>
    public Thickness PropertiesHandleMargin => new(0, 0, Math.Max(0, PropertiesWidth), 0);

    /// <summary>属性栏底部开关：位于面板顶边之上，并随软键盘抬升。</summary>
    public Thickness PropertiesBottomHandleMargin =>
        new(0, 0, 0, Math.Max(0, PropertiesPaneHeight - 6 - _statusBarHeight) + RaisedByKeyboard);

    /// <summary>
    /// 竖屏手机布局：属性面板盖在画布上，开关层级需高于面板，返回 60；其余 40。
    /// </summary>
    public double PropertiesHandleZIndex => IsPhoneFullWidthPane ? 60 : 40;

    /// <summary>
    /// 宽屏：无额外边距。
    /// 窄屏：底部加 -_statusBarHeight，让面板伸到状态栏位置（与画布统一）。
    /// </summary>
    public Thickness ToolboxPanelMargin =>
        IsWideLayout
            ? default
            : new Thickness(0, 0, 0, -_statusBarHeight);

    /// <summary>
    /// 属性栏视图在窄屏布局下的偏移：
    /// 底部伸到状态栏位置，并随软键盘抬升。
    /// </summary>
    public Thickness PropertiesPanelMargin =>
        IsWideLayout
            ? default
            : new Thickness(0, 0, 0, -_statusBarHeight + RaisedByKeyboard);

    /// <summary>
    /// The keyboard rise counts only the part of the keyboard above the bottom safe area. For
    /// example, a 320 keyboard over a 34 safe area raises the pane by 286. During inline canvas
    /// editing the pane is not raised at all.
    /// </summary>
    private double RaisedByKeyboard => IsCanvasInlineEditing
        ? 0
        : Math.Max(0, SoftKeyboardHeight - _safeAreaBottom);

    private double _safeAreaBottom;

    /// <summary>ResponsiveChrome 测得的底部系统栏高度（iOS 通常从根容器消耗，Android 残留需补）。</summary>
    public void SetSafeAreaBottom(double height)
    {
        // NaN and negative heights are ignored, but 0 is accepted, so the safe area can be reset
        // to nothing.
        if (double.IsNaN(height) || height < 0) return;
        // Sub-half-unit differences are treated as unchanged, so that measurement jitter does not
        // set off a round of layout notifications.
        if (Math.Abs(_safeAreaBottom - height) < 0.5) return;
        _safeAreaBottom = height;
        RaiseResponsiveLayoutChanged();
    }

    /// <summary>稳定的面板顶部占位抹为零；安全区边距保留在容器内部，
    /// 不再通过改变属性栏高度触发测高/布局循环</summary>
    public Thickness PanelTopInset => default;

    /// <summary>
    /// ResponsiveChrome 测得的状态栏实际高度。
    /// </summary>
    public void SetStatusBarHeight(double height)
    {
        // Unlike the safe area, a height of 0 is rejected here, so this setter can never clear the
        // status-bar height.
        if (double.IsNaN(height) || height <= 0) return;
        if (Math.Abs(_statusBarHeight - height) < 0.5) return;
        _statusBarHeight = height;
        RaiseResponsiveLayoutChanged();
    }

    /// <summary>宿主容器高度。</summary>
    public double HostHeight => _hostHeight;

    /// <summary>
    /// The stored height is passed back unchanged, so only the width can register as changed.
    /// </summary>
    public void SetHostWidth(double width) => SetHostSize(width, _hostHeight);

    public Thickness MyLabelsCardMargin => IsPhoneFullWidthPane
        ? new Thickness(0)
        : new Thickness(32, 32, 32, 32);

    public double MyLabelsCardMaxWidth => IsPhoneFullWidthPane
        ? double.PositiveInfinity
        : 820;

    /// <summary>
    /// Off phone, the card height tracks host height minus 64, kept between 280 and 560. A host 500
    /// high gives 436, and a host 300 high gives 280.
    /// </summary>
    public double MyLabelsCardMaxHeight => IsPhoneFullWidthPane
        ? double.PositiveInfinity
        : Math.Min(560, Math.Max(280, HostHeight - 64));

    public VerticalAlignment MyLabelsCardVerticalAlignment => IsPhoneFullWidthPane
        ? VerticalAlignment.Stretch
        : VerticalAlignment.Center;

    public CornerRadius MyLabelsCardCornerRadius => IsPhoneFullWidthPane
        ? new CornerRadius(0)
        : new CornerRadius(8);

    private void NotifyMyLabelsCardGeometryChanged()
    {
        OnPropertyChanged(nameof(MyLabelsCardMargin));
        OnPropertyChanged(nameof(MyLabelsCardMaxWidth));
        OnPropertyChanged(nameof(MyLabelsCardMaxHeight));
        OnPropertyChanged(nameof(MyLabelsCardVerticalAlignment));
        OnPropertyChanged(nameof(MyLabelsCardCornerRadius));
    }

    /// <summary>
    /// An invalid width rejects the whole call, even when the height is valid. An invalid height on
    /// its own only skips the height update.
    /// </summary>
    public void SetHostSize(double width, double height)
    {
        if (double.IsNaN(width) || width <= 0)
        {
            return;
        }

        var widthChanged = Math.Abs(HostWidth - width) >= 0.5;
        var heightChanged = !double.IsNaN(height) && height > 0 && Math.Abs(_hostHeight - height) >= 0.5;
        if (!widthChanged && !heightChanged)
        {
            return;
        }

        // The height is stored before the width is assigned, so anything reacting to the HostWidth
        // assignment already reads the new height.
        if (heightChanged)
        {
            _hostHeight = height;
        }
        if (widthChanged)
        {
            HostWidth = width;
        }
        else
        {
            // This branch runs only for height-only changes. Here the assistant is resized and the
            // phone pane heights are refreshed and clamped directly.
            Assistant.SetHostSize(HostWidth, _hostHeight, IsWideLayout);
            if (IsPhoneFullWidthPane)
            {
                OnPropertyChanged(nameof(PhonePaneDefaultHeight));
                OnPropertyChanged(nameof(PhonePaneMaxHeight));
                if (IsPropertiesOpen && PropertiesPaneHeight > PhonePaneMaxHeight)
                {
                    PropertiesPaneHeight = PhonePaneMaxHeight;
                }
            }
        }
        // Card geometry is refreshed whichever dimension changed.
        NotifyMyLabelsCardGeometryChanged();
    }

    /// <summary>
    /// Called after status-bar or safe-area changes, because the margins, handles and tile width
    /// below all read those measurements.
    /// </summary>
    private void RaiseResponsiveLayoutChanged()
    {
        OnPropertyChanged(nameof(CanvasMargin));
        OnPropertyChanged(nameof(StatusBarMargin));
        OnPropertyChanged(nameof(ToolboxPanelMargin));
        OnPropertyChanged(nameof(PropertiesPanelMargin));
        OnPropertyChanged(nameof(PanelTopInset));
        OnPropertyChanged(nameof(IsStatusBarVisible));
        OnPropertyChanged(nameof(ToolboxHandleMargin));
        OnPropertyChanged(nameof(PropertiesHandleMargin));
        OnPropertyChanged(nameof(PropertiesHandleZIndex));
        OnPropertyChanged(nameof(PropertiesBottomHandleMargin));
        OnPropertyChanged(nameof(ToolTileWidth));
        OnPropertyChanged(nameof(ToolboxTilesMaxWidth));
    }

    /// <summary>
    /// SoftKeyboardHeight 变化后通知输入栏边距变化。
    /// 由 ResponsiveChrome 每次键盘尺寸变化时调用。
    /// </summary>
    public void ApplySoftKeyboardHeight()
    {
        // 先把高度限制到新的最大值，避免 TwoWay 绑定用旧高度覆盖新值。
        if (!IsCanvasInlineEditing && IsPhoneFullWidthPane && PropertiesPaneHeight > PhonePaneMaxHeight)
        {
            PropertiesPaneHeight = PhonePaneMaxHeight;
        }

        // The notifications follow the clamp, so any two-way binding reads the already-limited
        // pane height.
        OnPropertyChanged(nameof(SoftKeyboardHeight));
        OnPropertyChanged(nameof(PhonePaneMaxHeight));
        OnPropertyChanged(nameof(PhonePaneDefaultHeight));
        OnPropertyChanged(nameof(AssistantComposerPadding));
        OnPropertyChanged(nameof(AssistantComposerCardPadding));
        OnPropertyChanged(nameof(ShowSheetTabBar));
        OnPropertyChanged(nameof(PropertiesPanelMargin));
        OnPropertyChanged(nameof(PropertiesBottomHandleMargin));
    }

    [RelayCommand]
    private Task ToggleToolboxAsync() => SetToolboxOpenAsync(!IsToolboxOpen);

    /// <summary>
    /// The force flag lets the properties pane collapse the toolbox width even when IsToolboxOpen
    /// is already false. Without it, the equality check would return early.
    /// </summary>
    private async Task SetToolboxOpenAsync(bool open, bool force = false)
    {
        if (!force && IsToolboxOpen == open)
        {
            return;
        }

        _toolboxAnimating = true;
        try
        {
            IsToolboxOpen = open;
            // On narrow layouts, opening the toolbox first closes the properties pane. Closing
            // does not call back into the toolbox, so the two methods cannot recurse into each
            // other.
            if (open && !IsWideLayout)
            {
                await SetPropertiesOpenAsync(false);
            }

            // Collapsing targets CollapsedPaneWidth, which is 0 on narrow layouts, so the pane
            // disappears entirely there.
            await AnimatePaneSizeAsync(ToolboxWidth,
                open ? ToolboxExpandedWidth : CollapsedPaneWidth,
                v => ToolboxWidth = v);
        }
        finally
        {
            _toolboxAnimating = false;
        }
    }

    private void ApplyDefaultPropertiesOpen()
    {
        // The flag stays raised for all three assignments and is cleared in finally, even if a
        // setter throws.
        _applyingPropertiesDefault = true;
        try
        {
            IsPropertiesOpen = DefaultPropertiesOpen;
            // On phone portrait the width stays expanded even when the pane is closed, because on
            // that layout the height controls whether the pane is visible.
            PropertiesWidth = IsPhoneFullWidthPane || IsPropertiesOpen
                ? PropertiesExpandedWidth
                : CollapsedPaneWidth;
            if (IsPhoneFullWidthPane)
            {
                PropertiesPaneHeight = IsPropertiesOpen
                    ? PhonePaneDefaultHeight
                    : 0;
            }
        }
        finally
        {
            _applyingPropertiesDefault = false;
        }
    }

    /// <summary>打开新文档：清除用户意图并恢复平台默认。文档内手动切换会在此之后重新开始单独生效。</summary>
    public void ResetPanesForNewDocument()
    {
        // A null wish means the user has no preference, so the platform default applies again.
        _propertiesPaneUserTouched = false;
        _userWantsPropertiesOpen = null;
        ApplyDefaultPropertiesOpen();
    }

    public void MarkPropertiesPaneTouchedByUser() => _propertiesPaneUserTouched = true;

    [RelayCommand]
    private Task TogglePropertiesAsync()
    {
        _propertiesPaneUserTouched = true;
        // The recorded wish is the opposite of the current state, and it is read before the
        // animation flips IsPropertiesOpen.
        _userWantsPropertiesOpen = !IsPropertiesOpen;
        return SetPropertiesOpenAsync(!IsPropertiesOpen);
    }

    private void MarkPropertiesWantedOpen()
    {
        _propertiesPaneUserTouched = true;
        _userWantsPropertiesOpen = true;
    }

    private async Task SetPropertiesOpenAsync(bool open)
    {
        // The latest request is recorded before the guard. A call that arrives mid-animation is
        // therefore remembered and replayed in finally instead of being lost.
        _propertiesTargetOpen = open;
        if (_propertiesAnimating || IsPropertiesOpen == open)
        {
            return;
        }

        _propertiesAnimating = true;
        try
        {
            // IsPropertiesOpen is assigned with _settingPropertiesFromCode raised. The flag is
            // lowered again here and also in finally.
            _settingPropertiesFromCode = true;
            IsPropertiesOpen = open;
            _settingPropertiesFromCode = false;
            // On narrow layouts, opening the pane collapses the toolbox with force, so the toolbox
            // width animates even if its flag was already false.
            if (open && !IsWideLayout)
            {
                await SetToolboxOpenAsync(false, force: true);
            }

            // Phone portrait animates height from the bottom edge. Other layouts animate width.
            if (IsPhoneFullWidthPane)
            {
                await AnimatePaneSizeAsync(PropertiesPaneHeight,
                    open ? PhonePaneDefaultHeight : 0,
                    v => PropertiesPaneHeight = v);
            }
            else
            {
                await AnimatePaneSizeAsync(PropertiesWidth,
                    open ? PropertiesExpandedWidth : CollapsedPaneWidth,
                    v => PropertiesWidth = v);
            }
        }
        finally
        {
            _propertiesAnimating = false;
            _settingPropertiesFromCode = false;
            // Suppose the user asks to open the pane during a close animation. The target becomes
            // true, the close finishes with IsPropertiesOpen false, and this replay starts the
            // open. The replay is not awaited.
            if (IsPropertiesOpen != _propertiesTargetOpen)
            {
                _ = SetPropertiesOpenAsync(_propertiesTargetOpen);
            }
        }
    }

    public void EnsurePropertiesOpen()
    {
        // If the pane is already open, the auto-opening flag is not raised at all.
        if (IsPropertiesOpen) return;
        IsPaneAutoOpening = true;
        _ = AutoOpenPropertiesAsync();
    }

    /// <summary>
    /// 属性面板自动展开进行中的标记。
    /// </summary>
    public bool IsPaneAutoOpening { get; private set; }

    private async Task AutoOpenPropertiesAsync()
    {
        try
        {
            await SetPropertiesOpenAsync(true);
        }
        finally
        {
            // The flag is cleared by EndPaneAutoOpening or, at the latest, 1500 ms after the open
            // attempt ends, even if that attempt threw.
            _ = ClearAutoPaneOpenFallbackAsync();
        }
    }

    private async Task ClearAutoPaneOpenFallbackAsync()
    {
        await Task.Delay(1500);
        IsPaneAutoOpening = false;
    }

    public void EndPaneAutoOpening() => IsPaneAutoOpening = false;

    /// <summary>
    /// Drives widths and heights. Gaps under 0.5 are set at once with no delay. Otherwise the value
    /// follows an ease-out cubic curve, updated about every 15 ms, and ends on an exact set(to).
    /// </summary>
    private static async Task AnimatePaneSizeAsync(double from, double to, Action<double> set, int durationMs = 240)
    {
        // Gaps under half a unit skip the timed loop entirely.
        if (Math.Abs(from - to) < 0.5)
        {
            set(to);
            return;
        }

        var sw = Stopwatch.StartNew();
        while (true)
        {
            // Progress t runs from 0 to 1 over durationMs. The ease-out cubic 1 − (1 − t)³ covers
            // most of the distance early: at t = 0.5 the value has moved 87.5% of the way.
            var t = Math.Min(1, sw.Elapsed.TotalMilliseconds / durationMs);
            var eased = 1 - Math.Pow(1 - t, 3);
            set(from + ((to - from) * eased));
            // The loop exits only after the value for t = 1 has been written, and the final
            // set(to) then writes the exact target.
            if (t >= 1)
            {
                break;
            }

            // Each frame waits at least 15 ms. Timer resolution can stretch the delay, but because
            // progress is based on elapsed time, the total duration stays close to durationMs.
            await Task.Delay(15);
        }
        set(to);
    }

    /// <summary>
    /// Bumping all three counters makes every running snap's setter a no-op. The loops still run to
    /// their end but write nothing. Animations started by the Set…OpenAsync methods do not check
    /// these counters.
    /// </summary>
    internal void CancelPaneSnapAnimations()
    {
        _toolboxSnapGeneration++;
        _propertiesSnapGeneration++;
        _templateBarSnapGeneration++;
    }

    internal async Task SnapToolboxWidthAsync(double target)
    {
        // A new snap supersedes any earlier toolbox snap, because only the callback holding the
        // current generation writes.
        var gen = ++_toolboxSnapGeneration;
        await AnimatePaneSizeAsync(ToolboxWidth, target, v =>
        {
            if (gen != _toolboxSnapGeneration) return;
            ToolboxWidth = v;
        }, durationMs: SnapDurationMs);
    }

    internal async Task SnapPropertiesWidthAsync(double target)
    {
        // Width and height snaps share _propertiesSnapGeneration, so starting either one silences
        // a running snap of the other.
        var gen = ++_propertiesSnapGeneration;
        await AnimatePaneSizeAsync(PropertiesWidth, target, v =>
        {
            if (gen != _propertiesSnapGeneration) return;
            PropertiesWidth = v;
        }, durationMs: SnapDurationMs);
    }

    internal async Task SnapPropertiesPaneHeightAsync(double target)
    {
        var gen = ++_propertiesSnapGeneration;
        await AnimatePaneSizeAsync(PropertiesPaneHeight, target, v =>
        {
            if (gen != _propertiesSnapGeneration) return;
            PropertiesPaneHeight = v;
        }, durationMs: SnapDurationMs);
    }

    internal async Task SnapTemplateBarHeightAsync(double target)
    {
        var gen = ++_templateBarSnapGeneration;
        await AnimatePaneSizeAsync(TemplateBarHeight, target, v =>
        {
            if (gen != _templateBarSnapGeneration) return;
            TemplateBarHeight = v;
        }, durationMs: SnapDurationMs);
    }

    // ---------- 模板与节点管理 ----------


    public ObservableCollection<LabelDocument> Documents { get; }

    public LabelDocument? ActiveDocument
    {
        get => _activeDocument;
        set
        {
            // A null assignment only raises PropertyChanged, so bindings re-read the getter, which
            // still returns the last valid document.
            if (value == null)
            {
                // 拖拽/标签关闭等场景可能设为 null：通知属性但保留最后有效文档，避免命令 NRE 崩溃
                OnPropertyChanged();
                return;
            }
            SetActiveDocument(value);
        }
    }

    private void SetActiveDocument(LabelDocument doc)
    {
        // Reassigning the same instance is a no-op, so the element save and reload below are not
        // repeated.
        if (ReferenceEquals(_activeDocument, doc)) return;
        // Pending card JSON edits and the current elements are written back before the switch, so
        // they land in the document being left.
        FlushCardDataJsonAutoApply();
        if (_activeDocument != null) SaveCurrentTemplateElements();

        // 取消订阅旧文档事件
        if (_activeDocument != null && _pageTemplatesChangedHandler != null) _activeDocument.PageTemplates.CollectionChanged -= _pageTemplatesChangedHandler;

        // Both handlers are stored in fields because a lambda can be unsubscribed only through the
        // same delegate reference.
        if (_activeDocument != null && _activeDocumentPropChangedHandler != null) _activeDocument.PropertyChanged -= _activeDocumentPropChangedHandler;

        _activeDocument = doc;

        // 订阅新文档事件
        if (_activeDocument != null)
        {
            // 页面集合（模板）变更 → 刷新 ActiveDocumentPageCount / IsActiveDocumentSinglePage
            _pageTemplatesChangedHandler = (_, _) =>
            {
                OnPropertyChanged(nameof(ActiveDocumentPageCount));
                OnPropertyChanged(nameof(IsActiveDocumentSinglePage));
            };
            _activeDocument.PageTemplates.CollectionChanged += _pageTemplatesChangedHandler;

            // ActiveTemplate 属性变更（页切换）→ 同步卡片数据源；Name 变更 → 刷新标题。
            _activeDocumentPropChangedHandler = (_, e) =>
            {
                if (e.PropertyName == nameof(LabelDocument.ActiveTemplate))
                {
                    SyncActiveCardDataSource();
                }
                else if (e.PropertyName == nameof(LabelDocument.Name))
                {
                    OnPropertyChanged(nameof(ActiveDocumentName));
                }
            };
            _activeDocument.PropertyChanged += _activeDocumentPropChangedHandler;
        }

        // Elements are loaded and the card source is synced only after the new subscriptions
        // exist, and then every document-dependent property is notified.
        LoadActiveTemplateElements();
        SyncActiveCardDataSource();
        OnPropertyChanged(nameof(ActiveDocument));
        OnPropertyChanged(nameof(ActiveDocumentName));
        OnPropertyChanged(nameof(ActiveTemplate));
        OnPropertyChanged(nameof(HasActiveTemplate));
        OnPropertyChanged(nameof(ActiveDocumentPageCount));
        OnPropertyChanged(nameof(IsActiveDocumentSinglePage));
    }

    /// <summary>
    /// When there is no active document, a localized placeholder name is returned.
    /// </summary>
    public string ActiveDocumentName => _activeDocument?.Name ?? Loc.T("Msg:DocUnnamed");

    public PageTemplate? ActiveTemplate => _activeDocument?.ActiveTemplate;

    public (int Page, int Index)? GetSelectedElementIndex()
    {
        // Returns null when there is no active template or no selection.
        if (_activeDocument?.ActiveTemplate is not { } template || SelectedElement is not { } element)
        {
            return null;
        }

        var index = Elements.IndexOf(element);
        // A selected element that is not in Elements returns null. A template that is missing from
        // PageTemplates reports page 0, because the −1 from IndexOf is floored.
        return index < 0 ? null : (Math.Max(0, _activeDocument.PageTemplates.IndexOf(template)), index);
    }

    public int? GetActiveTemplateIndex()
    {
        if (_activeDocument?.ActiveTemplate is not { } template)
        {
            return null;
        }

        var index = _activeDocument.PageTemplates.IndexOf(template);
        // Unlike GetSelectedElementIndex, a template that is not in PageTemplates yields null
        // rather than 0.
        return index >= 0 ? index : null;
    }
}
