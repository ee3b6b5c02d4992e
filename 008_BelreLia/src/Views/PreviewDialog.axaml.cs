/*
 * A print preview and export settings panel. The constructors first set the process culture and
 * load the markup. They then copy the view model's saved format, DPI, paper, layout and copies
 * into the controls, wire attach, detach and resize events, and build the card list. Resizing
 * moves the settings pane between a right sidebar and a collapsible bottom drawer, and can trigger
 * an automatic zoom-to-fit. DPI handlers write choices back to the view model and, in
 * printer-bridge mode, into PrinterConfig. Status and error messages go through SetHint, which
 * also mirrors them into the view model's status text.
 */
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Core.Integration;
using BelreLia.Core.Printing;
using BelreLia.Hosting;
using BelreLia.Models;
using BelreLia.Services.Sharing;
using BelreLia.ViewModels;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons.Avalonia;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Globalization;

namespace BelreLia.Views;

/// <summary>
/// 打印预览。打印参数可调：份数 / 排版 N×M / 边距 / 格间距 / 自动排版 / 纸张 / 卡片。
/// </summary>
public partial class PreviewDialog : UserControl
{
    /// <summary>
    /// Stays null when the parameterless constructor is used, so handlers that need it check and
    /// return early.
    /// </summary>
    private readonly MainViewModel? _vm;
    /// <summary>
    /// Set while the constructor pushes stored values into controls, so the DPI handlers return
    /// instead of writing the same values back to the view model and printer config.
    /// </summary>
    private bool _syncing;
    private Guid? _lastComplianceLogId;
    private bool? _lastCompliancePassed;
    private bool _printerBusy;
    private bool _printerInitialized;
    private bool _printerSyncing;
    private bool _refreshingBoundData;

    private readonly ObservableCollection<PreviewCardOption> _cardOptions = [];
    private readonly List<(PageTemplate Template, int Index)> _previewPages = [];
    private readonly List<RenderTargetBitmap> _pageBitmaps = [];
    private readonly List<PreviewPageVisual> _pageVisuals = [];
    /// <summary>
    /// Page size in millimetres, defaulting to 100 × 60.
    /// </summary>
    private double _pageWidthMm = 100, _pageHeightMm = 60;
    private double _zoom = 1;
    private bool _autoFit = true;              // true = 缩放跟随预览区大小（自动铺满）
    private readonly Dictionary<Guid, PendingCheckpoint> _pendingCheckpoints = [];

    private const int StackPreviewDpiMin = 96;
    private const int StackPreviewDpiMax = 600;
    private const double MaxPreviewPixels = 24_000_000;
    private const int MaxStackPages = 20;
    /// <summary>
    /// The number of records in the sample data.
    /// </summary>
    private const int MockRecordCount = 50;

    public PreviewDialog()
    {
        // A missing localizer or blank culture name falls back to "zh-Hans". Setting the current
        // and default thread cultures before InitializeComponent makes culture-sensitive
        // formatting during markup loading, and on threads started later, use the same culture.
        var culture = UiLocalizer.Current?.CurrentCulture;
        var loc = global::System.Globalization.CultureInfo.GetCultureInfo(string.IsNullOrWhiteSpace(culture) ? "zh-Hans" : culture);
        global::System.Globalization.CultureInfo.CurrentCulture = loc;
        global::System.Globalization.CultureInfo.CurrentUICulture = loc;
        global::System.Globalization.CultureInfo.DefaultThreadCurrentCulture = loc;
        global::System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = loc;
        InitializeComponent();
        // The "mobile" style class lets the markup restyle the panel on Android and iOS.
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
            Classes.Add("mobile");
        _vm = null;
    }

