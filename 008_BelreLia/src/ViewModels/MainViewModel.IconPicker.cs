/*
 * Holds the icon library picker and much of the main view model's bindable state, including status
 * bar, panels, link toggles, cloud label, auto save and account display. Choosing a category tab
 * marks that one tab active and rebuilds IconPaletteItems from IconLibrary.ByCategory, with every
 * item wired to the shared PickIconCommand. A pick resolves the icon id to a symbol, then consumes
 * the one-shot IconPaletteReplacesSelection flag. With the flag set and an icon element selected,
 * it swaps that element's icon through the undo stack; otherwise it starts placing a new icon. The
 * remaining fields are observable properties generated by the MVVM toolkit.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Input;
using BelreLia.Commands;
using BelreLia.Core.DataSource;
using BelreLia.Models;
using BelreLia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelreLia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ── 图标库选择器 ──
    // 扫描 IconAssets/*.svg 得到库条目(用户放入 SVG 即出现)→ 按字母/类型分 Tab → 切换刷新素材列表。

    /// <summary>切换到某个图标库 Tab,刷新素材网格。</summary>
    [RelayCommand]
    private void SelectIconCategory(IconCategoryTabViewModel tab)
    {
        // A null tab is ignored, so the tab states and the palette stay as they were.
        if (tab is null)
        {
            return;
        }
        // Reference equality marks only the passed instance active; if that instance is not in
        // IconCategoryTabs, every tab ends up inactive.
        foreach (var t in IconCategoryTabs)
        {
            t.IsActive = ReferenceEquals(t, tab);
        }
        // Clearing first stops icons from the previous category from lingering; an empty category
        // leaves an empty grid.
        IconPaletteItems.Clear();
        foreach (var s in Core.Icons.IconLibrary.ByCategory(tab.Category))
        {
            // Each item shares PickIconCommand, so a click on any palette item goes through
            // PickIcon.
            IconPaletteItems.Add(new IconPaletteItemViewModel(s, PickIconCommand));
        }
    }

    /// <summary>选中/添加某个图标库条目(放置模式;选中改图标模式时改已选图标)。</summary>
    [RelayCommand]
    private void PickIcon(string? iconId)
    {
        // When Find yields no symbol, the method returns before the replace flag is read or
        // cleared, so the flag survives for the next pick.
        var symbol = Core.Icons.IconLibrary.Find(iconId);
        if (symbol is null)
        {
            return;
        }
        // 仅首次「(+)」取用进入放置模式;选中后切换素材是选中图标(备忘 9.13)。
        bool replaceSelection = IconPaletteReplacesSelection;
        // The flag is cleared before branching, so replace mode covers one pick only and later
        // picks place new icons.
        IconPaletteReplacesSelection = false;
        // Replacement needs both the flag and a selected IconSymbolElement; with no selection or
        // another element type, the pick falls through to placement.
        if (replaceSelection && SelectedElement is IconSymbolElement sel)
        {
            // Picking the icon the element already uses pushes no undo entry, but the
            // notifications below are still raised.
            if (!string.Equals(sel.IconId, symbol.Id, StringComparison.Ordinal))
            {
                // The command gets the element plus its old and new ids, so the swap can be undone
                // through UndoStack.
                UndoStack.Execute(new IconSymbolCommand(sel, sel.IconId, symbol.Id));
            }
            // Raised in both sub-cases so the selected icon's name and info text refresh after any
            // replace pick.
            OnPropertyChanged(nameof(SelectedIconName));
            OnPropertyChanged(nameof(SelectedInfo));
        }
        else
        {
            // Placement uses the symbol resolved above, so only ids known to IconLibrary can be
            // placed.
            AddIcon(symbol);
        }
    }

    /// <summary>把图标库里的一个例程图标加进画布(选中即放置,与自定义图标入口对齐)。</summary>
    private void AddIcon(Core.Icons.IconSymbol symbol)
    {
        // The preview tool and the element both use 40 by 40; the factory captures the symbol and
        // builds a fresh element with its Id each time it is called.
        BeginPlacement(new PlacementTool(
            PlacementTool.IconKey, symbol.Name, 40, 40,
            () => new IconSymbolElement { IconId = symbol.Id, Width = 40, Height = 40 }), false);
    }

    // ==================== 状态栏 ====================


    [ObservableProperty]
    private ElementBase? _selectedElement;

    [ObservableProperty]
    private double _zoomLevel = 1.0;

    [ObservableProperty]
    private bool _isCanvasInlineEditing;

    /// <summary>属性面板上半部分的高度(可拖动分隔条调节,备忘 3.2.1)</summary>
    [ObservableProperty]
    private double _propertiesPaneHeight = 320;

    /// <summary>模板切换横条是否展开</summary>
    [ObservableProperty]
    private bool _isTemplateBarOpen;

    /// <summary>模板横条内容区的固定高度</summary>
    [ObservableProperty]
    private double _templateBarHeight = 300;

    /// <summary>
    /// 主内容区载体（画布 + 浮动面板）的宽度,由 MainWindow 跟随 window.ActualWidth 推送。
    /// 用于按窗口宽度自适应两侧浮动面板的展开宽度。
    /// </summary>
    [ObservableProperty]
    private double _hostWidth;

    /// <summary>左侧元素库浮层是否打开(运行时状态)</summary>
    [ObservableProperty]
    private bool _isToolboxOpen;

    /// <summary>左侧元素库浮层展开宽度(由 OnHostWidthChanged 自适应,固定)</summary>
    [ObservableProperty]
    private double _toolboxWidth;

    /// <summary>右侧属性面板浮层是否打开(运行时状态)</summary>
    [ObservableProperty]
    private bool _isPropertiesOpen;

    /// <summary>右侧属性面板浮层展开宽度(由 OnHostWidthChanged 自适应,固定)</summary>
    [ObservableProperty]
    private double _propertiesWidth;

    /// <summary>右侧动态快捷面板种类(<see cref="QuickPanelKind"/>)</summary>
    [ObservableProperty]
    private QuickPanelKind _quickPanel = QuickPanelKind.None;

    // ---- 快捷面板 UI 状态(链接联动) ----
    // 备忘 7.26:随面板操作持久化、跨项目保留(存 userConfig.json;新项目默认值 沿用上次)。

    [ObservableProperty] private bool _linkSizeFields = true;
    /// <summary>
    /// Like the size link above, the padding, margin, corner and border width links start true, so
    /// these fields stay linked until the user turns that off.
    /// </summary>
    [ObservableProperty] private bool _linkPaddingFields = true;
    [ObservableProperty] private bool _linkMarginFields = true;
    [ObservableProperty] private bool _linkCornerFields = true;
    [ObservableProperty] private bool _linkBorderWidthFields = true;

    // ==================== 标签底图元素(云端标签,如 AI 推荐标签/活动专题角标) ====================

    /// <summary>当前使用的云端标签库条目 id(null = 无云端标签)。</summary>
    [ObservableProperty]
    private Guid? _cloudLabelId;

    /// <summary>当前使用的云端标签库名称(切换后会重新填充模板)。</summary>
    [ObservableProperty]
    private string? _cloudLabelName;

    /// <summary>
    /// 标签库条目是否按类型分类显示(备忘 9.15.8)。
    /// 开 = 输出项目时把「标签/活动专题角标」各归一级目录(output/model/labels/、output/model/feature_icons/);
    /// 关 = 都进同一个 output/model/labels/(与原行为一致)。
    /// 随项目保存/加载(备忘 9.9)。
    /// </summary>
    [ObservableProperty]
    private bool _showLabelCategories;

    // ==================== 自动保存 ====================
    // 备忘 5.17(桌面):布局/数据变更后经 1.7s 防抖自动落盘当前项目;
    // 开关随工程持久化为工程属性(旧工程缺省 = 开;新建工程沿用上次状态,备忘 5.7.1(23))。

    /// <summary>
    /// 自动保存开关(FAB 上翻按钮切换,备忘 5.17;6.8 起改素材标签数钮控开关)。
    /// 关闭时除写入文件外其余逻辑全部仍执行(不隔离变更通知)。
    /// </summary>
    [ObservableProperty]
    private bool _autoSaveEnabled;

    // ==================== 用户账户(云端保存 + 企业空间共享库) ====================
    // 备忘 1.1.5 / 1.4.6:纯 UI 绑定面(账户中心视图);真正的 HTTP 在 ApiClient/后端阶段 2.

    /// <summary>账户中心可视区「积分按钮 + 用户名按钮」的合并文字(如 "1800 | 免费用户")。</summary>
    [ObservableProperty]
    private string _userPointsText = string.Empty;

    /// <summary>仅积分的短文字(宽度不足时优先显示,备忘 5.15.2)。</summary>
    [ObservableProperty]
    private string _userPointsShortText = string.Empty;

    /// <summary>仅用户名的短文字(宽度不足时优先显示,备忘 5.15.2)。</summary>
    [ObservableProperty]
    private string _userMemberText = string.Empty;

    /// <summary>有钱包档案时置 true(标识按钮仅展示 …,备忘 5.16.6.1)。</summary>
    [ObservableProperty]
    private bool _hasWalletInfo;

    /// <summary>当前账号是否在有效期内的企业/团队成员(备忘 5.9.1:此类账号无私有数据)。</summary>
    [ObservableProperty]
    private bool _isEnterpriseMember;

    /// <summary>所在企业/团队库被企业管理员设为只读(诊断信息在企业空间更多标签,备忘 5.9.1)。</summary>
    [ObservableProperty]
    private bool _isFontLibraryLocked;

    /// <summary>按钮显示文字(有团队时为「个人 | 共享 |」,备忘 5.15.4)。</summary>
    [ObservableProperty]
    private string _enterpriseSpaceText = string.Empty;

    /// <summary>当前团队显示文字(选中团队,备忘 5.15.4)。</summary>
    [ObservableProperty]
    private string _currentEnterpriseText = string.Empty;

    /// <summary>运行模式标签:「软件模式」或选中的脚本标题(备忘 5.5:按钮视觉外置管理)。</summary>
    [ObservableProperty]
    private string _scriptPreview = "非脚本模式";

    /// <summary>
    /// 产品的优先输出数据源(备忘 9.13.10):数据源测试执行结果与「全部输出」同步写入覆盖写回
    /// (产品.dataSource),以便发布时写入云端产品记录、模拟器仅用它做占位。
    /// </summary>
    [ObservableProperty]
    private DataSourceDefinition? _lastFetchedDataSource;

    /// <summary>卡片数据 JSON 覆盖模式下(各源 mapping 均未匹配)决定卡片数据的 JSON 源文本键。</summary>
    [ObservableProperty]
    private bool _isCardDataJsonMode;
}
