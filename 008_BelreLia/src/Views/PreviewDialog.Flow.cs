/*
 * Drives the print and export side of the preview dialog: arrangement controls write into the view
 * model, reset to the first sheet and re-render, while UpdateNav mirrors view-model values back
 * into the controls under the _syncing guard so that the write-back fires no handlers.
 * Variable-data actions open fetch dialogs or load generated mock records, with
 * BindFetchedDataToPreview raised only while the data is applied. Export runs validation, card
 * selection, a bound-data refresh and a sample-only check, then builds one payload. It tries the
 * output sharer first and falls back to a save picker. Payload building switches the active
 * template per card and restores it afterwards.
 */
using BelreLia.Core.DataSource;
using BelreLia.Core.Export;
using BelreLia.Core.Printing;
using BelreLia.Models;
using Avalonia;
using Avalonia.Controls;
using Loc = BelreLia.Abp.Localization.Loc;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BelreLia.ViewModels;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BelreLia.Views;

/// <summary>
///     预览/打印弹窗 · 出图与排版：排数/列数/自动排版、打印/导出、批量生成、格式导出。
/// </summary>
public partial class PreviewDialog
{
    private void OnPrintPaperChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncing || _vm is null) return;
        // A ComboBox reports -1 when nothing is selected, and a missing control yields 0, so the
        // paper index never goes below 0.
        _vm.PrintPaperIndex = Math.Max(0, this.FindControl<ComboBox>("PaperCombo")?.SelectedIndex ?? 0);
        // A new paper can change how many sheets exist, so the sheet index restarts at 0 before
        // rendering.
        _vm.PrintSheetIndex = 0;
        Render();
    }

    private void OnAutoArrangeClick(object? sender, RoutedEventArgs e)
    {
        if (_syncing || _vm is null) return;
        // An unchecked box turns auto-arrange off; indeterminate or a missing control counts as
        // on.
        _vm.PrintAutoArrange = this.FindControl<CheckBox>("AutoArrangeBox")?.IsChecked != false;
        _vm.PrintSheetIndex = 0;
        Render();
    }

    private void OnArrangeChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_syncing || _vm is null) return;
        // Decimal values are truncated by the int cast, and a missing box falls back to 1 row or
        // column.
        _vm.PrintRows = (int)(this.FindControl<NumericUpDown>("RowsBox")?.Value ?? 1);
        _vm.PrintColumns = (int)(this.FindControl<NumericUpDown>("ColumnsBox")?.Value ?? 1);
        _vm.PrintMarginMm = (double)(this.FindControl<NumericUpDown>("MarginBox")?.Value ?? 0);
        _vm.PrintSpacingXMm = (double)(this.FindControl<NumericUpDown>("SpacingBox")?.Value ?? 0);
        _vm.PrintSpacingYMm = _vm.PrintSpacingXMm; // 间距框兼具横纵：一键均匀网格
        // Copies are kept within 1..999 whatever the box holds, e.g. 0 becomes 1 and 1500 becomes
        // 999.
        _vm.PrintCopies = Math.Clamp((int)(this.FindControl<NumericUpDown>("CopiesBox")?.Value ?? 1), 1, 999);
        // A changed grid or copy count changes the sheet count, so the preview returns to the
        // first sheet.
        _vm.PrintSheetIndex = 0;
        Render();
    }

    /// <summary>按当前卡片重建逐页的『卡片+张页』队列；N 张标签排成M页，工作台逐页跳转预览。</summary>
    private void RebuildPreviewPages()
    {
        // The queue is cleared first, so with no active card it stays empty.
        _previewPages.Clear();
        var card = _vm!.ActiveTemplate;
        if (card is null) return;

        // Even a card reporting zero sheets gets one preview page; e.g. 3 sheets yield pages
        // (card,0), (card,1), (card,2).
        int sheets = Math.Max(1, _vm.GetPrintSheetCount(card)); // 打印/导出同一出纸数
        for (var i = 0; i < sheets; i++) _previewPages.Add((card, i));
    }

    // ---------------------------------------------------------------- 变量数据：两层关系下标栏

    /// <summary>变量数据下标选择：数据库 / API / 文件导入 / 解绑 / 在线样例（载入模拟数据预览分页）。</summary>
    private async void OnPreviewDataSourceChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncing || _vm is null) return;
        // The combo acts as a menu: the chosen index is read, then cleared under _syncing, because
        // the reset raises SelectionChanged again and must return early here.
        if (sender is not ComboBox combo || combo.SelectedIndex < 0) return;
        var action = combo.SelectedIndex;
        _syncing = true;
        combo.SelectedIndex = -1; // 操作型控件：动作执行后复位，避免残留显示
        _syncing = false;
        await ApplyPreviewDataSourceAsync(action);
    }

    /// <summary>执行变量数据动作（数据库 · API · 文件导入 · 解绑 · 在线样例）。</summary>
    private async Task ApplyPreviewDataSourceAsync(int action)
    {
        // No action runs, and nothing is re-rendered, when there is no active card.
        if (_vm!.ActiveTemplate is null) return;
        switch (action)
        {
            case 0: // 数据库查询
                // The flag is raised only while the dialog is open so fetched data binds to the
                // preview, and finally lowers it even if the dialog throws.
                _vm.BindFetchedDataToPreview = true;
                try { await new DatabaseQueryDialog(_vm).ShowAsync(TopLevel.GetTopLevel(this)); }
                finally { _vm.BindFetchedDataToPreview = false; }
                break;
            case 1: // API
                _vm.BindFetchedDataToPreview = true;
                try { await new ExternalApiDialog(_vm).ShowAsync(TopLevel.GetTopLevel(this)); }
                finally { _vm.BindFetchedDataToPreview = false; }
                break;
            case 2: // 文件导入
                _vm.BindFetchedDataToPreview = true;
                try { await new FileImportDialog(_vm).ShowAsync(TopLevel.GetTopLevel(this)); }
                finally { _vm.BindFetchedDataToPreview = false; }
                // After a file import the view model's variable status is shown as a hint.
                SetHint(_vm.VariableStatus, false);
                break;
            case 3: // 解绑 → 回到设计样例
                // Unbinding drops runtime data for the active card, so it falls back to its design
                // sample.
                _vm.ClearPreviewRuntimeDataSource(_vm.ActiveTemplate);
                break;
            case 4: // 在线样例
                // Null means the card has no usable field names; no data is applied in that case.
                var mock = BuildMockPreviewDataSource();
                if (mock is not null)
                {
                    _vm.BindFetchedDataToPreview = true;
                    try { _vm.ApplyFetchedDataSource(mock); }
                    finally { _vm.BindFetchedDataToPreview = false; }
                    SetHint($"已载入 {MockRecordCount} 条模拟数据，可查看分页预览效果");
                }
                else SetHint("当前卡片还没有变量字段，先在设计器里添加字段再试");
                break;
        }

        // Any action, even an unknown index, ends here: the sheet index restarts at 0 because
        // record count drives the sheet count, then the card list and canvas refresh.
        _vm.PrintSheetIndex = 0;
        RefreshCurrentCard();
        Render();
    }

    /// <summary>按卡片字段名生成确定性模拟数据集（数字/日期/价格类形似值，其余「字段名-序号」标记）。</summary>
    private DataSourceDefinition? BuildMockPreviewDataSource()
    {
        var runtime = _vm!.ResolveCardDataSource(_vm.ActiveTemplate);
        // Field names come from the card's resolved data source; blank names are dropped, and
        // duplicate names write the same dictionary key.
        var fields = runtime?.Fields.Select(f => f.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        if (fields is null || fields.Count == 0) return null;

        // Each of the MockRecordCount records maps every field to a value derived from its name
        // and record index, so repeated runs give equal data except for date fields.
        var records = new List<Dictionary<string, string>>(MockRecordCount);
        for (var i = 0; i < MockRecordCount; i++)
        {
            var rec = new Dictionary<string, string>(fields.Count);
            foreach (var field in fields) rec[field] = MockFieldValue(field, i);
            records.Add(rec);
        }

        // The records are registered as a built-in source named for mock data, in field order.
        return _vm.DataSourceService.CreateFromRecords("模拟数据", DataSourceType.BuiltIn, fields, records);
    }

    private static string MockFieldValue(string field, int index)
    {
        // Values are 1-based: index 0 yields n = 1.
        int n = index + 1;
        var lower = field.ToLowerInvariant();
        // Checks run in order and the first match wins, so a name containing both "date" and
        // "count" gets a date; e.g. index 2 gives today plus two days.
        if (lower.Contains("date") || lower.Contains("日期") || lower.Contains("时间"))
            return DateTime.Today.AddDays(index).ToString("yyyy-MM-dd");
        if (lower.Contains("qty") || lower.Contains("count") || lower.Contains("number")
            || lower.Contains("数量") || lower.Contains("编号") || lower.Contains("序号"))
            return n.ToString("D4");
        if (lower.Contains("price") || lower.Contains("amount") || lower.Contains("价格") || lower.Contains("金额"))
            return (n * 9.9).ToString("0.00");

        // Only names made purely of ASCII letters, digits, '-' and '_' appear in the value; any
        // other name uses "MOCK", e.g. field "SKU" index 4 → "SKU-005", a Chinese name →
        // "MOCK-005".
        var safe = field.All(ch => ch < 128 && (char.IsLetterOrDigit(ch) || ch is '-' or '_')) ? field : "MOCK";
        return $"{safe}-{n:D3}";
    }

    /// <summary>刷新导航栏（轻量）：RecordNav 单条('1/1')隐藏 · 当前记录 · 卡片切换 · 排列 · 边距/间距/份数镜像。</summary>
    private void UpdateNav()
    {
        var fetched = _vm!.DataSourceService.ActiveDataSource;
        // Record navigation works only when an active fetched source has at least one record.
        var hasFetched = fetched is not null && fetched.TotalRecords > 0;
        var idx = fetched?.CurrentRecordIndex ?? 0;
        var total = fetched?.TotalRecords ?? 0;

        // 单条记录导航（'1/1'）无业务价值 → 隐藏
        var recordNav = this.FindControl<StackPanel>("RecordNav");
        // Only exactly one record hides the navigator; with zero records it stays visible with
        // every button disabled.
        if (recordNav != null) recordNav.IsVisible = total != 1;

        var recordText = this.FindControl<TextBlock>("RecordText");
        if (recordText != null)
            recordText.Text = hasFetched ? fetched!.RecordInfo : Loc.T("Msg:MiscNoRecords");

        SetEnabled("FirstRecordBtn", hasFetched && idx > 0);
        SetEnabled("PrevRecordBtn", hasFetched && idx > 0);
        // Forward buttons stop at the last record: with 5 records, index 4 disables Next and Last.
        SetEnabled("NextRecordBtn", hasFetched && idx < total - 1);
        SetEnabled("LastRecordBtn", hasFetched && idx < total - 1);

        var cards = _vm.ActiveDocument?.PageTemplates;

        var group = this.FindControl<Border>("CardsGroup");
        // Card switching shows only when the document has more than one page template.
        if (group != null) group.IsVisible = cards != null && cards.Count > 1; // 单卡不显示无意义的卡片切换
        RefreshCurrentCard();

        var layout = _vm.PrintSheetLayout;
        var layoutText = this.FindControl<TextBlock>("LayoutText");
        if (layoutText != null) layoutText.Text = _vm.PrintLayoutText;

        // While values are written back, the change handlers see _syncing and return, so mirroring
        // never writes into the view model or renders again.
        _syncing = true; // 避免回填事件反向重渲染
        var autoArrange = this.FindControl<CheckBox>("AutoArrangeBox");
        if (autoArrange is not null) autoArrange.IsChecked = _vm.PrintAutoArrange;
        var rowColRow = this.FindControl<Grid>("RowColRow");
        if (rowColRow is not null) rowColRow.IsVisible = !_vm.PrintAutoArrange;
        var rowsBox = this.FindControl<NumericUpDown>("RowsBox");
        if (rowsBox is not null)
        {
            // In auto mode rows and columns are read-only and show the computed layout instead of
            // the user's stored values.
            rowsBox.IsEnabled = !_vm.PrintAutoArrange;
            // In auto mode this shows the computed layout read-only. Either way the value is kept
            // within 1..SheetLayout.MaxRows.
            rowsBox.Value = Math.Clamp(_vm.PrintAutoArrange ? layout.Rows : _vm.PrintRows, 1, SheetLayout.MaxRows);
        }
        var colsBox = this.FindControl<NumericUpDown>("ColumnsBox");
        if (colsBox is not null)
        {
            colsBox.IsEnabled = !_vm.PrintAutoArrange;
            // Columns follow the rows rule, clamped to 1..SheetLayout.MaxColumns.
            colsBox.Value = Math.Clamp(_vm.PrintAutoArrange ? layout.Columns : _vm.PrintColumns, 1, SheetLayout.MaxColumns);
        }
        var marginBox = this.FindControl<NumericUpDown>("MarginBox");
        if (marginBox is not null) marginBox.Value = (decimal)_vm.PrintMarginMm;
        var spacingBox = this.FindControl<NumericUpDown>("SpacingBox");
        if (spacingBox is not null) spacingBox.Value = (decimal)_vm.PrintSpacingXMm;
        var copiesBox = this.FindControl<NumericUpDown>("CopiesBox");
        if (copiesBox is not null) copiesBox.Value = Math.Clamp(_vm.PrintCopies, 1, 999);
        _syncing = false;

        // The preview queue is rebuilt after mirroring so its sheet count matches the layout just
        // shown.
        RebuildPreviewPages();
        RefreshPreviewDataSourceText();
    }

    /// <summary>变量数据 · 生效数据源下标 · 设计样例 / 已导入（名称+来源+条数）。</summary>
    private void RefreshPreviewDataSourceText()
    {
        var label = this.FindControl<TextBlock>("PreviewDataSourceText");
        if (label is null) return;
        // Three states: no source, a design-time sample with its record count, or fetched data
        // with name, type label and total count.
        var ds = _vm?.ResolveCardDataSource(_vm.ActiveTemplate);
        label.Text = ds is null ? "未连接数据源（画布用空值预览）"
            : ds.IsSampleOnly ? $"设计样例 · {ds.Name}（{ds.Records.Count} 条）"
            : $"{ds.Name} · {ds.TypeLabel} · {ds.TotalRecords} 条记录";
    }

    private void SetEnabled(string name, bool enabled)
    {
        if (this.FindControl<Button>(name) is { } b) b.IsEnabled = enabled;
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Controls.DialogHost.CloseDialog(this);

    /// <summary>导出：以左下「输出格式」(Combo) 为准；统一支持 PDF/CSV/SVG/PNG/ZPL。</summary>
    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        // Validation runs first; a failed check stops the export before any card is selected.
        if (_vm is null) return;
        // 先校验卡片完整性，校验不通过中止
        if (!await OutputWorkflow.ConfirmValidationAsync(this, _vm, "导出")) return;

        var cards = GetSelectedCards();
        if (cards.Count == 0) { SetHint("请至少勾选一张要导出的标签卡片"); return; }
        // 导出前先刷一次绑定数据
        if (!await EnsureFreshBoundDataAsync(cards)) return;
        // A non-null reason means the selected cards only have sample data; it is shown and export
        // stops.
        if (SampleOnlyBlockReason(cards) is { } sampleBlock) { SetHint(sampleBlock); return; }
        // With more than one card, CSV, SVG and PNG are zipped, while PDF and ZPL stay one file;
        // format index 0 or any unlisted index means PNG.
        bool isBatch = cards.Count > 1;

        // 统一按左下「输出格式」选择；「可分享导出」是主路径，IOutputSharer 不可用/失败
        // 时回退到文件保存选择器。
        var (ext, typeName) = FormatIndex switch
        {
            1 => ("pdf", "PDF 文档"),
            2 => ("zpl", "ZPL 文件"),
            3 => isBatch ? ("zip", "CSV 压缩包") : ("csv", "CSV 文件"),
            4 => isBatch ? ("zip", "SVG 压缩包") : ("svg", "SVG 矢量图"),
            _ => isBatch ? ("zip", "PNG 压缩包") : ("png", "PNG 图像"),
        };
        var fileName = $"label.{ext}";

        // 可分享导出：主路径（IOutputSharer）
        var sharer = Hosting.ServiceLocator.TryGetService<Services.Sharing.IOutputSharer>();
        // The sharer is used only when the service exists and reports support; otherwise the save
        // picker runs directly.
        if (sharer != null && sharer.IsSupported)
        {
            try
            {
                var shared = BuildExportPayload();
                // A false result or an exception both fall through to the save picker, which
                // builds the payload again.
                if (await sharer.ShareAsync(fileName, shared.MimeType, shared.Bytes, $"{typeName} · BelreLia"))
                {
                    // 导出位图已在给定 Dpi 渲染 → 下次进页时「当前 DPI」下标同步于此
                    _vm.LastExportDpiIndex = DpiOptionIndex;
                    SetHint($"已交付 {typeName}：{fileName}（{shared.Bytes.Length / 1024.0:0.#} KB）" + SerialNote());
                    return; // 已交付
                }
                SetHint($"未完成分享（{typeName}），改为选择保存位置…");
            }
            catch (Exception ex)
            {
                SetHint($"分享失败：{Core.Integration.UserFacingError.Describe(ex)}，改为选择保存位置…");
            }
        }

        // 回退：文件保存选择器
        var storage = Controls.DialogHost.Resolve(this)?.StorageProvider
            ?? throw new InvalidOperationException("当前宿主不支持文件选择");
        // A cancelled picker returns null and the export ends silently.
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Msg:MiscExportAs") + typeName,
            SuggestedFileName = fileName,
            DefaultExtension = ext,
            FileTypeChoices = [new FilePickerFileType(typeName) { Patterns = [$"*.{ext}"] }],
        });
        if (file is null) return;
        // Non-file locations show only the picked item's name in the hint.
        var path = file.Path.IsFile ? file.Path.LocalPath : file.Name;

        try
        {
            var payload = BuildExportPayload();
            // The stream is disposed before the hint is set; write errors land in the catch and
            // are shown as a hint.
            await using (var stream = await file.OpenWriteAsync())
                await stream.WriteAsync(payload.Bytes);

            // 导出位图已在给定 Dpi 渲染 → 下次进页时「当前 DPI」下标同步于此
            _vm.LastExportDpiIndex = DpiOptionIndex;
            SetHint($"已导出 {typeName}：{path}" + SerialNote());
        }
        catch (Exception ex)
        {
            SetHint($"导出失败：{Core.Integration.UserFacingError.Describe(ex)}");
        }
    }

    /// <summary>造一份当前选中卡片的导出载荷（SVG/PNG/PDF/CSV/ZPL 字节 + MIME）。
    /// 切卡/渲染串行执行，结束后恢复原卡片。</summary>
    internal (byte[] Bytes, string MimeType) BuildExportPayload()
    {
        var cards = GetSelectedCards();
        // This also guards callers other than OnExport, which checks selection itself.
        if (cards.Count == 0) throw new InvalidOperationException("请至少勾选一张要导出的标签卡片");

        // Building switches the active template per card, so the current one is kept to be put
        // back in finally, even when building throws.
        var restore = _vm!.ActiveTemplate;
        try
        {
            return BuildSelectedCardsPayload(cards);
        }
        finally
        {
            RestorePreviewCard(restore); // 取导出载荷的切卡不污染当前编辑卡片
        }
    }

    private (byte[] Bytes, string MimeType) BuildSelectedCardsPayload(List<PageTemplate> cards)
    {

        // Each branch calls SwitchTemplate before reading _vm.Elements and page size, because
        // those reflect the active template only.
        switch (FormatIndex)
        {
            case 1: // PDF —— 逐张页位图（单卡单张单格 → 矢量 PDF）
                return (BuildPdf(cards), "application/pdf");
            case 2: // ZPL
                // ZPL for all cards is concatenated into one text payload in selection order.
                var sb = new StringBuilder();
                foreach (var card in cards)
                {
                    _vm!.SwitchTemplate(card);
                    sb.Append(ZplExporter.Export(_vm.Elements, _vm.PageWidthMm, _vm.PageHeightMm));
                }

                return (Encoding.UTF8.GetBytes(sb.ToString()), "text/plain");
            case 3: // CSV
                if (cards.Count == 1)
                {
                    _vm!.SwitchTemplate(cards[0]);
                    return (Encoding.UTF8.GetBytes(ExportToCsv()), "text/csv");
                }

                var csvEntries = new List<(string Name, byte[] Data)>();
                var csvIndex = 0;
                foreach (var card in cards)
                {
                    _vm!.SwitchTemplate(card);
                    // Entries are numbered in selection order, e.g. "01-Box.csv", "02-Shelf.csv",
                    // so equal card names still give distinct entries.
                    csvEntries.Add(($"{++csvIndex:00}-{SafeFileName(card.Name)}.csv", Encoding.UTF8.GetBytes(ExportToCsv())));
                }

                return (CreateZip(csvEntries), "application/zip");
            case 4: // SVG 矢量
                if (cards.Count == 1)
                {
                    _vm!.SwitchTemplate(cards[0]);
                    return (Encoding.UTF8.GetBytes(SvgExporter.Render(_vm.Elements, _vm.PageWidthMm, _vm.PageHeightMm)),
                        "image/svg+xml");
                }

                {
                    var svgEntries = new List<(string Name, byte[] Data)>();
                    var svgIndex = 0;
                    foreach (var card in cards)
                    {
                        _vm!.SwitchTemplate(card);
                        svgEntries.Add(($"{++svgIndex:00}-{SafeFileName(card.Name)}.svg", Encoding.UTF8.GetBytes(SvgExporter.Render(_vm.Elements, _vm.PageWidthMm, _vm.PageHeightMm))));
                    }

                    return (CreateZip(svgEntries), "application/zip");
                }
            default: // PNG
            {
                var pages = BuildCardPages(cards);
                if (cards.Count == 1)
                {
                    // 单卡：导出当前预览张页（PrintSheetIndex）
                    var cardInfo = pages[0];
                    // The preview sheet index is clamped to the card's sheets: with 3 sheets,
                    // index 5 exports sheet 2; with 0 sheets, sheet 0.
                    var sheet = Math.Clamp(_vm!.PrintSheetIndex, 0, Math.Max(0, cardInfo.SheetCount - 1));
                    using var bitmap = RenderCardSheet(cardInfo, sheet, Dpi);
                    using var ms = new MemoryStream();
                    bitmap.Save(ms);
                    return (ms.ToArray(), "image/png");
                }

                {
                    // 批量：逐卡逐张导出为独立 PNG，打包 zip
                    var pngEntries = new List<(string Name, byte[] Data)>();
                    // One counter spans all cards and sheets: card A with 2 sheets and B with 1
                    // give 01-A, 02-A, 03-B.
                    var pngIndex = 0;
                    foreach (var card in pages)
                    {
                        for (var s = 0; s < card.SheetCount; s++)
                        {
                            using var bitmap = RenderCardSheet(card, s, Dpi);
                            using var ms = new MemoryStream();
                            bitmap.Save(ms);
                            pngEntries.Add(($"{++pngIndex:00}-{SafeFileName(card.Card.Name)}.png", ms.ToArray()));
                        }
                    }

                    return (CreateZip(pngEntries), "application/zip");
                }
            }
        }
    }

    /// <summary>造 PDF 字节：多卡/多张/多格 → 逐张页位图走 <see cref="PdfExporter.WriteBitmaps"/>（每页可异规格）；
    ///     单卡单张单格 → 优先 <see cref="PdfVectorExporter"/> 矢量输出。</summary>
    private byte[] BuildPdf(List<PageTemplate> cards)
    {
        var pages = BuildCardPages(cards);
        var totalSheets = pages.Sum(p => p.SheetCount);
        // The vector path is tried only for one card with one sheet holding one cell; a null
        // result falls back to bitmaps.
        if (cards.Count == 1 && totalSheets == 1 && pages[0].Layout.CellCount == 1)
        {
            // It renders the view model's current elements and page size.
            var vector = PdfVectorExporter.Render(_vm!.Elements, _vm.PageWidthMm, _vm.PageHeightMm);
            if (vector is not null) return vector;
        }

        // 多张页 → 各张页一页
        var bitmaps = new List<(Avalonia.Media.Imaging.Bitmap, double WidthMm, double HeightMm)>(totalSheets);
        try
        {
            // Every sheet becomes one PDF page sized to that card's paper, so pages may differ in
            // size.
            foreach (var card in pages)
                for (var s = 0; s < card.SheetCount; s++)
                    bitmaps.Add((RenderCardSheet(card, s, Dpi), card.Layout.PaperWidthMm, card.Layout.PaperHeightMm));
            using var ms = new MemoryStream();
            PdfExporter.WriteBitmaps(bitmaps, ms);
            return ms.ToArray();
        }
        finally
        {
            // Bitmaps are disposed here even when rendering or writing throws partway.
            foreach (var (bmp, _, _) in bitmaps) bmp.Dispose();
        }
    }

    /// <summary>含序号元素时的导出提示后缀。</summary>
    private string SerialNote()
    {
        // Only the active template's elements are checked for serial elements.
        return _vm!.Elements.OfType<SerialElement>().Any() ? "（序号未推进，出纸后才占用）" : string.Empty;
    }

    private string ExportToCsv()
    {
        var sb = new StringBuilder();
        // Each element becomes one row of these seven columns; geometry uses two decimals and
        // rotation one.
        sb.AppendLine("Type,X,Y,Width,Height,Rotation,Content");
        foreach (var el in _vm!.Elements)
        {
            var content = el switch
            {
                TextElement t => t.Text ?? "",
                BarcodeElement b => $"{b.Symbology}:{b.Value}",
                SerialElement s => s.PreviewValue ?? "",
                ShapeElement sh => sh.Shape.ToString(),
                LineElement l => "Line:" + l.LineColor,
                IconSymbolElement i => "Icon:" + i.IconId,
                _ => ""
            };
            // 简单 CSV 清理
            content = content.Replace(",", ";").Replace("\n", " ");
            sb.AppendLine($"{el.TypeName},{el.X:F2},{el.Y:F2},{el.Width:F2},{el.Height:F2},{el.Rotation:F1},{content}");
        }

        return sb.ToString();
    }

    /// <summary>工具栏「打印机」按钮的提示文字随当前打印机配置刷新。</summary>
    private void UpdatePrinterButton()
    {
        var btn = this.FindControl<Button>("PrinterBtn");
        if (btn is null) return;
        var profile = PrinterConfig.CurrentProfile;
        // With no current profile the tip invites adding a printer; otherwise it shows profile
        // name and connection kind.
        var summary = profile is null ? "未配置 · 点此添加打印机" : $"{profile.Name} · {KindLabel(profile.Kind)}";
        ToolTip.SetTip(btn, $"打印机：{summary}");
    }

    /// <summary>
    /// Any kind other than system, network or Bluetooth takes the serial label.
    /// </summary>
    private static string KindLabel(PrinterConnectionKind kind) => kind switch
    {
        PrinterConnectionKind.System => Loc.T("Printer:KindSystem"),
        PrinterConnectionKind.Network => Loc.T("Printer:KindNetwork"),
        PrinterConnectionKind.Bluetooth => Loc.T("Printer:KindBluetooth"),
        _ => Loc.T("Printer:KindSerial"),
    };
}