    /// <summary>
    /// Chains to the parameterless constructor so culture and components exist before any control
    /// is touched.
    /// </summary>
    public PreviewDialog(MainViewModel vm) : this()
    {
        _vm = vm;
        // 预览区尺寸变化（手机切横/竖屏、键盘弹出等）→ 若处于"自动铺满"模式则重算缩放
        if (PreviewScroll is { } sc)
            sc.SizeChanged += (_, _) => { if (_autoFit) ZoomToFit(); };
        _syncing = true;
        // Format index is clamped to 0..4 and DPI index to 0..3, the four choices mapped by the
        // Dpi property.
        if (FormatCombo is { } fc) fc.SelectedIndex = Math.Clamp(_vm.LastExportFormatIndex, 0, 4);
        if (DpiCombo is { } dc) dc.SelectedIndex = Math.Clamp(_vm.LastExportDpiIndex, 0, 3);
        if (DpiPrinterBox is { } dp) dp.IsChecked = _vm.LastExportDpiIsPrinter;
        _syncing = false;
        // Runs after the DPI combo has been restored, so Dpi here reflects the saved index; only
        // bridge mode pushes it into the printer DPI.
        if (_vm.LastExportDpiIsPrinter)
            PrinterConfig.Dpi = Dpi;   // 打印桥接模式：打印 DPI 跟随当前选择
        if (PaperCombo is { } pc)
        {
            // Paper names come from the first element of each PrintPapers entry, and the saved
            // index is clamped to that array's range.
            pc.ItemsSource = MainViewModel.PrintPapers.Select(p => p.Item1).ToList();
            pc.SelectedIndex = Math.Clamp(_vm.PrintPaperIndex, 0, MainViewModel.PrintPapers.Length - 1);
        }
        _syncing = true;
        if (AutoArrangeBox is { } aa) aa.IsChecked = _vm.PrintAutoArrange;
        // Rows and columns are kept between 1 and SheetLayout.MaxRows / MaxColumns, which are 50.
        if (RowsBox is { } rn) rn.Value = Math.Clamp(_vm.PrintRows, 1, Core.Export.SheetLayout.MaxRows);
        if (ColumnsBox is { } cln) cln.Value = Math.Clamp(_vm.PrintColumns, 1, Core.Export.SheetLayout.MaxColumns);
        // Margin and spacing are cast to decimal for the numeric boxes; only the horizontal
        // spacing value is shown.
        if (MarginBox is { } mg) mg.Value = (decimal)_vm.PrintMarginMm;
        if (SpacingBox is { } sp) sp.Value = (decimal)_vm.PrintSpacingXMm;
        if (CopiesBox is { } cp) cp.Value = Math.Clamp(_vm.PrintCopies, 1, 999);
        _syncing = false;
        // The list is bound before RefreshCardOptions so the refreshed options appear in it.
        if (CardsList is { } cl) cl.ItemsSource = _cardOptions;
        RefreshCardOptions();
        // Every time the panel is shown again, auto-fit is re-enabled and cards, preview, sharer
        // label, printer button and layout are rebuilt; the printer section loads without being
        // awaited.
        AttachedToVisualTree += (_, _) => { _autoFit = true; RefreshCardOptions(); Render(); ApplySharerLabel(); UpdatePrinterButton(); UpdateResponsiveLayout(); _ = EnsurePrinterSectionAsync(); };
        // Leaving the visual tree frees the preview bitmaps and the view model's runtime preview
        // data.
        DetachedFromVisualTree += (_, _) => { ClearBitmap(); _vm?.ClearPreviewRuntimeDataSources(); };
        SizeChanged += (_, _) => UpdateResponsiveLayout();
    }

    /// <summary>窄窗口响应：宽度 &lt; 600 → 侧栏从右侧栏切换为底部可折叠抽屉，预览不再被 304px 硬吃掉。</summary>
    private const double CompactWidth = 600;
    /// <summary>
    /// Last computed narrow-mode state, used to detect layout changes.
    /// </summary>
    private bool _compact;
    /// <summary>
    /// User's drawer toggle; it only matters in narrow mode.
    /// </summary>
    private bool _settingsExpanded;
    private bool _settingsShown;

