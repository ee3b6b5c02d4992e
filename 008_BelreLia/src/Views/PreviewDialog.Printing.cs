/*
 * Drives the printing side of the preview dialog. It keeps the printer-profile combo box and its
 * buttons in step with PrinterConfig, sends a single test sheet, and sends the selected cards out
 * through one of three routes: the local print plugin (PNG pages), a direct-connect printer
 * (monochrome raster commands with optional RFID encoding), or the system print service. Each
 * route builds per-card page plans, renders every sheet and stops at the first send error; on
 * success it commits serials, writes print records and adds pending checkpoints to the hint. RFID
 * EPCs are prepared before any sheet is sent and reported to the server only after every sheet
 * went out. _printerSyncing mutes selection events while the combo is rebuilt, and _printerBusy
 * holds the test button disabled during a test.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BelreLia.Controls;
using BelreLia.Core.DataSource;
using BelreLia.Core.Printing;
using PrinterKind = BelreLia.Core.Printing.PrinterConnectionKind;
using BelreLia.Core.Rfid;
using BelreLia.Hosting;
using BelreLia.Models;
using BelreLia.ViewModels;
using Labeling.Compliance;
using Labeling.Rfid;
using SkiaSharp;
using BelreLia.Abp.Localization;
using BelreLia.Core.Integration;

namespace BelreLia.Views;

public partial class PreviewDialog : UserControl
{
    // 点「打印机设置」：窄屏时先展开设置侧栏（不展开的话分组可能被挡着），再把打印机分组滚进视口。
    private void OnConfigurePrinter(object? sender, RoutedEventArgs e)
    {
        if (_compact && !_settingsExpanded) ToggleSettingsDrawer();
        var group = this.FindControl<Border>("PrinterGroup");
        if (group is null) return;
        // Posting at Background priority puts the scroll behind higher-priority work, such as the
        // layout queued by the drawer toggle, so BringIntoView sees the group at its final
        // position.
        Dispatcher.UIThread.Post(() =>
        {
            group.BringIntoView();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Lazy one-time setup: the flag is set before the refresh, so later calls return at once. The
    /// work is synchronous, so a completed task is returned.
    /// </summary>
    private Task EnsurePrinterSectionAsync()
    {
        if (_printerInitialized) return Task.CompletedTask;
        _printerInitialized = true;
        RefreshPrinterProfiles();
        return Task.CompletedTask;
    }

    // ── 打印机配置 ──────────────
    // 打印机设置页（PrinterSettingsDialog）以浮层打开；关闭后重读可用打印机（它可能在设置页里被改过）。
    private async void OnManagePrinters(object? sender, RoutedEventArgs e)
    {
        // Without a dialog host the overlay cannot open, so the method returns early and the
        // profile list is not reloaded.
        if (DialogHost.Resolve(this) is null) return;
        var settings = new PrinterSettingsDialog();
        await DialogHost.ShowOverlayAsync(this, settings, Loc.T("Msg:MiscPrinterSettings"),
            true, false, true, true,
            820, 560,
            true, true, false, 8, new Thickness(32));
        RefreshPrinterProfiles();
    }

    /// <summary>
    /// Rebuilds the combo from PrinterConfig.Printers and re-selects the current profile by Id.
    /// When the "DPI from printer" box is checked, the dialog's Dpi is written into that profile
    /// first.
    /// </summary>
    private void RefreshPrinterProfiles()
    {
        var profiles = PrinterConfig.Printers;
        var cur = PrinterConfig.CurrentProfile;
        if (cur is not null)
        {
            PrinterConfig.Select(cur.Id);
            if (this.FindControl<CheckBox>("DpiPrinterBox")?.IsChecked == true)
                PrinterConfig.UpdateCurrentDpi(Dpi);
            // The current profile is read again after the DPI update, so the index lookup below
            // uses the profile as it stands now.
            cur = PrinterConfig.CurrentProfile;
        }
        // Setting ItemsSource and SelectedIndex raises SelectionChanged; while this flag is set,
        // OnPrinterProfileChanged ignores those events instead of re-selecting and overwriting the
        // status.
        _printerSyncing = true;
        if (this.FindControl<ComboBox>("PrinterProfileCombo") is { } combo)
        {
            combo.ItemsSource = profiles.Select(p => p.Name).ToList();
            // The index is found by Id in Printers order, which is the order of the combo items.
            // It is -1 when there is no current profile or its Id is missing, and -1 clears the
            // selection.
            combo.SelectedIndex = cur is null ? -1 : profiles.ToList().FindIndex(p => p.Id == cur.Id);
        }
        _printerSyncing = false;
        UpdatePrinterButton();
        UpdatePrinterControlsEnabled();
    }

    private void OnPrinterProfileChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_printerSyncing) return;
        if (this.FindControl<ComboBox>("PrinterProfileCombo") is not { } combo) return;
        var idx = combo.SelectedIndex;
        var all = PrinterConfig.Printers;
        // Combo items are built from Printers in the same order, so the index maps straight into
        // the list. -1 (cleared) or a stale index past the end is ignored.
        if (idx < 0 || idx >= all.Count) return;
        var profile = all[idx];
        PrinterConfig.Select(profile.Id);
        if (this.FindControl<CheckBox>("DpiPrinterBox")?.IsChecked == true)
            PrinterConfig.UpdateCurrentDpi(Dpi);
        SetPrinterStatus(string.Format(Loc.T("Printer:Using"), profile.Name));
        UpdatePrinterButton();
    }

    private void UpdatePrinterControlsEnabled()
    {
        var profile = PrinterConfig.CurrentProfile;
        // Support depends on the profile kind: System profiles need the OS print service, and
        // every other kind needs the raw printer transport. With no profile, nothing is supported.
        var supported = profile is not null
            && (profile.Kind == PrinterKind.System
                ? PrintService.Current.IsSupported
                : PrinterTransport.Current.IsSupported);
        if (this.FindControl<ComboBox>("PrinterProfileCombo") is { } combo)
            combo.IsEnabled = PrinterConfig.Printers.Count > 0;
        if (this.FindControl<Button>("PrinterTestBtn") is { } testBtn)
            testBtn.IsEnabled = supported && !_printerBusy;
    }

    private void SetPrinterStatus(string message)
    {
        if (this.FindControl<TextBlock>("PrinterStatus") is { } t) t.Text = message;
    }

    private void SetPrinterBusy(bool busy)
    {
        // Busy state also locks the manage button, so profiles cannot change while a test page is
        // being sent.
        _printerBusy = busy;
        if (this.FindControl<Button>("PrinterManageBtn") is { } add) add.IsEnabled = !busy;
        UpdatePrinterControlsEnabled();
    }

    private async void OnPrinterTestPrint(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        var profile = PrinterConfig.CurrentProfile;
        if (profile is null)
        {
            SetPrinterStatus(Loc.T("Printer:NoPrinters"));
            return;
        }
        SetPrinterBusy(true);
        try
        {
            SetPrinterStatus(Loc.T("Msg:PrintSendingTestPage"));
            // Clamps the preview's sheet index into the valid range. For example, count 3 and
            // index 5 give 2; count 0 gives Max(0, -1) = 0, so sheet 0 is rendered.
            var index = Math.Clamp(_vm.PrintSheetIndex, 0, Math.Max(0, _vm.PrintSheetCount - 1));
            var dpi = PrintDpiFor(profile);
            using var page = RenderSheetBitmap(index, dpi);
            string? err;
            if (profile.Kind == PrinterKind.System)
            {
                err = PrintService.Current.Print(page, _pageWidthMm, _pageHeightMm, profile.DeviceId, 1);
            }
            else
            {
                // Direct-connect printers take a 1-bit image wrapped in commands for the profile's
                // language, sized by the page's millimetres and the chosen dpi.
                var mono = RasterCommands.ToMonochrome(page);
                var data = RasterCommands.ForLanguage(profile.Language, mono,
                    _pageWidthMm, _pageHeightMm, dpi, 1);
                err = await PrinterTransport.Current.SendAsync(
                    profile.TransportDeviceId, data, CancellationToken.None);
            }
            // A null error string means the send was accepted.
            SetPrinterStatus(err is null
                ? "已发送到 " + profile.Name + "，看打印机出纸是否正常。"
                : "测试失败：" + err);
        }
        catch (Exception ex)
        {
            SetPrinterStatus("测试失败：" + UserFacingError.Describe(ex));
        }
        finally
        {
            // Runs on success, on a returned error and on an exception alike, so the controls are
            // always re-enabled.
            SetPrinterBusy(false);
        }
    }

    private int PrintDpiFor(PrinterProfile profile)
    {
        // When the last export DPI was flagged as the printer's, the dialog's Dpi wins; otherwise
        // the profile's own Dpi is used.
        return _vm?.LastExportDpiIsPrinter == true ? Dpi : profile.Dpi;
    }

    // ── Print actions ──────────────────────────────────────────────────────
    // 样例护栏：卡片上有元素引用字段、而数据源只是随卡片保存的设计样例时，真实出纸路径都先拦住，让用户去选真实数据。
    private string? SampleOnlyBlockReason(List<PageTemplate> cards)
    {
        // Returns the reason for the first offending card; null means every card may be printed or
        // exported.
        foreach (var card in cards)
        {
            var ds = _vm?.ResolveCardDataSource(card);
            // Both conditions must hold: a sample-only source on a card with no field references
            // does not block output.
            if (ds is { IsSampleOnly: true } && _vm!.TemplateUsesFields(card))
            {
                return $"「{card.Name}」的数据源「{ds.Name}」只是随卡片保存的设计样例，不能直接打印 / 导出。"
                    + "请在左侧「数据源」里选择真实数据（数据库查询 / 外部接口 / 从文件导入），再出纸。";
            }
        }
        return null;
    }

    private static string SizeSummary(List<CardPages> plans)
    {
        // Distinct works on (width, height) pairs. Plans of 100×50, 100×50 and 60×40 give two
        // sizes and the "mixed sizes" text. A single size formats as "100 × 50 mm", with up to two
        // decimals.
        var sizes = plans.Select(p => (w: p.Layout.PaperWidthMm, h: p.Layout.PaperHeightMm)).Distinct().ToList();
        return sizes.Count == 1 ? $"{sizes[0].w:0.##} × {sizes[0].h:0.##} mm" : "多种尺寸";
    }

    // 本地打印插件：每张卡按自己的纸张尺寸把全部页渲染成 PNG，交给插件打印。
    // 插件只收位图，带 RFID 的卡片给明确提示而不是静默漏写。
    private async Task PrintViaPluginAsync(List<PageTemplate> cards)
    {
        if (_vm is null) return;
        // Declining the validation prompt aborts before anything is checked or rendered.
        if (!await OutputWorkflow.ConfirmValidationAsync(this, _vm, "打印")) return;
        // RFID is rejected before the plugin is contacted, so no availability round trip is made
        // for a job that cannot run.
        if (cards.Any(c => c.Rfid.Enabled))
        {
            SetHint("本地打印插件只能收位图，不支持 RFID 写码；请用 ZPL 直连打印机打印。", false);
            return;
        }
        SetHint("正在检查本地打印插件…", false);
        if (!await PluginPrintClient.IsAvailableAsync())
        {
            SetHint("连不上本地打印插件（http://127.0.0.1:17890）：请先下载并启动打印插件，再重试。", true);
            return;
        }
        // Captured before rendering so that finally can pass it to RestorePreviewCard on every
        // exit path.
        var binding = _vm.ActiveTemplate;
        try
        {
            var plans = BuildCardPages(cards);
            var serialNotes = new List<string>();
            var total = 0;
            foreach (var plan in plans)
            {
                var pngs = new List<byte[]>(plan.SheetCount);
                for (var s = 0; s < plan.SheetCount; s++)
                {
                    // This route renders at PrinterConfig.Dpi, not through PrintDpiFor.
                    using var page = RenderCardSheet(plan, s, PrinterConfig.Dpi);
                    using var ms = new System.IO.MemoryStream();
                    page.Save(ms);
                    pngs.Add(ms.ToArray());
                }
                // One request per plan carries all of its sheets and that plan's paper size.
                var err = await PluginPrintClient.PrintPagesAsync(pngs,
                    plan.Layout.PaperWidthMm, plan.Layout.PaperHeightMm, 1);
                // An error returns at once: earlier plans stay sent and their serials committed,
                // but no print records are written.
                if (err is not null) { SetHint("打印失败：" + err, false); return; }
                total += plan.SheetCount;
                // Serials are committed per plan, only after the plugin accepted that plan's
                // pages.
                serialNotes.Add(CommitSerials(plan.Serials));
            }
            await WritePrintRecordsAsync(plans, null);
            var sizeSummary = SizeSummary(plans);
            // The serial notes are joined and any leading full-width semicolon is dropped before
            // the checkpoint text is appended.
            SetHint($"已发送到本地打印插件：{total} 张，{cards.Count} 张卡片，{sizeSummary}。" + string.Concat(serialNotes).TrimStart('；') + CommitPendingPrintCheckpoints(), false);
        }
        catch (Exception ex)
        {
            SetHint("打印失败：" + UserFacingError.Describe(ex), false);
        }
        finally
        {
            RestorePreviewCard(binding);
        }
    }

    // 通过配置的直连打印机预设（ZPL / TSPL）打印选中卡片。卡片带 RFID 时先向服务端预留本批 EPC，
    // 逐标签随打印写码；全部发送成功后回报写码结果。
    private async Task<bool> PrintToConfiguredPrinterAsync(List<PageTemplate> cards, PrinterProfile profile)
    {
        if (!await OutputWorkflow.ConfirmValidationAsync(this, _vm, "打印")) return false;
        // Selecting the profile makes it current, so PrinterConfig.Language and PrinterConfig.Dpi,
        // read later in PrepareRfidAsync and BuildRfidPayload, refer to this profile.
        PrinterConfig.Select(profile.Id);
        var transport = PrinterTransport.Current;
        var deviceId = profile.TransportDeviceId;
        var language = profile.Language;
        var dpi = PrintDpiFor(profile);
        var binding = _vm.ActiveTemplate;
        try
        {
            var plans = BuildCardPages(cards);
            // EPCs are reserved or checked before any sheet is sent; a failure here ends the job
            // with nothing printed.
            var (rfidPages, rfidError) = await PrepareRfidAsync(plans);
            if (rfidError is not null) { SetHint(rfidError, false); return false; }

            var serialNotes = new List<string>();
            string? err = null;
            var sent = 0;
            foreach (var plan in plans)
            {
                // Matched by reference because each RfidPages holds the same CardPages instance.
                // Cards without RFID get null, and then no payload.
                var rfidPlan = rfidPages?.FirstOrDefault(x => ReferenceEquals(x.Plan, plan));
                // The loop condition stops at the first error. The break below then skips the
                // remaining plans, and the failing plan's serials are not committed.
                for (var s = 0; s < plan.SheetCount && err is null; s++)
                {
                    using var page = RenderCardSheet(plan, s, dpi);
                    var mono = RasterCommands.ToMonochrome(page);
                    var rfid = BuildRfidPayload(plan, rfidPlan, s);
                    var data = RasterCommands.ForLanguage(language, mono,
                        plan.Layout.PaperWidthMm, plan.Layout.PaperHeightMm, dpi, 1, rfid);
                    err = await transport.SendAsync(deviceId, data, CancellationToken.None);
                    if (err is null) sent++;
                }
                if (err is not null) break;
                serialNotes.Add(CommitSerials(plan.Serials));
            }

            if (err is null)
            {
                // 写码已经发出去，结果必须报给服务端。
                await ReportRfidAsync(rfidPages, profile.Name);
                // Print records follow the RFID report, and both happen only after every sheet was
                // sent.
                await WritePrintRecordsAsync(plans, profile.Name);
                SetHint($"已发送到 {profile.Name}（{PrinterLanguages.ShortName(language)} × {sent} 张，{cards.Count} 张卡片，{SizeSummary(plans)}）"
                    + string.Concat(serialNotes) + CommitPendingPrintCheckpoints(), false);
                return true;
            }
            SetHint("打印失败：" + err, false);
            return false;
        }
        catch (Exception ex)
        {
            SetHint("打印失败：" + UserFacingError.Describe(ex), false);
            return false;
        }
        finally
        {
            RestorePreviewCard(binding);
        }
    }

    /// <summary>
    /// Routes the cards through the OS print service. RFID cards are refused, and each sheet is
    /// printed synchronously as a full-colour bitmap.
    /// </summary>
    private async Task<bool> PrintToSystemProfileAsync(List<PageTemplate> cards, PrinterProfile profile)
    {
        if (!await OutputWorkflow.ConfirmValidationAsync(this, _vm, "打印")) return false;
        if (cards.Any(c => c.Rfid.Enabled))
        {
            SetHint("系统打印机不支持 RFID 写码；请用 ZPL / TSPL 直连打印机打印。", false);
            return false;
        }
        var binding = _vm.ActiveTemplate;
        try
        {
            var plans = BuildCardPages(cards);
            var dpi = PrintDpiFor(profile);
            var serialNotes = new List<string>();
            string? err = null;
            var sent = 0;
            foreach (var plan in plans)
            {
                for (var s = 0; s < plan.SheetCount && err is null; s++)
                {
                    using var page = RenderCardSheet(plan, s, dpi);
                    err = PrintService.Current.Print(page,
                        plan.Layout.PaperWidthMm, plan.Layout.PaperHeightMm, profile.DeviceId, 1);
                    if (err is null) sent++;
                }
                if (err is not null) break;
                serialNotes.Add(CommitSerials(plan.Serials));
            }
            if (err is not null)
            {
                // The service's error text is shown as is, without the "print failed" prefix the
                // other routes add.
                SetHint(err, false);
                return false;
            }
            await WritePrintRecordsAsync(plans, profile.Name);
            SetHint($"已发送到 {profile.Name}（{sent} 张，{SizeSummary(plans)}）"
                + string.Concat(serialNotes) + CommitPendingPrintCheckpoints(), false);
            return true;
        }
        catch (Exception ex)
        {
            SetHint("打印失败：" + UserFacingError.Describe(ex), false);
            return false;
        }
        finally
        {
            RestorePreviewCard(binding);
        }
    }

    // 本次打印各卡片要随标签写码的 EPC：按字段取值，或向服务端预留发号。
    private async Task<(List<RfidPages>? Pages, string? Error)> PrepareRfidAsync(List<CardPages> plans)
    {
        // Only cards with RFID enabled take part. When there are none, (null, null) means "no
        // RFID", and callers carry on.
        var rfidCards = plans.Where(p => p.Card.Rfid.Enabled).ToList();
        if (rfidCards.Count == 0) return (null, null);
        // RFID 写码只走 ZPL / TSPL 直发命令。
        if (PrinterConfig.Language
            is not (PrinterLanguage.Zpl or PrinterLanguage.Tspl))
            return (null, "RFID 写码目前只支持 ZPL / TSPL 打印机（请在打印机设置里切换指令集）。");
        // Layout limits are checked for every card before the server is called, so an invalid
        // layout never reserves EPCs.
        foreach (var card in rfidCards)
        {
            // TSPL 每张纸只有一个 RFID 写码区，不能逐格写多个 EPC。
            if (PrinterConfig.Language == PrinterLanguage.Tspl && card.Layout.CellCount > 1)
                return (null, "TSPL 不支持一张纸上逐格写多个 EPC；请改成单格排版，或换用 ZPL 打印机。");
            // ZPL 只能按纵向位置定位 RFID 标签——左右并排的多格纸上没法逐格选到目标标签。
            if (PrinterConfig.Language == PrinterLanguage.Zpl && card.Layout.Columns > 1)
                return (null, "ZPL 的 RFID 只能按标签纵向位置定位，左右并排的多格无法逐格写码；请改成单列排版。");
        }

        // The RFID service is resolved only after the local checks pass. Without it, RFID printing
        // cannot proceed.
        var service = ServiceLocator.TryGetService<IRfidAppService>();
        if (service is null)
            return (null, "RFID 发号需要登录并连接服务端；当前服务不可用。");

        var pages = new List<RfidPages>(rfidCards.Count);
        foreach (var plan in rfidCards)
        {
            var rfid = plan.Card.Rfid;
            try
            {
                List<string> epcs;
                if (rfid.DataSource == RfidDataSource.Field)
                {
                    // 按字段取 EPC：数据源返回的就是这次要写的 EPC。
                    if (plan.SheetCount != 1 || plan.Layout.CellCount != 1)
                        return (null, "按字段取 EPC 时暂只支持单张单格打印。");
                    // A missing expression resolves as an empty string, and a missing view model
                    // also yields an empty string. Either way the hex check below then decides.
                    var raw = _vm?.DataSourceService.Resolve(rfid.Expression ?? string.Empty) ?? string.Empty;
                    var normalized = Sgtin96.NormalizeEpc(raw);
                    if (!Sgtin96.IsHex(normalized))
                        return (null, "字段取到的 EPC 不是合法十六进制：" + raw);
                    // The server-side existence check refuses an EPC that has already been
                    // written, so field-driven printing cannot encode the same tag twice.
                    if (await service.ExistsAsync(normalized))
                        return (null, "EPC " + normalized + " 已被写入过，不能重复写码。");
                    epcs = new List<string> { normalized };
                }
                else
                {
                    // Requests one EPC per label: sheets × cells, each at least 1. For example, 3
                    // sheets of 4 cells ask for 12; 0 sheets of 4 cells still ask for 4.
                    var allocation = await service.AllocateAsync(new RfidEpcAllocationInput
                    {
                        TemplateCode = plan.Card.Name,
                        Count = Math.Max(1, plan.SheetCount) * Math.Max(1, plan.Layout.CellCount),
                        Encoding = ToEncodingKey(rfid.Encoding),
                        BitLength = rfid.BitLength,
                        Prefix = rfid.Prefix,
                        CompanyPrefix = rfid.CompanyPrefix,
                        ItemReference = rfid.ItemReference,
                        Gtin = rfid.Gtin,
                    });
                    epcs = allocation.Epcs;
                }
                pages.Add(new RfidPages { Plan = plan, Epcs = epcs });
            }
            catch (Exception ex)
            {
                // Any failure for one card aborts the whole preparation; EPCs already obtained for
                // earlier cards are not returned to the caller.
                return (null, "RFID 发号失败：" + UserFacingError.Describe(ex));
            }
        }
        return (pages, null);
    }

    // 把一张 CardPages 的写码内容转成打印指令要的样子：单格 = 每张一个 EPC；
    // 多格 = 按格子的纵向位置逐格放置 EPC。
    private RfidPayload? BuildRfidPayload(CardPages plan, RfidPages? rfidPlan, int sheetIndex)
    {
        if (rfidPlan is null) return null;
        // Each cell tuple's fourth item is used as its vertical position in millimetres.
        var cells = plan.Layout.Cells().ToList();
        if (cells.Count <= 1)
        {
            // Single-cell layout: the sheet index picks the EPC directly. Sheets beyond the EPC
            // list get no payload.
            return sheetIndex < rfidPlan.Epcs.Count
                ? new RfidPayload(rfidPlan.Epcs[sheetIndex], plan.Card.Rfid.BitLength, plan.Card.Rfid.VerifyAfterWrite)
                : null;
        }

        var placements = new List<RfidTagPlacement>(cells.Count);
        for (var c = 0; c < cells.Count; c++)
        {
            // EPCs are consumed row-major across sheets. With 4 cells, sheet 2, cell 1 takes index
            // 2×4+1 = 9; the loop stops once the list runs out.
            var index = sheetIndex * cells.Count + c;
            if (index >= rfidPlan.Epcs.Count) break;
            var yMm = cells[c].Item4;
            // Converts millimetres to printer dots at 25.4 mm per inch. For example, 30 mm at 203
            // dpi gives 239.76, rounded to 240. The floor of 1 turns a cell at the top edge into
            // dot 1.
            var yDots = Math.Max(1, (int)Math.Round(yMm / 25.4 * PrinterConfig.Dpi));
            placements.Add(new RfidTagPlacement(rfidPlan.Epcs[index], yDots));
        }
        // A sheet past the last EPC gets no placements and is sent without RFID commands.
        return placements.Count == 0 ? null : new RfidPayload(placements,
            plan.Card.Rfid.BitLength, plan.Card.Rfid.VerifyAfterWrite);
    }

    // 把写码结果回报给服务端，附带最近一次合规核验的日志 Id。
    private async Task ReportRfidAsync(List<RfidPages>? pages, string printerName)
    {
        // Nothing to report when RFID was not prepared for this job.
        if (pages is null or { Count: 0 }) return;
        var service = ServiceLocator.TryGetService<IRfidAppService>();
        if (service is null) return;
        // Each card is reported on its own, with every EPC marked "Success". A failed report is
        // swallowed, so the remaining cards still get reported.
        foreach (var page in pages)
        {
            try
            {
                await service.ReportAsync(new RfidEncodeReportInput
                {
                    TemplateCode = page.Plan.Card.Name,
                    PrinterName = printerName,
                    Encoding = ToEncodingKey(page.Plan.Card.Rfid.Encoding),
                    BitLength = page.Plan.Card.Rfid.BitLength,
                    ComplianceCheckLogId = _lastComplianceLogId,
                    Items = page.Epcs.Select(epc => new RfidEncodeItemInput { Epc = epc, Result = "Success" }).ToList(),
                });
            }
            catch { /* 报告落库失败不影响已经完成的写码 / 打印 */ }
        }
    }

    /// <summary>
    /// Any encoding other than hex or ASCII, including future enum values, maps to the SGTIN-96
    /// key.
    /// </summary>
    private static string ToEncodingKey(RfidEncoding e) => e switch
    {
        RfidEncoding.AsHex => "RawHex",
        RfidEncoding.AsAscii => "Ascii",
        _ => "Gs1Sgtin96",
    };

    // 合规核验落库后缓存 LogId，随 RFID 写码报告一起回报。
    private async Task CacheComplianceLogAsync(ComplianceCheckInput input)
    {
        var service = ServiceLocator.TryGetService<IComplianceAppService>();
        // With no compliance service, the values cached from an earlier check stay as they are.
        if (service is null) return;
        try
        {
            var result = await service.CheckAsync(input);
            // The log Id is attached to the next RFID encode report sent by ReportRfidAsync.
            _lastComplianceLogId = result.LogId;
            _lastCompliancePassed = result.Passed;
        }
        catch { /* 合规核验落库是辅助动作，失败不拦截出纸 */ }
    }
}
