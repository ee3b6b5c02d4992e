using System.Collections.ObjectModel;
using System.ComponentModel;
using BelreLia.Core.Export;
using BelreLia.Core.Icons;
using BelreLia.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.ViewModels;

/// <summary>
/// 画布的页面尺寸、缩放与标尺显示，形状 / 图标面板，以及打印排版（纸张、行列、张数）。
/// </summary>
public partial class MainViewModel
{
    // ── 页面尺寸 ──

    /// <summary>当前卡片的宽（mm）；没有卡片时按新卡片的默认 100 × 60。</summary>
    public double PageWidthMm => ActiveTemplate?.WidthMm ?? 100;

    public double PageHeightMm => ActiveTemplate?.HeightMm ?? 60;

    public double PageWidthPx => PageWidthMm * PxPerMm;

    public double PageHeightPx => PageHeightMm * PxPerMm;

    /// <summary>跟随当前卡片的尺寸变化（页面设置、撤销）刷新页面尺寸。</summary>
    private void WatchActiveTemplate()
    {
        if (_watchedTemplate is not null)
            _watchedTemplate.PropertyChanged -= OnWatchedTemplatePropertyChanged;
        _watchedTemplate = ActiveTemplate;
        if (_watchedTemplate is not null)
            _watchedTemplate.PropertyChanged += OnWatchedTemplatePropertyChanged;
    }

