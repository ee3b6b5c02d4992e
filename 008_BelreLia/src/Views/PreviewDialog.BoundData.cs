/*
 * Refreshes the data of integration-bound cards before printing and logs print records after it.
 * EnsureFreshBoundDataAsync groups cards by integration profile, fetches each profile once (one
 * page from a stored cursor, or everything), applies the results to the cards and stages the next
 * cursors in _pendingCheckpoints. CommitPendingPrintCheckpoints then saves those cursors, so it
 * belongs after a successful print. WritePrintRecordsAsync writes one record per printed data row,
 * or one summary record. Row and Label build small form pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BelreLia.Core;
using BelreLia.Core.DataSource;
using BelreLia.Core.Integration;
using BelreLia.Core.Printing;
using BelreLia.Controls;
using BelreLia.Models;
using BelreLia.ViewModels;

namespace BelreLia.Views;

public partial class PreviewDialog : UserControl
{
    /// <summary>
    /// 把本次打印的每张卡成功印出的份数（=张数×单版格数）写成一条条“打印记录”。
    /// 取材按卡取 DataSource（兼容各卡独立数据源）。
    /// 记录写不进去不影响已成功的打印。
    /// </summary>
    private async Task WritePrintRecordsAsync(List<CardPages> plans, string printerName)
    {
        // With no record service or no view model, nothing is logged and the print result stands.
        var records = PrintingIntegration.Records;
        if (records is null || _vm is null) return;
        var category = _vm.LabelCategories.FirstOrDefault(x => x.IsActive)?.Name;
        if (string.IsNullOrWhiteSpace(category)) category = "未分类";
        var labelName = _vm.ActiveDocumentName;
        var copies = Math.Max(1, _vm.PrintCopies);
        foreach (var b in plans)
        {
            var ds = _vm.ResolveCardDataSource(b.Card);
            // Zero counts are treated as 1; for example, 3 sheets of a 4-cell layout give 12
            // cells.
            var cellCount = Math.Max(1, b.SheetCount) * Math.Max(1, b.Layout.CellCount);
            try
            {
                if (ds is not null && ds.TotalRecords > 0 && ds.Records.Count > 0)
                {
                    // The start index is kept inside Records so the first lookup is valid even if
                    // the stored index is out of range.
                    var start = Math.Clamp(ds.CurrentRecordIndex, 0, ds.Records.Count - 1);
                    var remain = Math.Max(0, ds.TotalRecords - start);
                    // Ceiling division turns cells into data rows: 12 cells at 5 copies gives
                    // (12+4)/5 = 3 rows, capped by the rows left after start.
                    var recordCount = Math.Min((cellCount + copies - 1) / copies, remain);
                    // Up to 500 rows get one record each with the row as JSON; above that, control
                    // falls through to a single summary record.
                    if (recordCount <= 500)
                    {
                        for (var i = 0; i < recordCount; i++)
                        {
                            var json = System.Text.Json.JsonSerializer.Serialize(ds.Records[start + i]);
                            await CreatePrintRecordAsync(records, category, labelName, printerName, copies, json);
                        }
                        // Skips the summary record, since per-row records were already written.
                        continue;
                    }
                }
                // Also reached when the card has no data source or it is empty; then cellCount is
                // logged as the copies and the remark is left null.
                await CreatePrintRecordAsync(records, category, labelName, printerName, cellCount, null,
                    remark: ds is not null && ds.TotalRecords > 0 ? $"批量打印 {cellCount} 张" : null);
            }
            catch
            {
                // 单条记录失败不影响已完成的打印
            }
        }
    }

    /// <summary>
    /// Every record is written with Result "Success" and carries the outcome of the last compliance
    /// check held by the dialog.
    /// </summary>
    private async Task CreatePrintRecordAsync(
        Labeling.PrintRecords.IPrintRecordAppService records,
        string category,
        string labelName,
        string printerName,
        int copies,
        string? dataJson,
        string? remark = null)
    {
        await records.CreateAsync(new Labeling.PrintRecords.CreatePrintRecordDto
        {
            LabelCategory = category,
            LabelName = labelName,
            DataJson = dataJson,
            Copies = copies,
            PrinterName = printerName,
            Result = "Success",
            Remark = remark,
            ComplianceCheckLogId = _lastComplianceLogId,
            CompliancePassed = _lastCompliancePassed
        });
    }

    /// <summary>
    /// Checkpoints are stored per label and profile; the cloud id is preferred, then the document
    /// name, then "default".
    /// </summary>
    private string LabelCheckpointKey =>
        _vm?.CloudLabelId?.ToString() ?? _vm?.ActiveDocumentName ?? "default";

    /// <summary>
    /// Returns true when printing may go ahead: nothing is bound, all fetches worked, or the user
    /// chose cached data; false aborts the print.
    /// </summary>
    private async Task<bool> EnsureFreshBoundDataAsync(IReadOnlyList<PageTemplate> cards)
    {
        // A call made while a refresh is running waits for it to end and then fetches for itself,
        // so no caller proceeds on the data loaded before it.
        while (_refreshingBoundData) await Task.Delay(50);
        if (_vm is null || cards.Count == 0) return true;
        // Cursors staged by an earlier refresh are dropped so only this fetch's cursors can be
        // committed.
        _pendingCheckpoints.Clear();
        var bound = new List<BoundCard>();
        foreach (var c in cards)
        {
            var ds = c.DataSource;
            // Only cards whose data source names an integration profile are refreshed.
            if (ds?.IntegrationId is not { } pid) continue;
            // The integration name is the display name; the data source name is used when it is
            // blank.
            bound.Add(new BoundCard(c, pid, string.IsNullOrWhiteSpace(ds.IntegrationName) ? ds.Name : ds.IntegrationName!, ds.Type));
        }
        if (bound.Count == 0) return true;
        var integrations = PrintingIntegration.Integrations;
        // Without the integration service the cards keep their current data.
        if (integrations is null) return true;

        // Set inside the guarded region so the finally block clears it on every exit, including
        // the dialog returns.
        _refreshingBoundData = true;
        try
        {
            SetHint("正在按数据源档案获取最新数据…", false);
            var fetched = new Dictionary<System.Guid, FetchOutcome>();
            // Cards sharing a profile trigger one fetch, and every card of that group gets the
            // same outcome.
            foreach (var group in bound.GroupBy(b => b.ProfileId))
            {
                var paged = false;
                try
                {
                    var profile = await _vm.GetDataSourceProfileAsync(group.Key);
                    paged = profile?.SupportsPaging == true;
                    if (paged)
                    {
                        // The page starts from the cursor committed after the last successful
                        // print of this label with this profile.
                        var cursor = PrintCheckpointStore.Get(LabelCheckpointKey, group.Key);
                        var page = await integrations.FetchPageAsync(group.Key, new Labeling.Integrations.FetchExternalDataPageInput
                        {
                            Cursor = cursor
                        });
                        fetched[group.Key] = new FetchOutcome(true, null, null, page, true);
                    }
                    else
                    {
                        var data = await integrations.FetchAsync(group.Key, new Labeling.Integrations.FetchExternalDataInput());
                        fetched[group.Key] = new FetchOutcome(true, null, data, null, false);
                    }
                }
                catch (Exception ex)
                {
                    // paged stays false if the profile lookup itself threw, so such a failure is
                    // treated as non-paged.
                    fetched[group.Key] = new FetchOutcome(false, PrintingIntegration.Describe(ex), null, null, paged);
                }
            }

            var failed = new List<(PageTemplate Card, string Reason)>();
            var pagedFailed = new List<string>();
            var refreshed = false;
            foreach (var b in bound)
            {
                // Every ProfileId has an entry, because the loop above stores an outcome for each
                // group, success or failure.
                var outcome = fetched[b.ProfileId];
                if (!outcome.Ok)
                {
                    failed.Add((b.Card, outcome.Error ?? "获取失败"));
                    if (outcome.Paged) pagedFailed.Add(b.ProfileName);
                    continue;
                }

                var page = outcome.Page;
                if (page is not null)
                {
                    // An empty page means the profile is used up; it counts as a paged failure so
                    // the print aborts rather than reusing old rows.
                    if (page.Records.Count == 0)
                    {
                        failed.Add((b.Card, "没有更多待打印的记录（该数据源已全部打印过）"));
                        pagedFailed.Add(b.ProfileName);
                        continue;
                    }

                    var dataset = _vm.DataSourceService.CreateFromRecords(
                        b.ProfileName, b.Type, page.Fields, page.Records, b.ProfileId, b.ProfileName, false, false);
                    _vm.ApplyFetchedDataToCard(b.Card, dataset);
                    refreshed = true;
                    // The cursor is only staged here; committing it waits until the print
                    // succeeds. Cards of the same profile write the same values.
                    _pendingCheckpoints[b.ProfileId] = new PendingCheckpoint(
                        LabelCheckpointKey, page.NextCursor, page.HasMore);
                    continue;
                }

                var data = outcome.Data!;
                if (data.Records.Count == 0)
                {
                    failed.Add((b.Card, "档案没有返回任何记录"));
                    continue;
                }
                var full = _vm.DataSourceService.CreateFromRecords(
                    b.ProfileName, b.Type, data.Fields, data.Records, b.ProfileId, b.ProfileName, false, false);
                _vm.ApplyFetchedDataToCard(b.Card, full);
                refreshed = true;
            }

            if (refreshed)
            {
                // 中文注释：刷新不能只更新 DocumentDataSource，必须重新解析模板里的变量/条码/二维码；
                // 否则页数增加但画布、二维码和条码内容仍然停留在上一组数据。
                var latestCard = _vm.ActiveTemplate?.RuntimeDataSource;
                // The active data source follows the active template's refreshed data so the
                // rendered preview matches the print.
                if (latestCard is not null) _vm.DataSourceService.ActiveDataSource = latestCard;
                Render();
                SetHint("已按数据源档案获取最新数据。", false);
            }

            if (failed.Count == 0) return true;
            // Lists each failed card with its reason, one per line, for the dialogs below.
            var list = string.Join("\n", failed.Select(f => "· 「" + f.Card.Name + "」：" + f.Reason));
            if (pagedFailed.Count > 0)
            {
                // 中文注释：分页续打失败时不能用旧缓存继续印，否则末尾会重复打印。
                var block = new ConfirmDialogControl("无法继续打印",
                    list + "\n\n分页续打的数据源获取失败，本次已中止（不会重复打印已经出纸的记录）。如需重打历史记录，请在快捷打印里取消「从上次打印处继续」。", null, null);
                await block.ShowAsync(TopLevel.GetTopLevel(this));
                SetHint("已取消：分页数据获取失败。", false);
                return false;
            }
            // Falling back is only offered when every failed card still holds real, non-sample
            // data.
            var allCached = failed.All(f => HasPrintCache(f.Card));
            if (!allCached)
            {
                var block = new ConfirmDialogControl("无法获取打印数据",
                    list + "\n\n部分卡片没有可用的缓存数据，本次已中止。请检查数据源档案，或先在左侧数据源里手动拉取一次。", null, null);
                await block.ShowAsync(TopLevel.GetTopLevel(this));
                SetHint("已取消：数据源刷新失败且没有缓存数据。", false);
                return false;
            }
            var go = new ConfirmDialogControl("数据源自动刷新失败",
                list + "\n\n继续将使用本次预览里上一次成功获取的缓存数据出纸。",
                "继续用缓存", null);
            // Continuing only counts when the dialog returns ConfirmResult.SaveAndDelete; any
            // other result cancels the print.
            var proceed = await go.ShowAsync(TopLevel.GetTopLevel(this)) == ConfirmResult.SaveAndDelete;
            SetHint(proceed ? "已改用缓存数据。" : "已取消。", false);
            return proceed;
        }
        finally
        {
            // Releases callers waiting in the loop at the top of this method.
            _refreshingBoundData = false;
        }
    }

    // 只在本次打印成功后记录下一批断点，避免预览/取消时把数据库记录跳过。
    private string CommitPendingPrintCheckpoints()
    {
        // Nothing staged, such as an unbound or non-paged print, adds no text to the status.
        if (_pendingCheckpoints.Count == 0) return string.Empty;
        // Reported as finished only when no staged profile has more pages.
        var exhausted = _pendingCheckpoints.Values.All(p => !p.HasMore);
        foreach (var (profile_id, pending) in _pendingCheckpoints)
        {
            // Saves the staged cursor so the next paged fetch starts after the rows just printed.
            PrintCheckpointStore.Set(pending.LabelKey, profile_id, pending.NextCursor);
        }
        _pendingCheckpoints.Clear();
        // Returns a fragment starting with a full-width semicolon, made to be appended to a status
        // message.
        return exhausted ? "；该数据源已全部打印完。" : "；已记录打印断点，下次从这一条之后继续。";
    }

    private static bool HasPrintCache(PageTemplate card)
    {
        var ds = card.RuntimeDataSource;
        // Sample-only data does not count as cache, since printing it would output placeholder
        // values.
        return ds is not null && ds.TotalRecords > 0 && !ds.IsSampleOnly;
    }

    internal static Grid Row(string label, Control input)
    {
        // Fixed 110-unit caption column, 8-unit gap, and the rest for the input.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("110,8,*") };
        var caption = new TextBlock
        {
            Text = label,
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        caption.Classes.Add("mud-field-label");
        // The tooltip shows the full caption when the trimmed text is cut off with an ellipsis.
        ToolTip.SetTip(caption, label);
        row.Children.Add(caption);
        // The caption stays in the default column 0; the input goes to column 2, past the gap.
        Grid.SetColumn(input, 2);
        row.Children.Add(input);
        return row;
    }

    internal static TextBlock Label(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush.Parse("#49454F")
        };
    }

    private bool HasNoRealData(PageTemplate card)
    {
        var ds = _vm.ResolveCardDataSource(card);
        // True only when the card lacks real data (none, or samples only) and its template
        // actually uses fields.
        return (ds is null || ds.IsSampleOnly) && _vm.TemplateUsesFields(card);
    }
}
