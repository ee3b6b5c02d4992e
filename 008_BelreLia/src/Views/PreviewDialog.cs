/*
 * Builds a stacked print preview of label sheets and manages which cards are shown, zoomed and
 * selected. Render renders each preview page to a bitmap at a DPI limited by a total pixel budget
 * and adds one captioned, clickable page per sheet to PreviewPagesPanel. During each sheet render,
 * a per-cell callback moves the data source to that cell's record and feeds it serial values from
 * a window fetched once by BuildSerialRuns. The record and serial previews are restored
 * afterwards, and CommitSerials later advances the counters by the number of values used. Zoom
 * state (_zoom, _autoFit) sizes every page from millimetres at 96 px per inch, and the card list
 * switches the view model's active template before re-rendering.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BelreLia.Core.DataSource;
using BelreLia.Core.Export;
using BelreLia.Core.Printing;
using BelreLia.Core.Serialization;
using BelreLia.Models;
using BelreLia.ViewModels;
using SkiaSharp;

namespace BelreLia.Views;

public partial class PreviewDialog : UserControl
{
    private void Render()
    {
        RebuildPreviewPages();
        SheetLayout layout = _vm.PrintSheetLayout;
        // Compared before _pageWidthMm/_pageHeightMm are overwritten below, so paperChanged is
        // true only when the layout's paper differs by more than 0.01 mm from the last render.
        bool paperChanged = System.Math.Abs(_pageWidthMm - layout.PaperWidthMm) > 0.01 ||
                            System.Math.Abs(_pageHeightMm - layout.PaperHeightMm) > 0.01;
        _pageWidthMm = layout.PaperWidthMm;
        _pageHeightMm = layout.PaperHeightMm;

        int pages = _vm.PrintSheetCount;
        // With zero sheets the upper bound is Max(0, -1) = 0, so the index becomes 0 rather than
        // throwing from Clamp.
        int index = System.Math.Clamp(_vm.PrintSheetIndex, 0, System.Math.Max(0, pages - 1));
        _vm.PrintSheetIndex = index;

        // Old bitmaps are disposed before their visuals and panel children are dropped, because
        // _pageBitmaps owns them.
        DisposePageBitmaps();
        _pageVisuals.Clear();
        StackPanel? pagesPanel = this.FindControl<StackPanel>("PreviewPagesPanel");
        pagesPanel?.Children.Clear();
        PageTemplate? card = _vm.ActiveTemplate;
        if (card != null)
        {
            int allPages = _previewPages.Count;
            int basePreviewDpi = Dpi;
            // The preview never exceeds the export Dpi; it only drops lower when the page-count
            // budget in PreviewDpiFor demands it.
            int previewDpi = System.Math.Min(basePreviewDpi, PreviewDpiFor(allPages));
            // Serial runs are built once and shared by every sheet, so each sheet reads its own
            // slice of the same value window.
            List<SerialRun> serialRuns = BuildSerialRuns();
            int shown = 0;
            // page and shown advance together, so at most MaxStackPages sheets are rendered and
            // shown counts them.
            for (int page = 0; page < allPages && shown < MaxStackPages; page++, shown++)
            {
                RenderTargetBitmap bitmap = RenderSheetBitmap(page, previewDpi, serialRuns, null, true);
                _pageBitmaps.Add(bitmap);
                AddPreviewPage(card, page, bitmap, _pageWidthMm, _pageHeightMm, shown, allPages);
            }

            if (previewDpi < basePreviewDpi)
            {
                SetHint($"页数较多，预览按 {previewDpi}dpi 渲染；导出仍按 {basePreviewDpi}dpi", false);
            }

            // When some pages are not rendered, a trailing caption such as "1–20 / 35" reports how
            // many are shown.
            if (allPages > shown)
            {
                if (pagesPanel != null)
                {
                    var pageChildren = pagesPanel.Children;
                    var caption = new TextBlock { Text = $"1–{shown} / {allPages}" };
                    caption.Classes.Add("page-caption");
                    caption.Margin = new Thickness(0, 4, 0, 0);
                    pageChildren.Add(caption);
                }
            }
        }

        UpdateNav();
        UpdatePageSelection();
        // 换纸张时重新适配,确保新版式完整显示;
        // 只在真正换纸张时触发，避免每次重排都强制回到 100%。
        if (paperChanged) _autoFit = true;
        // New visuals are first sized at the current zoom. ZoomToFit may then replace the zoom,
        // and it reapplies sizes through SetZoom.
        ApplyZoom();
        if (_autoFit)
        {
            ZoomToFit();
            var scrollForReset = this.FindControl<ScrollViewer>("PreviewScroll");
            // After an auto-fit the scroll position resets to the top-left so the refitted page
            // starts in view.
            if (scrollForReset != null) scrollForReset.Offset = default;
        }
        ApplyPreviewAlignment();
    }

    private int PreviewDpiFor(int pages)
    {
        // 尽量以打印 dpi 呈现(只在总像素超上限时适度降档)，预览就与打印质量一致:
        // 先设定整体像素上限，再反解可达到的 dpi（不超过打印 dpi）。注意这里用的是*输出页数*。
        double pagePixels = System.Math.Max(1, _pageWidthMm * _pageHeightMm);
        // sqrt(budget / (pages × mm²)) yields pixels per mm, and ×25.4 converts that to dpi. Four
        // times as many pages therefore halves the dpi before clamping to
        // StackPreviewDpiMin..StackPreviewDpiMax.
        return (int)System.Math.Clamp(System.Math.Sqrt(MaxPreviewPixels / System.Math.Max(1, pages * pagePixels)) * 25.4, StackPreviewDpiMin, StackPreviewDpiMax);
    }

    /// <summary>
    /// Adds a caption ("index+1 / total") above a bordered image. Clicking the border selects
    /// sheetIndex of card, and the parallel PreviewPageVisual record is what zoom and selection
    /// code iterate.
    /// </summary>
    private void AddPreviewPage(PageTemplate card, int sheetIndex, RenderTargetBitmap bitmap, double widthMm, double heightMm, int index, int total)
    {
        StackPanel? pagesPanel = this.FindControl<StackPanel>("PreviewPagesPanel");
        if (pagesPanel == null) return;

        // Stretch.Fill works because ApplyZoom sets the Image and Border to the same explicit
        // size.
        var image = new Image
        {
            Source = bitmap,
            Stretch = Stretch.Fill
        };
        // The bitmap is rendered at preview dpi but drawn at the zoomed size, so high-quality
        // interpolation smooths the scaling.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        var page = new Border { Child = image }; page.Classes.Add("preview-page");
        page.PointerPressed += (_, _) => SelectPreviewPage(card, sheetIndex);

        var item = new StackPanel
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Spacing = 4
        };
        var caption = new TextBlock { Text = $"{index + 1} / {total}" }; caption.Classes.Add("page-caption");
        item.Children.Add(caption);
        item.Children.Add(page);
        pagesPanel.Children.Add(item);

        _pageVisuals.Add(new PreviewPageVisual(page, image, widthMm, heightMm, card, sheetIndex));
    }

    /// <summary>
    /// Switches the active template only when a different card was clicked. It then updates the
    /// sheet index and highlights without re-rendering.
    /// </summary>
    private void SelectPreviewPage(PageTemplate card, int sheetIndex)
    {
        if (!ReferenceEquals(_vm.ActiveTemplate, card))
        {
            _vm.SwitchTemplate(card);
            RefreshCurrentCard();
        }
        _vm.PrintSheetIndex = sheetIndex;
        UpdatePageSelection();
    }

    private void UpdatePageSelection()
    {
        PageTemplate? selectedCard = _vm.ActiveTemplate;
        foreach (PreviewPageVisual visual in _pageVisuals)
            visual.Page.Classes.Set("selected", ReferenceEquals(visual.Card, selectedCard) && visual.SheetIndex == _vm.PrintSheetIndex);
    }

    private void DisposePageBitmaps()
    {
        foreach (RenderTargetBitmap bitmap in _pageBitmaps) bitmap.Dispose();
        _pageBitmaps.Clear();
    }

    /// 收集序号/自增行,给每个配置预取足够标签的值窗口。
    private List<SerialRun> BuildSerialRuns()
    {
        // SerialElements come first, followed by incrementing barcodes, each paired with the
        // config whose counter supplies its values.
        var items = _vm.Elements.OfType<SerialElement>()
                       .Select(e => (serial: e, auto: (BarcodeElement?)null, cfg: e.Config))
                       .Concat(_vm.Elements.OfType<BarcodeElement>().Where(e => e.IsIncrementing)
                                          .Select(e => (serial: (SerialElement?)null, auto: e, e.IncrementConfig)))
                       .ToList();
        if (items.Count == 0) return new List<SerialRun>();

        SheetLayout layout = _vm.PrintSheetLayout;
        DataSourceDefinition? ds = _vm.DataSourceService.ActiveDataSource;
        int total = ds?.TotalRecords ?? 0;
        // The starting record is clamped into 0..total-1. It is 0 when there is no data source or
        // it has no records.
        int startIndex = total > 0 ? System.Math.Clamp(ds!.CurrentRecordIndex, 0, total - 1) : 0;
        // CountLabels decides how many label values the current records, copies and sheets will
        // consume; the cell count is forced to at least 1.
        int labels = SerialRunPlanner.CountLabels(total, startIndex, _vm.PrintCopies,
            _vm.PrintSheetCount, System.Math.Max(1, layout.CellCount));
        if (labels <= 0) return new List<SerialRun>();
        // Elements sharing a config key share one value array, so PeekBatch is called once per key
        // and those elements show identical values.
        var valueCache = new Dictionary<string, string[]>(System.StringComparer.Ordinal);
        var runs = new List<SerialRun>(items.Count);
        foreach (var (serial, auto, cfg) in items)
        {
            if (!valueCache.TryGetValue(cfg.Key, out string[]? values))
            {
                values = _vm.SerialService.PeekBatch(cfg, labels).ToArray();
                valueCache[cfg.Key] = values;
            }
            runs.Add(new SerialRun
            {
                SerialElement = serial,
                BarcodeElement = auto,
                OriginalDisplayValue = auto?.DisplayValue,
                Config = cfg,
                Values = values
            });
        }
        return runs;
    }

    /// 把当前格对应的序号值喂给序号元素与自增条码,使 TransformValue 解出该格的确定值。
    private void ApplySerialValues(List<SerialRun> runs, int sheetIndex, int cellIndex)
    {
        if (runs.Count == 0) return;
        int cellCount = Math.Max(1, _vm.PrintSheetLayout.CellCount);
        foreach (SerialRun run in runs)
        {
            // ValueFor picks the value for this sheet and cell from the window. A null result
            // leaves the element's current value untouched.
            string? value = SerialRunPlanner.ValueFor(run.Values, sheetIndex, cellCount, cellIndex);
            if (value == null) continue;
            if (run.SerialElement is not null) run.SerialElement.PreviewValue = value;
            if (run.BarcodeElement is not null) run.BarcodeElement.DisplayValue = value;
        }
    }

    /// 阵列渲染结束后，把预览值回填为号计数器当前的 "下一个"（不推进计数器），
    /// 以免画布上停留在阵列的最后一格取值。
    private void SyncSerialPreviews(List<SerialRun> runs)
    {
        // Serial elements show the counter's current next value. Incrementing barcodes get their
        // saved display value back, falling back to Value when none was saved.
        foreach (SerialRun run in runs)
        {
            if (run.SerialElement is not null)
                run.SerialElement.PreviewValue = _vm.SerialService.Peek(run.Config);
            if (run.BarcodeElement is not null)
                run.BarcodeElement.DisplayValue = run.OriginalDisplayValue ?? run.BarcodeElement.Value;
        }
    }

    /// 按实际打印的份数推进自增序号，使预览、导出与打印保持一致。
    /// 返回用于提示的说明文本。
    private string CommitSerials(List<SerialRun> runs)
    {
        // The returned text starts with a full-width semicolon so it can be appended to another
        // hint.
        if (runs.Count == 0) return string.Empty;

        var advanced = new HashSet<string>(System.StringComparer.Ordinal);
        string? firstValues = null;
        foreach (SerialRun run in runs)
        {
            // Each config key is advanced once even if several runs share it, and empty windows
            // are skipped. With values 001, 002, 003 the text reads "001 ~ 003" and the counter
            // advances by 3.
            if (!advanced.Add(run.Config.Key) || run.Values.Length == 0) continue;
            firstValues ??= run.Values.Length == 1
                ? run.Values[0]
                : $"{run.Values[0]} ~ {run.Values[^1]}";
            _vm.SerialService.Advance(run.Config, run.Values.Length);
        }
        // 推进计数器后，按新的计数器状态刷新预览值
        SyncSerialPreviews(runs);

        if (firstValues != null)
            return "；序号 " + firstValues + " 已占用，下一个 " + _vm.SerialService.Peek(runs[0].Config);
        return string.Empty;
    }

    /// 按当前纸张版式渲染指定纸张。
    internal RenderTargetBitmap RenderSheetBitmap(int sheetIndex, int dpi)
        => RenderSheetBitmap(sheetIndex, dpi, null);

    /// 可显式传入已计算的序号组与版式，避免重复计算序号。
    private RenderTargetBitmap RenderSheetBitmap(int sheetIndex, int dpi, List<SerialRun>? serials,
                                                SheetLayout? layoutOverride = null, bool cellGuides = false)
    {
        // Multi-card rendering passes a precomputed layout and serial runs. The public overload
        // rebuilds serial runs on every call.
        SheetLayout layout = layoutOverride ?? _vm.PrintSheetLayout;
        DataSourceDefinition? ds = _vm.DataSourceService.ActiveDataSource;
        // The current record is remembered here and navigated back to after the sheet is drawn.
        int original = ds?.CurrentRecordIndex ?? 0;
        bool byRecord = ds != null && ds.TotalRecords > 0;
        int copies = Math.Max(1, _vm.PrintCopies);
        int cellBase = sheetIndex * layout.CellCount;

        serials ??= BuildSerialRuns();

        RenderTargetBitmap bitmap = PngExporter.RenderSheet(_vm.Elements, layout, dpi, index =>
        {
            if (byRecord)
            {
                // Each record fills `copies` consecutive cells. With original 10, copies 2, 6
                // cells per sheet, sheet 1 and cell 3: cellBase 6, (6+3)/2 = 4, record 14.
                int recordIndex = original + ((cellBase + index) / copies);
                // If the record cannot be reached, the callback returns false to the exporter and
                // no serial values are applied for that cell.
                if (!_vm.NavigateToRecord(recordIndex)) return false;
            }
            ApplySerialValues(serials, sheetIndex, index);
            return true;
        }, cellGuides);
        if (byRecord) _vm.NavigateToRecord(original);
        // 还原计数器的 "下一个" 值（基于当前取值范围），避免画布上残留阵列的末值
        SyncSerialPreviews(serials);
        return bitmap;
    }

    /// <summary>
    /// Switches the active template to each card in turn to read its layout, sheet count (at least
    /// 1) and serial runs. The last card is left active, so callers restore with
    /// RestorePreviewCard.
    /// </summary>
    private List<CardPages> BuildCardPages(List<PageTemplate> cards)
    {
        var result = new List<CardPages>(cards.Count);
        foreach (PageTemplate c in cards)
        {
            _vm.SwitchTemplate(c);
            result.Add(new CardPages
            {
                Card = c,
                Layout = _vm.PrintSheetLayout,
                SheetCount = Math.Max(1, _vm.PrintSheetCount),
                Serials = BuildSerialRuns()
            });
        }
        return result;
    }

    private RenderTargetBitmap RenderCardSheet(CardPages plan, int sheetIndex, int dpi)
    {
        // RenderSheetBitmap reads elements and the data source through the view model, so the card
        // must be made active first.
        _vm.SwitchTemplate(plan.Card);
        return RenderSheetBitmap(sheetIndex, dpi, plan.Serials, plan.Layout);
    }

    private void RestorePreviewCard(PageTemplate? original)
    {
        // 只切回原卡片，不推进序号。
        if (original != null && (_vm.ActiveDocument?.PageTemplates.Contains(original) ?? false))
            _vm.SwitchTemplate(original);
        // The restored card may have fewer sheets, so the index is clamped again before
        // re-rendering.
        _vm.PrintSheetIndex = System.Math.Clamp(_vm.PrintSheetIndex, 0, System.Math.Max(0, _vm.PrintSheetCount - 1));
        RefreshCurrentCard();
        Render();
    }

    private static string SafeFileName(string name)
    {
        char[] invalid = System.IO.Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name becomes '_'; for example, "a/b " becomes
        // "a_b". A blank result falls back to "card".
        string clean = new(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(clean) ? "card" : clean.Trim();
    }

    private static byte[] CreateZip(IReadOnlyList<(string Name, byte[] Data)> files)
    {
        using var stream = new MemoryStream();
        // leaveOpen is true so the MemoryStream survives the archive. The archive must be disposed
        // first, to finish writing the zip, before ToArray reads the bytes.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach ((string name, byte[] data) in files)
            {
                using Stream entry = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
                entry.Write(data, 0, data.Length);
            }
        }
        return stream.ToArray();
    }

    private void ClearBitmap()
    {
        // Same teardown as in Render, but without drawing new pages.
        DisposePageBitmaps();
        _pageVisuals.Clear();
        StackPanel? pagesPanel = this.FindControl<StackPanel>("PreviewPagesPanel");
        pagesPanel?.Children.Clear();
    }


    /// <summary>
    /// 96 px per inch over 25.4 mm per inch, so 210 mm is about 793.7 px at 100%.
    /// </summary>
    private static double MmToScreen(double mm) => mm * 96.0 / 25.4;

    private void ApplyZoom()
    {
        foreach (PreviewPageVisual visual in _pageVisuals)
        {
            // Each page is sized from its own paper size times the zoom, never below 1 px, and
            // Border and Image get identical sizes.
            double width = Math.Max(1.0, MmToScreen(visual.WidthMm) * _zoom);
            double height = Math.Max(1.0, MmToScreen(visual.HeightMm) * _zoom);
            visual.Page.Width = width;
            visual.Page.Height = height;
            visual.Image.Width = width;
            visual.Image.Height = height;
        }

        var border = this.FindControl<Border>("PageBorder");
        if (border != null)
        {
            // With exactly one page the PageBorder hugs it. Otherwise NaN returns width and height
            // to automatic layout sizing.
            if (_pageVisuals.Count == 1)
            {
                border.Width = _pageVisuals[0].Page.Width;
                border.Height = _pageVisuals[0].Page.Height;
            }
            else
            {
                border.Width = double.NaN;
                border.Height = double.NaN;
            }
        }

        var text = this.FindControl<TextBlock>("ZoomText");
        // A zoom of 1.25 displays as "125%".
        if (text != null) text.Text = $"{_zoom * 100.0:0}%";
    }

    private void SetZoom(double zoom)
    {
        // Zoom is limited to 10%–800%; ApplyZoom always runs, even if the clamped value is
        // unchanged.
        _zoom = Math.Clamp(zoom, 0.1, 8.0);
        ApplyZoom();
    }

    private void SetZoomManual(double zoom)
    {
        // Manual zoom turns off auto-fit, so later renders keep this zoom unless the paper size
        // changes.
        _autoFit = false;
        SetZoom(zoom);
        ApplyPreviewAlignment();
    }

    /// 按纸张宽 x 高计算当前画布的显示倍数（100% = 96/25.4 px/mm）。
    /// 双页及以上：适应宽度（左右边距 28dp），单页取 宽/高 的较小倍数，保证整张纸可见；
    /// 视口尚未测量出来时保持当前倍数不变。
    private void ZoomToFit()
    {
        var scroll = this.FindControl<ScrollViewer>("PreviewScroll");
        if (scroll == null) return;
        Size viewport = scroll.Viewport;
        // A viewport of 60 px or less is treated as not yet measured, and the current zoom is
        // kept.
        if (viewport.Width <= 60 || viewport.Height <= 60) return;

        double toScreen = MmToScreen(_pageWidthMm);
        // 56 px is 28 px of margin on each side. A 900 px viewport with 210 mm paper gives
        // (900-56)/793.7 ≈ 1.06.
        double byWidth = (viewport.Width - 56) / toScreen;
        if (_previewPages.Count > 1)
        {
            SetZoom(byWidth);
        }
        else
        {
            double byHeight = (viewport.Height - 56) / MmToScreen(_pageHeightMm);
            SetZoom(Math.Min(byWidth, byHeight));
        }
    }

    private void OnZoomIn(object? sender, RoutedEventArgs e)
    {
        // Zoom in multiplies by 1.25 and zoom out divides by it, so one step in and one step out
        // return to the same zoom unless a limit clamped it.
        SetZoomManual(_zoom * 1.25);
    }

    private void OnZoomOut(object? sender, RoutedEventArgs e)
    {
        SetZoomManual(_zoom / 1.25);
    }

    private void OnZoomActual(object? sender, RoutedEventArgs e)
    {
        SetZoomManual(1.0);
    }

    private void OnZoomFit(object? sender, RoutedEventArgs e)
    {
        // Auto-fit stays on afterwards, so later renders keep refitting the pages to the viewport.
        _autoFit = true;
        ApplyPreviewAlignment();
        ZoomToFit();
    }

    private void OnPreviewWheel(object? sender, PointerWheelEventArgs e)
    {
        // Without Ctrl the event is left unhandled so the ScrollViewer scrolls normally.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        if (Math.Abs(e.Delta.Y) < 0.01) return;

        var scroll = this.FindControl<ScrollViewer>("PreviewScroll");
        if (scroll == null) return;

        e.Handled = true;

        // 以光标位置为中心缩放：锁定光标指向的预览内容点，缩放后让它仍落在光标下。
        Point cursor = e.GetPosition(scroll);
        Vector offset = scroll.Offset;
        // The anchor is in content coordinates at the old zoom.
        Point anchor = new Point(cursor.X + offset.X, cursor.Y + offset.Y);   // 预览内容中的定点（旧倍数下）
        double oldZoom = _zoom;

        SetZoomManual(_zoom * (e.Delta.Y > 0 ? 1.1 : 1 / 1.1));
        // At a zoom limit nothing changed, so the offset is left alone.
        if (Math.Abs(_zoom - oldZoom) < 0.0001) return;

        double ratio = _zoom / oldZoom;
        // Scaling the anchor by the zoom ratio and subtracting the cursor keeps the same content
        // point under the cursor. With cursor 100, offset 300 and ratio 1.1: 440 − 100 = 340. The
        // result is never negative.
        var target = new Vector(
            Math.Max(0, anchor.X * ratio - cursor.X),
            Math.Max(0, anchor.Y * ratio - cursor.Y));
        // Posted at Background priority so it runs after layout has grown the extent to the new
        // page sizes; otherwise the offset could be clamped to the old extent.
        Dispatcher.UIThread.Post(() => scroll.Offset = target, DispatcherPriority.Background);
    }

    private void OnFirstRecord(object? sender, RoutedEventArgs e)
    {
        // Moving the record changes cell contents, so each navigation handler re-renders.
        _vm.FirstRecordCommand.Execute(null);
        Render();
    }

    private void OnPrevRecord(object? sender, RoutedEventArgs e)
    {
        _vm.PreviousRecordCommand.Execute(null);
        Render();
    }

    private void OnNextRecord(object? sender, RoutedEventArgs e)
    {
        _vm.NextRecordCommand.Execute(null);
        Render();
    }

    private void OnLastRecord(object? sender, RoutedEventArgs e)
    {
        _vm.LastRecordCommand.Execute(null);
        Render();
    }

    // ---------- 卡片列表（展示与多选控制）----------
    private void RefreshCardOptions()
    {
        ObservableCollection<PageTemplate>? cards = _vm?.ActiveDocument?.PageTemplates;

        // The option list is rebuilt only when the templates differ by count or by reference at
        // any position. Otherwise existing check states survive.
        bool success = cards != null && cards.Count == _cardOptions.Count &&
                       cards.Select((p, i) => ReferenceEquals(p, _cardOptions[i].Template)).All(x => x);
        if (!success)
        {
            _cardOptions.Clear();
            if (cards != null)
                foreach (PageTemplate card in cards)
                    _cardOptions.Add(new PreviewCardOption { Template = card, IsSelected = true, IsCurrent = ReferenceEquals(card, _vm!.ActiveTemplate) });
            SyncSelectAllState();
        }

        RefreshCurrentCard();
    }

    /// 仅刷新卡片行上的"当前卡片"高亮标记，行的增删由 RefreshCardOptions 负责。
    private void RefreshCurrentCard()
    {
        PageTemplate? active = _vm?.ActiveTemplate;
        foreach (PreviewCardOption option in _cardOptions)
            option.IsCurrent = ReferenceEquals(option.Template, active);
    }


    /// 同步全选复选框：仅当全部卡片均已勾选时为选中。
    private void SyncSelectAllState()
    {
        var box = this.FindControl<CheckBox>("SelectAllCardsBox");
        // An empty card list leaves the box unchecked.
        if (box != null) box.IsChecked = _cardOptions.Count > 0 && _cardOptions.All(o => o.IsSelected);
    }

    /// 复选框被点击（或以点击语义切换）后：按卡目标状态批量勾选，并同步全选状态。
    private void OnSelectAllCardsClick(object? sender, RoutedEventArgs e)
    {
        var box = this.FindControl<CheckBox>("SelectAllCardsBox");
        // True when the box is missing, checked or indeterminate; only an explicit false unchecks
        // every card.
        bool check = box is not { IsChecked: false };
        foreach (PreviewCardOption option in _cardOptions)
            option.IsSelected = check;
        AfterCardSelectionChanged();
    }

    /// 单行复选框被点击：同步全选状态，并保证预览显示的是已勾选卡。
    private void OnCardCheckClick(object? sender, RoutedEventArgs e)
    {
        AfterCardSelectionChanged();
    }

    /// 同步全选状态；若当前预览卡未被勾选，自动切到首张已勾选卡（切卡自带 Render）。
    private void AfterCardSelectionChanged()
    {
        SyncSelectAllState();
        List<PageTemplate> selected = GetSelectedCards();
        // With nothing checked, the current card is still re-rendered.
        if (selected.Count == 0) Render();
        else if (_vm.ActiveTemplate == null || !selected.Contains(_vm.ActiveTemplate)) PreviewCard(selected[0]);
        else Render();
    }

    /// 点击卡片行 → 预览该卡片（与勾选切卡走同一路径）。
    private void OnCardRowTapped(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is Control { DataContext: PreviewCardOption option })
        {
            PreviewCard(option.Template);
            e.Handled = true;
        }
    }

    /// 预览右侧指定卡片的画布（不进入设计态）。
    internal void PreviewCard(PageTemplate card)
    {
        LabelDocument? doc = _vm.ActiveDocument;
        // Cards outside the active document are ignored. A previewed card always starts at its
        // first sheet.
        if (doc == null || !doc.PageTemplates.Contains(card)) return;
        if (!ReferenceEquals(doc.ActiveTemplate, card)) _vm.SwitchTemplate(card);
        _vm.PrintSheetIndex = 0;
        RefreshCurrentCard();
        Render();
    }

    /// 当前的卡片选项列表。
    internal IReadOnlyList<PreviewCardOption> CardOptions => _cardOptions;

    /// 当前勾选的卡片，按列表顺序返回（用于应用到全部 / 打印）。
    internal List<PageTemplate> GetSelectedCards()
    {
        LabelDocument? doc = _vm.ActiveDocument;
        if (doc == null) return new List<PageTemplate>();
        ObservableCollection<PageTemplate> order = doc.PageTemplates;
        // Ordered by the document's PageTemplates rather than by option position, and options
        // whose template left the document are dropped.
        return _cardOptions.Where(o => o.IsSelected && order.Contains(o.Template))
                           .OrderBy(o => order.IndexOf(o.Template))
                           .Select(o => o.Template)
                           .ToList();
    }
}