    /// <summary>
    /// Example: at width 480 and height 800, the pane docks at the bottom with automatic width and
    /// a top border, and its scroll area is capped at max(160, 240) = 240. At width 800 it docks
    /// right at 304 wide with settings always visible.
    /// </summary>
    private void UpdateResponsiveLayout()
    {
        if (SettingsPane is not { } pane) return;
        double w = Bounds.Width;
        // Width is zero before the first layout pass, so nothing is decided yet.
        if (w <= 0) return; // 尚未布局
        bool compact = w < CompactWidth;
        bool expanded = !compact || _settingsExpanded;
        DockPanel.SetDock(pane, compact ? Dock.Bottom : Dock.Right);
        pane.Width = compact ? double.NaN : 304;
        pane.BorderThickness = compact ? new Thickness(0, 1, 0, 0) : new Thickness(1, 0, 0, 0);
        if (this.FindControl<MaterialIcon>("SettingsChevronUp") is { } up) up.IsVisible = compact && !expanded;
        if (this.FindControl<MaterialIcon>("SettingsChevronDown") is { } down) down.IsVisible = compact && expanded;
        if (this.FindControl<ScrollViewer>("SettingsScroll") is { } sv)
        {
            sv.IsVisible = expanded;
            sv.MaxHeight = compact ? Math.Max(160, Bounds.Height * 0.3) : double.PositiveInfinity;
        }
        // Compared before the fields are updated. The refit is posted at Background priority so it
        // runs after the pending layout has measured the new sizes.
        bool layoutChanged = compact != _compact || expanded != _settingsShown;
        _compact = compact;
        _settingsShown = expanded;
        ApplyPreviewAlignment(); // 空预览 / 单页在可视区居中
        if (layoutChanged && _autoFit)
            Dispatcher.UIThread.Post(ZoomToFit, DispatcherPriority.Background);
    }

    /// <summary>窄屏自动铺满且至多一页时垂直居中（四周留白）；否则保持顶部起排。</summary>
    private void ApplyPreviewAlignment()
    {
        if (PageBorder is not { } page) return;
        // For example, a narrow window in auto-fit mode with zero or one page centres the page
        // with 12 margin on every side.
        bool centered = _compact && _autoFit && _previewPages.Count <= 1;
        var align = centered ? VerticalAlignment.Center : VerticalAlignment.Top;
        var margin = centered ? new Thickness(12) : new Thickness(28, 8, 28, 28);
        // Properties are assigned only when they differ, avoiding needless layout invalidation on
        // every resize.
        if (page.VerticalAlignment != align) page.VerticalAlignment = align;
        if (page.Margin != margin) page.Margin = margin;
    }

    private void OnSettingsHeaderTapped(object? sender, PointerReleasedEventArgs e)
    {
        // In wide mode the pane is always expanded, so taps on the header are ignored.
        if (!_compact) return;
        ToggleSettingsDrawer();
        e.Handled = true;
    }

    internal void ToggleSettingsDrawer()
    {
        // In wide mode the flag still flips, but it has no visible effect until the window becomes
        // narrow.
        _settingsExpanded = !_settingsExpanded;
        UpdateResponsiveLayout();
    }

    private void ApplySharerLabel()
    {
        // The export button keeps its markup label unless a sharer service is registered and
        // reports itself supported.
        if (this.FindControl<Button>("ExportBtn") is not { } btn) return;
        var sharer = ServiceLocator.TryGetService<Services.Sharing.IOutputSharer>();
        if (sharer is null || !sharer.IsSupported) return;
        btn.Content = sharer.ActionLabel;
        ToolTip.SetTip(btn, $"{sharer.ActionLabel}（弹系统面板：微信 / 相册 / 文件…）");
    }

    /// <summary>
    /// Falls back to the first format if the combo is absent.
    /// </summary>
    private int FormatIndex => FormatCombo?.SelectedIndex ?? 0;
    /// <summary>显式 DPI 选择：0 96 / 1 203 / 2 300 / 3 600</summary>
    private int DpiOptionIndex => DpiCombo?.SelectedIndex ?? 1;
    /// <summary>预览 / 导出的目标 dpi；只有打印桥接模式会把它写入物理打印 DPI。</summary>
    private int Dpi => DpiOptionIndex switch { 0 => 96, 1 => 203, 2 => 300, 3 => 600, _ => 203 };