    private void OnWatchedTemplatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PageTemplate.WidthMm) or nameof(PageTemplate.HeightMm))
            RaisePageMetricsChanged();
    }

    private void RaisePageMetricsChanged()
    {
        OnPropertyChanged(nameof(PageWidthMm));
        OnPropertyChanged(nameof(PageHeightMm));
        OnPropertyChanged(nameof(PageWidthPx));
        OnPropertyChanged(nameof(PageHeightPx));
        RaisePrintLayoutChanged();
    }

    /// <summary>
    /// 画布内容至少铺满视口（参数为视口按当前缩放折算的尺寸），且在页面四周留出 WorkAreaMarginPx 的工作区。
    /// </summary>
    public void EnsureCanvasContentSize(double viewportWidth, double viewportHeight)
    {
        CanvasContentWidthPx = Math.Max(viewportWidth, PageWidthPx + 2 * WorkAreaMarginPx);
        CanvasContentHeightPx = Math.Max(viewportHeight, PageHeightPx + 2 * WorkAreaMarginPx);
    }

    // ── 缩放与标尺 ──

    /// <summary>如 "125%"。</summary>
    public string ZoomDisplay => $"{ZoomLevel * 100:0}%";

    /// <summary>选中框等叠加线在屏幕上保持 1 px，不随缩放变粗变细。</summary>
    public double OverlayStrokeThickness => 1 / Math.Max(ZoomLevel, 0.01);

    public bool ShowCanvasGrid => !IsPreviewMode;

    /// <summary>标尺关闭时，拖动元素期间仍半透明地露出来（peek），便于对位。</summary>
    public bool ShowRulers => !IsPreviewMode && (IsRulerVisible || _isRulerPeek);

    public double RulerOpacity => IsRulerVisible ? 1 : 0.6;

    /// <summary>标尺开关按钮：关闭时变淡。</summary>
    public double RulerButtonOpacity => IsRulerVisible ? 1 : 0.5;

    public void SetRulerPeek(bool peek)
    {
        if (_isRulerPeek == peek) return;
        _isRulerPeek = peek;
        OnPropertyChanged(nameof(ShowRulers));
    }

    // ── 形状与图标面板 ──

    public ObservableCollection<ShapePaletteItemViewModel> ShapePaletteItems { get; } = new();

    public ObservableCollection<IconCategoryTabViewModel> IconCategoryTabs { get; } = new();

    public ObservableCollection<IconPaletteItemViewModel> IconPaletteItems { get; } = new();

    /// <summary>从属性面板点「更换图标」后置位：下一次点选图标替换已选图标，而不是放置新图标。</summary>
    [ObservableProperty] private bool _iconPaletteReplacesSelection;

    public bool IsShapeOrIconToolActive => IsShapeToolActive || IsIconToolActive;

    public bool IsIconPaletteTabActive => !IsShapePaletteTabActive;

    public string SelectedIconName => (SelectedElement as IconSymbolElement)?.IconName ?? string.Empty;

    private void SetIconCategoryTabsHighlighted(bool highlighted)
    {
        foreach (var tab in IconCategoryTabs) tab.PaletteVisible = highlighted;
    }

    private void BuildPalettes()
    {
        foreach (var kind in Enum.GetValues<ShapeKind>())
            ShapePaletteItems.Add(new ShapePaletteItemViewModel(kind, AddShapeCommand));
        foreach (var category in IconLibrary.Categories)
            IconCategoryTabs.Add(new IconCategoryTabViewModel(category, SelectIconCategoryCommand));
        if (IconCategoryTabs.Count > 0)
            SelectIconCategory(IconCategoryTabs[0]);
        SetIconCategoryTabsHighlighted(!IsShapePaletteTabActive);
    }

    // ── 打印排版 ──

    /// <summary>当前卡片按打印设置（纸张、边距、间距、行列或自动排满）排到一张纸上的版式。</summary>
    public SheetLayout PrintSheetLayout => SheetLayoutFor(PageWidthMm, PageHeightMm);

    /// <summary>当前卡片要出的纸张数。</summary>
    public int PrintSheetCount => ActiveTemplate is { } card ? GetPrintSheetCount(card) : 1;

    /// <summary>如 "A4（210 × 297 mm）· 3 行 × 2 列 · 共 2 张"。</summary>
    public string PrintLayoutText
    {
        get
        {
            var layout = PrintSheetLayout;
            var paper = PrintPapers[Math.Clamp(PrintPaperIndex, 0, PrintPapers.Length - 1)].Name;
            return $"{paper} · {layout.Rows} 行 × {layout.Columns} 列 · 共 {PrintSheetCount} 张";
        }
    }

    /// <summary>
    /// 一张卡片要出的纸张数：每条记录（从当前记录起；没有记录数据时算一条）打印 PrintCopies 份，
    /// 按每张纸的格数向上取整。
    /// </summary>
    public int GetPrintSheetCount(PageTemplate card)
    {
        var layout = SheetLayoutFor(card.WidthMm, card.HeightMm);
        var ds = ReferenceEquals(card, ActiveTemplate) ? DataSourceService.ActiveDataSource : card.DataSource;
        var records = ds is { TotalRecords: > 0 } ? Math.Max(1, ds.TotalRecords - ds.CurrentRecordIndex) : 1;
        var labels = records * Math.Max(1, PrintCopies);
        return (labels + layout.CellCount - 1) / layout.CellCount;
    }

    private SheetLayout SheetLayoutFor(double labelWidthMm, double labelHeightMm)
    {
        var paper = PrintPapers[Math.Clamp(PrintPaperIndex, 0, PrintPapers.Length - 1)];
        // The 0 × 0 paper is the label itself: one cell, no margin.
        if (paper.WidthMm <= 0 || paper.HeightMm <= 0)
            return SheetLayout.Create(labelWidthMm, labelHeightMm, labelWidthMm, labelHeightMm, 0, 0, 0, 1, 1, center: false);
        var (rows, columns) = PrintAutoArrange
            ? SheetLayout.FitCount(paper.WidthMm, paper.HeightMm, labelWidthMm, labelHeightMm, PrintMarginMm, PrintSpacingXMm, PrintSpacingYMm)
            : (PrintRows, PrintColumns);
        return SheetLayout.Create(paper.WidthMm, paper.HeightMm, labelWidthMm, labelHeightMm,
            PrintMarginMm, PrintSpacingXMm, PrintSpacingYMm, rows, columns, center: PrintAutoArrange);
    }

    /// <summary>打印设置变了：版式、张数和说明文字都要重算。</summary>
    private void RaisePrintLayoutChanged()
    {
        OnPropertyChanged(nameof(PrintSheetLayout));
        NotifyPrintSheets();
    }

    /// <summary>记录或份数变了：张数和说明文字要重算，当前纸张序号收回范围内。</summary>
    private void NotifyPrintSheets()
    {
        PrintSheetIndex = Math.Clamp(PrintSheetIndex, 0, Math.Max(0, PrintSheetCount - 1));
        OnPropertyChanged(nameof(PrintSheetCount));
        OnPropertyChanged(nameof(PrintLayoutText));
    }

    /// <summary>
    /// 打印 / 预览逐格取数：切到当前数据源的第 index 条记录并刷新画布绑定；越界返回 false。
    /// </summary>
    public bool NavigateToRecord(int index)
    {
        var ds = DataSourceService.ActiveDataSource;
        if (ds is null || index < 0 || index >= ds.Records.Count) return false;
        DataSourceService.NavigateTo(ds, index);
        RefreshBindings();
        return true;
    }
}