    private async Task SaveComplianceReportAsync(string fileName, string content)
    {
        try
        {
            var provider = DialogHost.Resolve(this)?.StorageProvider;
            // Thrown here so the catch below reports a missing storage host the same way as write
            // failures.
            if (provider is null) throw new InvalidOperationException("当前宿主不支持文件选择");
            var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Loc.T("Preview:ComplianceReport"),
                SuggestedFileName = string.IsNullOrWhiteSpace(fileName)
                    ? $"compliance-{DateTime.Now:yyyyMMdd-HHmm}.txt"
                    : fileName,
                DefaultExtension = "txt",
                FileTypeChoices = [new FilePickerFileType("TXT") { Patterns = new[] { "*.txt" } }],
            });
            // A cancelled picker returns silently, without a hint.
            if (file is null) return;
            // Non-file URIs, as on some mobile storage providers, have no local path, so the file
            // name is shown instead.
            var path = file.Path.IsFile ? file.Path.LocalPath : file.Name;
            // The writer is disposed first, flushing its UTF-8 output into the stream before the
            // stream closes.
            await using (var stream = await file.OpenWriteAsync())
            await using (var writer = new StreamWriter(stream, Encoding.UTF8))
                await writer.WriteAsync(content);
            SetHint(string.Format(Loc.T("Preview:ComplianceReportSaved"), path), false);
        }
        catch (Exception ex)
        {
            SetHint("导出合规报告失败：" + UserFacingError.Describe(ex), false);
        }
    }
    private void OnFormatChanged(object? sender, SelectionChangedEventArgs e)
    {
        // This handler has no _syncing guard, so restoring the combo in the constructor writes the
        // same clamped value back.
        if (_vm is not null) _vm.LastExportFormatIndex = FormatIndex; // 工作台下拉与预览同步
    }
    /// <summary>DPI 改变：预览按所选 dpi 重绘；只有勾选打印机 DPI 时才写入打印桥接。</summary>
    private void OnDpiChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncing || _vm is null) return;
        _vm.LastExportDpiIndex = Math.Clamp(DpiOptionIndex, 0, 3);
        // The printer DPI changes only in bridge mode, but the preview is re-rendered at the new
        // DPI in both modes.
        if (DpiPrinterBox?.IsChecked == true)
        {
            PrinterConfig.Dpi = Dpi;
            PrinterConfig.UpdateCurrentDpi(Dpi);
        }
        Render();
    }
    private void OnDpiPrinterChanged(object? sender, RoutedEventArgs e)
    {
        if (_syncing || _vm is null) return;
        bool bridge = DpiPrinterBox?.IsChecked == true;
        _vm.LastExportDpiIsPrinter = bridge;
        if (bridge)
        {
            PrinterConfig.Dpi = Dpi;
            PrinterConfig.UpdateCurrentDpi(Dpi);
            SetHint($"打印按 {Dpi}dpi 出纸（请确认与打印机原生分辨率一致）");
        }
        else
        {
            // Unchecking leaves PrinterConfig.Dpi at its previous value, which the hint reports.
            SetHint($"DPI 仅用于预览 / 导出；打印仍按 {PrinterConfig.Dpi}dpi");
        }
    }
    private void SetHint(string message, bool showPluginDownload = false)
    {
        if (this.FindControl<Border>("HintBar") is { } hb) hb.IsVisible = true;
        if (this.FindControl<TextBlock>("HintText") is { } ht)
        {
            ht.Text = message;
            // 约 54% 黑（提示语句）
            ht.Foreground = new SolidColorBrush(Color.Parse("#8A000000"));
        }
        // The download button is hidden unless a caller explicitly asks for it, so each ordinary
        // hint clears it.
        if (this.FindControl<Button>("DownloadPluginBtn") is { } db) db.IsVisible = showPluginDownload;
        if (_vm is not null) _vm.StatusText = message;
    }
    private void OnDownloadPluginClick(object? sender, RoutedEventArgs e) => _ = OpenPluginDownloadPageAsync();

    private async Task OpenPluginDownloadPageAsync()
    {
        const string url = "https://vendor.example/designer/downloads/";
        var launcher = TopLevel.GetTopLevel(this)?.Launcher;
        // Without a launcher, the hint keeps the download button visible so the user can try
        // again.
        if (launcher is null) { SetHint("无法打开浏览器，请手动访问 " + url, true); return; }
        try { await launcher.LaunchUriAsync(new Uri(url)); }
        catch (Exception ex) { SetHint("打开下载页失败：" + ex.Message + "，请手动访问 " + url, true); }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Base handling runs first, then Escape closes the panel through DialogHost and marks the
        // key as handled.
        if (e.Key == Key.Escape) { DialogHost.CloseDialog(this); e.Handled = true; }
    }
}
