/*
 * Runs the main view's data-source overlay and "My labels" actions, quick print with paged data
 * and resume checkpoints, launch-data binding, auto print, cloud save and save-as-copy, AI
 * document replacement, and the format bar's colour picker. The overlay open and close paths share
 * two counters, _dataSourceMotion and _dataCardHeightMotion. Each call bumps them, and callbacks
 * or loops from an earlier call compare against them and stop when they no longer match. Cloud
 * saves go through the _saveGate semaphore, so a manual save, a copy and an auto-save never write
 * at the same time. Actions that leave the current label first await ConfirmUnsavedAsync, then
 * SavePendingAsync, and only then raise their request event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelreLia.Abp.Localization;
using BelreLia.Core.Integration;
using BelreLia.ViewModels;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Closes only when the press lands on the backdrop itself, meaning e.Source is the sender. A
    /// press inside the card bubbles up with a child as its source, so the overlay stays open.
    /// </summary>
    private void OnMyLabelsOverlayPressed(object? sender, PointerPressedEventArgs e)
    {
        if (ReferenceEquals(e.Source, sender)) CloseMyLabelsOverlay();
    }

    /// <summary>
    /// Reads the card's current rendered height as the start value, then posts the animation at
    /// Loaded priority so it runs after the pending layout has measured the new height. Bumping
    /// _dataCardHeightMotion stops any height animation already running.
    /// </summary>
    private void AnimateDataSourceCardHeight()
    {
        if (this.FindControl<Border>("DataSourceOverlay") is not { IsVisible: true })
            return;
        if (this.FindControl<Border>("DataSourceCard") is not { } card)
            return;
        // Only runs on the UI thread, where Bounds can be read and the post keeps its order.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            return;
        double targetFrom = card.Bounds.Height;
        // A height of half a pixel or less means the card has not been laid out yet, so there is
        // no start height to animate from.
        if (targetFrom <= 0.5) return;
        int version = ++_dataCardHeightMotion;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _ = RunDataSourceCardHeightAsync(card, targetFrom, version);
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Pins the card to the old height and eases it to the newly measured one over 200 ms with an
    /// ease-out cubic, stepping about every 15 ms. For example, going from 100 to 300, at 100 ms
    /// progress is 0.5 and eased is 1 − 0.5³ = 0.875, so Height is 275.
    /// </summary>
    private async System.Threading.Tasks.Task RunDataSourceCardHeightAsync(Border card, double from, int version)
    {
        // The version check drops this run when a newer open, close or height change started while
        // it waited in the dispatcher queue.
        if (version != _dataCardHeightMotion || !card.IsEffectivelyVisible)
            return;
        double to = card.Bounds.Height;
        // A change under half a pixel is not worth animating, and the card keeps its natural
        // height.
        if (to <= 0.5 || Math.Abs(to - from) < 0.5)
            return;

        card.Height = from;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Each frame rechecks the version, so a newer call ends this loop at its current
        // intermediate height.
        while (version == _dataCardHeightMotion)
        {
            double progress = Math.Min(1, watch.Elapsed.TotalMilliseconds / 200);
            double eased = 1 - Math.Pow(1 - progress, 3);
            card.Height = from + (to - from) * eased;
            if (progress >= 1) break;
            await System.Threading.Tasks.Task.Delay(15);
        }
        // Only a run that is still current clears Height, so a superseded run cannot undo the
        // height a newer run has pinned.
        if (version == _dataCardHeightMotion)
            // 动画结束后恢复自然高度，避免卡片高度固定而出现内部空白。
            card.Height = double.NaN;
    }
    /// <summary>
    /// 显示数据源覆盖层，并准备卡片的入场动画。
    /// </summary>
    internal void ShowDataSourceOverlay()
    {
        if (this.FindControl<Border>("DataSourceOverlay") is not { } overlay)
            return;
        overlay.IsVisible = true;

        // Taking a new generation makes any close still running its exit animation skip its final
        // hide. It also makes entry handlers left over from earlier opens return without acting.
        int generation = ++_dataSourceMotion;
        if (this.FindControl<Border>("DataSourceCard") is not { } card)
            return;

        // Cancels any running height animation so it cannot overwrite the height cleared on the
        // next line.
        _dataCardHeightMotion++;
        // 打开前先清除上一次关闭/动画可能留下的固定高度
        card.Height = double.NaN;

        // Reuses an existing TranslateTransform so repeated opens do not stack new transforms.
        var transform = card.RenderTransform as TranslateTransform;
        if (transform == null)
        {
            transform = new TranslateTransform();
            card.RenderTransform = transform;
        }
        // The offset 120 and opacity 0 match the first values passed to UiMotion.RunAsync in the
        // handlers below, so the card does not flash at its final place before the entry animation
        // starts.
        transform.X = 120;
        card.Opacity = 0;
        // A card that is already loaded waits for its next layout pass, which now includes the
        // visible overlay. A card that is not loaded yet waits for Loaded instead.
        if (card.IsLoaded)
            card.LayoutUpdated += OnDataSourceCardLayoutUpdated;
        else
            card.Loaded += OnDataSourceCardLoaded;

        // Both local handlers capture this call's generation and do nothing when a later open or
        // close has replaced it.
        void OnDataSourceCardLayoutUpdated(object? sender, EventArgs e)
        {
            if (generation != _dataSourceMotion)
                return;
            // Unsubscribes before animating, because LayoutUpdated fires on every layout pass and
            // the height animation itself causes more passes.
            card.LayoutUpdated -= OnDataSourceCardLayoutUpdated;
            AnimateDataSourceCardHeight();
            _ = BelreLia.Controls.UiMotion.RunAsync(card, 120, 0, 0, 1, 300);
        }
        void OnDataSourceCardLoaded(object? sender, RoutedEventArgs e)
        {
            if (generation != _dataSourceMotion)
                return;
            card.Loaded -= OnDataSourceCardLoaded;
            AnimateDataSourceCardHeight();
            _ = BelreLia.Controls.UiMotion.RunAsync(card, 120, 0, 0, 1, 300);
        }
    }

    /// <summary>关闭数据源覆盖层。</summary>
    private async void CloseDataSourceOverlay()
    {
        // Returns when the overlay is already hidden, so repeated close requests do not replay the
        // exit animation.
        if (this.FindControl<Border>("DataSourceOverlay") is not { IsVisible: true } overlay)
            return;
        // The new generation lets an open that happens during the awaited exit animation keep the
        // overlay visible.
        int generation = ++_dataSourceMotion;
        _dataCardHeightMotion++;
        // 卡片退场后再隐藏整层
        var card = this.FindControl<Border>("DataSourceCard");
        if (card is not null)
            await BelreLia.Controls.UiMotion.RunAsync(card, 0, 120, 1, 0, 260);
        // Hides only when no open or close has started during the 260 ms exit; otherwise a quick
        // reopen would be hidden right away.
        if (generation == _dataSourceMotion)
        {
            // SetCurrentValue changes the value without removing a binding on IsVisible, unlike a
            // plain assignment.
            overlay.SetCurrentValue(IsVisibleProperty, false);
            if (card is not null)
                card.Height = double.NaN;
        }
    }

    private void OnCloseDataSourceOverlay(object? sender, RoutedEventArgs e)
        => CloseDataSourceOverlay();

    private void OnTitleBarBack(object? sender, RoutedEventArgs e)
    {
        // 处在数据库/外部接口模式页时先退回模式选择（不清空配置）；
        // 模式选择页才会关闭数据源覆盖层。
        if (DataContext is MainViewModel vm && vm.IsCardDataDatabaseMode)
        {
            // Database mode is checked first, so if both mode flags were set, one back press
            // clears only the database flag.
            vm.IsCardDataDatabaseMode = false;
            return;
        }
        if (DataContext is MainViewModel vm2 && vm2.IsCardDataExternalApiMode)
        {
            vm2.IsCardDataExternalApiMode = false;
            return;
        }
        CloseDataSourceOverlay();
    }

    private void OnDataSourceOverlayPressed(object? sender, PointerPressedEventArgs e)
    {
        // Same backdrop-only rule as the "My labels" overlay: presses inside the card are ignored.
        if (ReferenceEquals(e.Source, sender)) CloseDataSourceOverlay();
    }

    private async void OnInlineLabelOpenRequested(Labeling.Documents.LabelDocumentWithContentDto dto)
    {
        // A declined confirmation stops here. Otherwise pending work is saved before the overlay
        // closes and the open request goes to its subscribers, if there are any.
        if (!await ConfirmUnsavedAsync("打开「我的标签」里的另一个标签")) return;
        await SavePendingAsync();
        CloseMyLabelsOverlay();
        OpenFromLibraryRequested?.Invoke(dto);
    }

    /// <summary>
    /// 「我的标签」卡片点「快捷打印」：先确认并保存未保存的改动，
    /// 载入该标签后走快捷打印流程，结束后重新显示「我的标签」。
    /// </summary>
    private async void OnInlineLabelQuickPrintRequested(Labeling.Documents.LabelDocumentWithContentDto dto)
    {
        if (Vm is not { } vm) return;
        if (!await ConfirmUnsavedAsync("快捷打印「我的标签」里的标签")) return;
        await SavePendingAsync();
        // 先载入该标签，方便用户在预览确认前可以目视核对内容
        LoadCloudLabel(dto);
        // 进预览前先收起覆盖层
        CloseMyLabelsOverlay();
        // The finally block shows "My labels" again whether quick print succeeds, is cancelled,
        // returns early or throws.
        try
        {
            await RunQuickPrintAsync(vm, dto);
        }
        finally
        {
            ShowMyLabelsOverlay();
        }
    }

    /// <summary>
    /// 快捷打印流程：在快捷打印对话框里选择数据源档案；需要配置时打开
    /// 数据库/外部接口对话框，关闭后回到快捷打印对话框。
    /// 确认后获取数据、绑定到当前板块并打印。
    /// </summary>
    private async System.Threading.Tasks.Task RunQuickPrintAsync(
        MainViewModel vm, Labeling.Documents.LabelDocumentWithContentDto dto)
    {
        QuickPrintDialog dialog;
        // Each round builds a new QuickPrintDialog. When the user asks to configure a source, the
        // matching dialog opens and the loop shows a new quick print dialog afterwards. The loop
        // ends when ConfigureKind is null, and the results are read from that last dialog.
        while (true)
        {
            dialog = new QuickPrintDialog();
            dialog.Initialize(vm, dto.Id, dto.Name);
            await BelreLia.Controls.DialogHost.ShowOverlayAsync(
                this, dialog, "快捷打印",
                true, false, true, true,
                640, 560,
                true, true, false, 8, new Avalonia.Thickness(32));
            var choice = dialog.ConfigureKind;
            if (choice is null)
                break;
            // Any ConfigureKind other than "database" opens the external API dialog.
            if (choice == "database")
            {
                await new DatabaseQueryDialog(vm)
                    .ShowAsync(TopLevel.GetTopLevel(this));
            }
            else
            {
                await new ExternalApiDialog(vm)
                    .ShowAsync(TopLevel.GetTopLevel(this));
            }
        }
        // A cancelled dialog, no selected profile or no active template ends the flow silently,
        // with no toast.
        if (!dialog.Confirmed || dialog.SelectedProfileId is not { } profileId)
            return;
        if (vm.ActiveTemplate is not { } card)
            return;
        // A blank profile name falls back to a generic label. A missing kind counts as "api" and
        // later maps to ExternalApi.
        string profileName = string.IsNullOrWhiteSpace(dialog.SelectedProfileName)
            ? "数据源档案" : dialog.SelectedProfileName!;
        string kind = dialog.SelectedProfileKind ?? "api";
        try
        {
            // 支持分页的数据源按断点取下一页（可从上次位置续打），
            // 否则重新获取一轮数据后打印
            bool paging = (await vm.GetDataSourceProfileAsync(profileId))?.SupportsPaging == true;
            // Checkpoints are keyed by label id and profile id, so each pairing of label and
            // profile resumes on its own.
            string labelKey = dto.Id.ToString();
            Labeling.Integrations.ExternalDataPageDto? page = null;
            string? fetchError = null;
            // 获取期间把数据绑定到预览
            vm.BindFetchedDataToPreview = true;
            try
            {
                if (paging)
                {
                    // A null cursor is passed when the user did not choose to resume, and also
                    // when the store returns no checkpoint.
                    string? cursor = dialog.ResumeFromCheckpoint
                        ? BelreLia.Core.Printing.PrintCheckpointStore.Get(
                            labelKey, profileId)
                        : null;
                    var (ok, message, fetched) = await vm.FetchDataSourceProfilePageAsync(
                        profileId, profileName, kind, cursor);
                    // Only a successful fetch keeps the page; a failure keeps its message, and
                    // both paths report failure through fetchError.
                    if (ok) page = fetched;
                    else fetchError = message;
                }
                else
                {
                    var (ok, message) = await vm.FetchDataSourceProfileAsync(
                        profileId, profileName, kind);
                    if (!ok) fetchError = message;
                }
            }
            finally
            {
                vm.BindFetchedDataToPreview = false;
            }
            // A fetch failure ends the flow with a warning before any binding or printing, so the
            // card keeps its earlier data source.
            if (fetchError is not null)
            {
                vm.ShowToast(BelreLia.Models.ToastSeverity.Warning,
                    "快捷打印：获取数据失败", fetchError);
                return;
            }
            // 把选中的数据源档案绑定到当前板块
            var def = kind == "database"
                ? BelreLia.Core.DataSource.DataSourceType.Database
                : BelreLia.Core.DataSource.DataSourceType.ExternalApi;
            // Binding happens only after the fetch succeeds.
            vm.BindDataSourceProfileToCard(card, profileId, profileName, def);
            var preview = new PreviewDialog(vm);
            // Only the active template is printed, passed as a one-element collection.
            var (printed, resultMessage) = await preview.QuickPrintAsync([card]);
            if (printed)
            {
                // 打印成功后推进该标签的断点，下次续打不重复
                if (page is not null)
                {
                    // The cursor moves on only after printed is true, so a failed or cancelled
                    // print leaves the old checkpoint and a resume fetches the same page again.
                    // Non-paged sources leave page null and never touch the store.
                    BelreLia.Core.Printing.PrintCheckpointStore.Set(
                        labelKey, profileId, page.NextCursor);
                    resultMessage += page.HasMore
                        ? "；还有更多记录，下次快捷打印从这一条之后继续。"
                        : "；该数据源已全部打印完。";
                }
                vm.ShowToast(BelreLia.Models.ToastSeverity.Success,
                    "快捷打印已发送", resultMessage);
            }
            else
            {
                vm.ShowToast(BelreLia.Models.ToastSeverity.Error, "快捷打印失败", resultMessage);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the profile lookup, fetch, binding or printing ends in one error
            // toast built by UserFacingError.Describe.
            vm.ShowToast(BelreLia.Models.ToastSeverity.Error, "快捷打印失败",
                BelreLia.Core.Integration.UserFacingError.Describe(ex));
        }
    }

    private async void OnInlineTemplatesRequested()
    {
        // Unlike the toolbar handler below, this path also closes the "My labels" overlay before
        // raising the request.
        if (!await ConfirmUnsavedAsync("打开「模板库」")) return;
        await SavePendingAsync();
        CloseMyLabelsOverlay();
        TemplateLibraryRequested?.Invoke();
    }

    private async void OnOpenTemplateLibrary(object? sender, RoutedEventArgs e)
    {
        if (!await ConfirmUnsavedAsync("打开「模板库」")) return;
        await SavePendingAsync();
        TemplateLibraryRequested?.Invoke();
    }

    /// <summary>
    /// 把外部程序传入的一条数据作为运行时数据源套到当前标签。
    /// </summary>
    internal void ApplyLaunchData(IReadOnlyDictionary<string, string> data, string? customerName = null)
    {
        // Does nothing when there is no view model, or when the data is null or empty. The
        // record's keys become the field list, and a copy of the dictionary is the single row.
        if (Vm is not { } vm || data is null || data.Count == 0) return;
        try
        {
            var definition = vm.DataSourceService.CreateFromRecords(
                "外部数据",
                BelreLia.Core.DataSource.DataSourceType.ExternalApi,
                data.Keys,
                new[] { new Dictionary<string, string>(data) },
                null,
                string.IsNullOrWhiteSpace(customerName) ? Loc.T("Msg:MiscExternalSystem") : customerName,
                true,
                true);
            vm.BindRuntimeDataSourceToCard(definition);
        }
        catch (Exception ex)
        {
            // A failure is reported only in the status text; no toast is shown.
            vm.StatusText = "套用外部数据失败：" + BelreLia.Core.Integration.UserFacingError.Describe(ex);
        }
    }

    /// <summary>
    /// 自动打印当前画布。
    /// 有标签机配置走原始字节直发；否则走系统打印队列。
    /// <paramref name="printerName"/> 仅系统打印时指定打印机（null=默认打印机），
    /// 标签机直发时由配置指定打印机。
    /// </summary>
    internal async System.Threading.Tasks.Task<bool> AutoPrintAsync(string? printerName = null)
    {
        // The result is true only when the send or print returned no error string; every failure
        // also writes StatusText.
        if (Vm is not { } vm)
            return false;

        // 快照当前画布（主线程）
        var elements = vm.Elements.ToList();
        double mmW = vm.PageWidthMm;
        double mmH = vm.PageHeightMm;

        // The label-printer path needs both a configured printer and a supported transport.
        // Otherwise the system queue is used, and only there does printerName apply.
        if (Core.Printing.PrinterConfig.HasPrinter
            && Core.Printing.PrinterTransport.Current.IsSupported)
        {
            // 标签机：渲染单色位图，按打印机语言生成字节后直发
            try
            {
                int dpi = Core.Printing.PrinterConfig.Dpi;
                // The page is rendered at the configured DPI, turned into a monochrome bitmap and
                // encoded for the configured printer language. The using block disposes the
                // rendered page when the try block ends.
                using var page = Core.Export.PngExporter.Render(elements, mmW, mmH, dpi);
                var mono = Core.Printing.RasterCommands.ToMonochrome(page);
                var buffer = Core.Printing.RasterCommands.ForLanguage(
                    Core.Printing.PrinterConfig.Language, mono, mmW, mmH, dpi, 1);
                string? error = await Core.Printing.PrinterTransport.Current.SendAsync(
                    Core.Printing.PrinterConfig.DeviceId, buffer, CancellationToken.None);
                // Success names the device, or its id when DeviceName is null; a failure shows the
                // transport's error text as it is.
                vm.StatusText = error is null
                    ? "已发送到标签机："
                      + (Core.Printing.PrinterConfig.DeviceName ?? Core.Printing.PrinterConfig.DeviceId)
                    : error;
                return error is null;
            }
            catch (Exception ex)
            {
                vm.StatusText = "自动打印失败："
                    + BelreLia.Core.Integration.UserFacingError.Describe(ex);
                return false;
            }
        }

        // 回退：系统打印队列（指定或默认打印机）
        var printService = Core.Printing.PrintService.Current;
        // Without system print support the method stops with a localized message and returns
        // false.
        if (!printService.IsSupported)
        {
            vm.StatusText = Loc.T("Msg:MiscAutoPrintUnsupported");
            return false;
        }

        try
        {
            using var page = Core.Export.PngExporter.Render(
                elements, mmW, mmH, Core.Printing.PrinterConfig.Dpi);
            string? error = printService.Print(page, mmW, mmH, printerName, 1);
            // A blank printerName is shown as the system default printer in the status text.
            string printer = string.IsNullOrWhiteSpace(printerName) ? Loc.T("Msg:MiscSystemDefaultPrinter") : printerName;
            vm.StatusText = error ?? $"已自动打印（{printer}）";
            return error is null;
        }
        catch (Exception ex)
        {
            vm.StatusText = "自动打印失败："
                + BelreLia.Core.Integration.UserFacingError.Describe(ex);
            return false;
        }
    }

    /// <summary>新建一个空白标签。</summary>
    internal void NewBlankDocument() => ResetToBlankDocument();

    // ---------- 保存为云标签 ----------

    /// <summary>
    /// 保存当前标签到「我的标签」。
    /// 已是云标签时覆盖更新，否则新建一条记录。
    /// auto=true 时不弹校验确认与提示。
    /// </summary>
    private async System.Threading.Tasks.Task SaveToCloudAsync(bool auto = false, bool waitIfBusy = false)
    {
        if (Vm is not { } vm)
            return;

        // Without a signed-in label service, a manual save explains in the status and a toast,
        // while an auto-save returns silently.
        if (LabelLibraryIntegration.Labels is null)
        {
            if (!auto)
            {
                vm.StatusText = Loc.T("Msg:MiscNotSignedInCannotSaveRelogin");
                vm.ShowToast(Models.ToastSeverity.Warning, Loc.T("Msg:MiscNotSignedInCannotSave"),
                    Loc.T("Msg:MiscSignInAgainAndRetry"));
            }
            return;
        }

        // An auto-save that should not wait tries the gate with a zero timeout and skips this
        // round when another save holds it. The return happens before the try, so Release runs
        // only after the gate was really taken.
        if (auto && !waitIfBusy)
        {
            // 自动保存碰上正在进行的保存就跳过本轮，下一轮再试
            if (!await _saveGate.WaitAsync(0))
                return;
        }
        else
        {
            // Manual saves and auto-saves with waitIfBusy queue behind whatever save holds the
            // gate.
            await _saveGate.WaitAsync();
        }

        try
        {
            await SaveCoreAsync(auto);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>「至少一个板块有元素」：用于锁定保存（空标签不入库）。</summary>
    private static bool HasSavableContent(MainViewModel vm)
    {
        // False when there is no active document, as well as when no page has elements.
        var document = vm.ActiveDocument;
        return document is not null && vm.DocumentHasAnyElements(document);
    }

    private async System.Threading.Tasks.Task SaveCoreAsync(bool auto)
    {
        // The null-forgiving reads rely on SaveToCloudAsync having checked both before taking the
        // gate.
        var vm = Vm!;
        var service = LabelLibraryIntegration.Labels!;
        try
        {
            // 锁定1：空标签不保存到「我的标签」
            if (!HasSavableContent(vm))
            {
                if (!auto)
                {
                    vm.StatusText = Loc.T("Msg:MiscEmptyNotSaved");
                    vm.ShowToast(Models.ToastSeverity.Info, Loc.T("Msg:MiscEmptyNotSaved"), Loc.T("Msg:MiscEmptyNotSavedDetail"));
                }
                return;
            }

            // 锁定2：保存前强制人工确认（自动保存不弹窗）
            if (!auto && !await ConfirmValidationAsync("保存"))
            {
                // 只把 IsDirty 重置为 true
                vm.IsDirty = true;
                vm.ShowToast(Models.ToastSeverity.Info, Loc.T("Msg:MiscSaveCanceled"), Loc.T("Msg:MiscValidationNotSaved"));
                return;
            }

            // The JSON is serialized once, and the same string is sent, kept as the draft and used
            // as the cloud baseline below.
            string json = Core.Persistence.DocumentStore.ToJson(vm.CaptureDocumentFile());
            // An existing cloud id means overwrite; without one a new record is created.
            if (vm.CloudLabelId is { } labelId)
            {
                Labeling.Documents.LabelDocumentDto updated =
                    await service.UpdateAsync(labelId,
                        new Labeling.Documents.UpdateLabelDocumentDto { ContentJson = json });
                // The stored name comes from the server's response, not from the local document
                // name.
                vm.CloudLabelName = updated.Name;
                vm.MarkSaved(auto ? "已自动保存：" + updated.Name : "已保存：" + updated.Name);
                // 显式保存才弹提示条，自动保存不弹，避免刷屏
                if (!auto)
                    vm.ShowToast(Models.ToastSeverity.Success, Loc.T("Msg:MiscSaved"), updated.Name);
            }
            else
            {
                Labeling.Documents.LabelDocumentDto created =
                    await service.CreateAsync(new Labeling.Documents.CreateLabelDocumentDto
                    {
                        Name = NormalizeDocumentName(vm.ActiveDocumentName),
                        ContentJson = json
                    });
                // Storing the new ID makes the next save an update instead of another new record;
                // the local draft takes it too, so a restored draft updates this record.
                vm.CloudLabelId = created.Id;
                vm.CloudLabelName = created.Name;
                Core.Persistence.DesignerSessionStore.SaveDraft(created.Id, created.Name, vm.ActiveTemplate?.Name, json);
                _draftLastSaved = json;
                vm.MarkSaved(auto ? "已自动保存：" + created.Name : "已保存：" + created.Name);
                // 新建一条标签就清掉临时分类页
                RemoveTempCategoryTab();
                if (!auto)
                    vm.ShowToast(Models.ToastSeverity.Success, "已保存", "已存入「我的标签」：" + created.Name);
            }
            // Runs after either branch, so the baseline, editor address, session and tabs all
            // follow the record just written.
            MarkCloudBaseline(json);
            // 文档已有稳定 ID：把编辑器地址同步到该标签
            SyncEditorUrl(vm.CloudLabelId);
            RememberSession();
            // 若当前标签不在标签页上就追加上去
            EnsureOpenCategoryTab(vm.CloudLabelId, vm.CloudLabelName);
            SyncCategoryTabsFromCurrent();
        }
        catch (Exception ex)
        {
            // Failed auto-saves also show an error toast, unlike successful ones, which stay
            // silent.
            string detail = LabelLibraryIntegration.Describe(ex);
            vm.StatusText = (auto ? Loc.T("Msg:MiscAutoSaveFailedDetail") : Loc.T("Msg:MiscSaveFailedDetail")) + detail;
            // 自动保存失败时必须重新标脏，否则这批改动会留在画布但不再被保存
            vm.IsDirty = true;
            vm.ShowToast(Models.ToastSeverity.Error, auto ? Loc.T("Msg:MiscAutoSaveFailed") : Loc.T("Msg:MiscSaveFailed"), detail);
        }
    }

    /// <summary>
    /// Null or whitespace gives "未命名". Other names are trimmed and then cut to 200 characters, so a
    /// 205-character name keeps its first 200.
    /// </summary>
    private static string NormalizeDocumentName(string name)
    {
        string trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0) return "未命名";
        return trimmed.Length <= 200
            ? trimmed : trimmed[..200];
    }

    /// <summary>
    /// A manual save: auto is false, so it waits for the gate and shows the validation prompt.
    /// </summary>
    private async void OnSaveDocument(object? sender, RoutedEventArgs e)
        => await SaveToCloudAsync();

    /// <summary>
    /// 保存为副本：复制当前内容另存为一条新的「我的标签」记录并切换到副本继续编辑，
    /// 原标签保持不动。未打开过云标签（无 ID）时等价于保存。
    /// </summary>
    private async void OnSaveAsCopy(object? sender, RoutedEventArgs e)
        => await SaveAsCloudCopyAsync();

    /// <summary>
    /// Checks the sign-in and the content before taking the gate. With no cloud id it hands off to
    /// SaveToCloudAsync before taking _saveGate, because that method takes the same semaphore and
    /// SemaphoreSlim does not let one caller enter twice.
    /// </summary>
    private async System.Threading.Tasks.Task SaveAsCloudCopyAsync()
    {
        if (Vm is not { } vm)
            return;
        var service = LabelLibraryIntegration.Labels;
        if (service is null)
        {
            vm.StatusText = Loc.T("Msg:MiscNotSignedInCannotSaveRelogin");
            return;
        }
        if (!HasSavableContent(vm))
        {
            vm.StatusText = Loc.T("Msg:MiscEmptyNotSaved");
            vm.ShowToast(Models.ToastSeverity.Info, Loc.T("Msg:MiscEmptyNotSaved"), Loc.T("Msg:MiscEmptyNotSavedDetail"));
            return;
        }
        if (!vm.CloudLabelId.HasValue)
        {
            await SaveToCloudAsync();
            return;
        }

        await _saveGate.WaitAsync();
        try
        {
            // Declining the validation prompt keeps the changes marked dirty and creates no copy.
            if (!await ConfirmValidationAsync("保存"))
            {
                vm.IsDirty = true;
                return;
            }
            string json = Core.Persistence.DocumentStore.ToJson(vm.CaptureDocumentFile());
            Labeling.Documents.LabelDocumentDto created = await service.CreateAsync(
                new Labeling.Documents.CreateLabelDocumentDto
                {
                    Name = NormalizeDocumentName(vm.ActiveDocumentName + " 副本"),
                    ContentJson = json
                });
            // Pointing CloudLabelId at the copy makes later saves update the copy and leaves the
            // original record unchanged.
            vm.CloudLabelId = created.Id;
            vm.CloudLabelName = created.Name;
            // The local document takes the server's name so tabs and the title match the new
            // record.
            if (vm.ActiveDocument is { } doc) doc.Name = created.Name;
            vm.MarkSaved("已另存为副本：" + created.Name);
            MarkCloudBaseline(TryCaptureJson());
            // 切换到副本继续编辑：把编辑器改绑到新建的副本
            SyncEditorUrl(vm.CloudLabelId);
            RememberSession();
            EnsureOpenCategoryTab(vm.CloudLabelId, vm.CloudLabelName);
            SyncCategoryTabsFromCurrent();
        }
        catch (Exception ex)
        {
            // A copy failure keeps the changes dirty and reports only in the status text, with no
            // toast.
            vm.StatusText = Loc.T("Msg:MiscSaveAsCopyFailed") + LabelLibraryIntegration.Describe(ex);
            vm.IsDirty = true;
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// 把一份文档快照应用到编辑器，并标记为已保存。
    /// </summary>
    internal void ApplyDocumentSnapshot(Core.Persistence.DocumentFile snapshot, string message)
    {
        if (Vm is not { } vm)
            return;
        // Applies the file, refreshes bindings and element widths, marks the result saved with the
        // message, and then clears _autoSaveLastSeen and zeroes _autoSaveQuietTicks.
        vm.ApplyDocumentFile(snapshot);
        vm.RefreshBindings();
        vm.RefreshElementWidths();
        vm.MarkSaved(message);
        _autoSaveLastSeen = null;
        _autoSaveQuietTicks = 0;
    }

    /// <summary>AI 编辑的落地：旧/新 JSON 一起作为可撤销命令入栈，Ctrl+Z 即回退 AI 的修改。</summary>
    internal void ApplyLdprojJson(string json, string message)
    {
        var vm = Vm;
        // Without a view model the JSON is applied directly and no undo entry is recorded.
        if (vm is null) { ApplyDocumentSnapshot(Core.Persistence.DocumentStore.LoadFromJson(json), message); return; }
        string? prevJson = null;
        // A failed capture is swallowed and leaves prevJson null; the command is still recorded
        // with that null previous state.
        try { prevJson = Core.Persistence.DocumentStore.ToJson(vm.CaptureDocumentFile()); } catch { }
        // The command gets a callback that parses a JSON string and applies it as a snapshot,
        // together with the before and after JSON.
        vm.UndoStack.Execute(new Commands.ReplaceDocumentCommand(
            j => ApplyDocumentSnapshot(Core.Persistence.DocumentStore.LoadFromJson(j), message),
            prevJson, json));
        // 核对落地后各板块元素数，必要时切到被改动的页
        try
        {
            // Both JSON strings are parsed again, and only the first document in each file is
            // compared.
            var appliedDoc = Core.Persistence.DocumentStore.LoadFromJson(json);
            var applied = appliedDoc.Documents.FirstOrDefault();
            var prevDoc = prevJson is null
                ? null : Core.Persistence.DocumentStore.LoadFromJson(prevJson);
            var prev = prevDoc?.Documents.FirstOrDefault();
            if (applied is not null)
            {
                var counts = applied.Templates.Select(t => t.Elements.Count).ToList();
                Console.WriteLine("[ai-apply] " + string.Join("  ", applied.Templates.Select(t => $"{t.Name}:{t.Elements.Count}")));
                // 找出 AI 这次动了哪几页（元素数量相比旧图有变化的页）
                var changed = new List<int>();
                // Pages are matched by position and compared only by element count, and only when
                // both files have the same number of pages. For example, counts of 3 and 5 against
                // previous counts of 3 and 4 give changed = [1]; edits that keep the counts equal
                // are not detected.
                if (prev is not null && prev.Templates.Count == counts.Count)
                    for (int i = 0; i < counts.Count; i++)
                        if (counts[i] != prev.Templates[i].Elements.Count) changed.Add(i);
                // 若 AI 只改了一页而当前停在别的页，弹过去看，并中文提示
                var doc = vm.ActiveDocument;
                var active = doc?.ActiveTemplate;
                // With no active template curIdx is −1, so any single changed page counts as a
                // different page and triggers the switch.
                int curIdx = active is not null ? doc!.PageTemplates.IndexOf(active) : -1;
                // The index is checked against the live document's page count because it comes
                // from the parsed file, not from the document being shown.
                if (doc is not null && changed.Count == 1 && changed[0] != curIdx
                    && changed[0] < doc.PageTemplates.Count)
                {
                    var target = doc.PageTemplates[changed[0]];
                    vm.SwitchTemplate(target);
                    vm.StatusText = $"AI 的修改在「{target.Name}」页，已切换到该页";
                }
            }
        }
        catch (Exception ex) { Console.WriteLine("[ai-apply] 核对改动页失败：" + ex.GetType().Name + ": " + ex.Message); }
    }

    // ---------- 属性面板取色：格式栏内联，无模态 ----------

    private async Task<string?> PickColorAsync(string initial, Action<string> apply,
        Action? rollback = null)
    {
        var picker = new BelreLia.Controls.ColorPickerControl();
        picker.SetInitialColor(initial);
        // 弹层一打开就实时预览；取消时回退 apply(initial)+rollback
        picker.LivePreview = apply;
        // Awaits until the picker closes, with the picker shown in PopupHost.
        string? hex = await picker.ShowAsync(PopupHost);
        // A null or empty result means cancel. apply runs once more in both cases: it commits the
        // picked colour, or restores the primary element's `initial` after live preview; on cancel
        // rollback then puts back each selected element's own colour.
        bool cancelled = string.IsNullOrEmpty(hex);
        apply(cancelled ? initial : hex!);
        if (cancelled) rollback?.Invoke();
        return cancelled ? null : hex;
    }

    private async void OnPickFormatColor(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // The arguments are evaluated before the picker opens, so the initial colour and the
        // rollback capture the colours as they were before any live preview.
        await PickColorAsync(Vm.FormatForegroundHex, Vm.SetFormatForeground, Vm.CaptureFormatForegroundRollback());
        // The flyout is closed after the pick ends, whether it was confirmed or cancelled.
        CloseFormatColorFlyout(sender);
    }

    private void CloseFormatColorFlyout(object? sender)
    {
        // First tries the Popup that contains the sender in the visual tree. Failing that, it
        // hides the Flyout of the button named in the sender's Tag, and if neither exists it does
        // nothing.
        if (sender is Control c &&
            c.GetVisualAncestors().OfType<Popup>().FirstOrDefault() is { } popup)
        {
            popup.IsOpen = false;
            return;
        }

        string? flyoutName = (sender as Button)?.Tag as string;
        if (flyoutName is not null &&
            this.FindControl<Button>(flyoutName)?.Flyout is { } flyout)
        {
            flyout.Hide();
        }
    }

    private void OnFmtBorderTypeClick(object? sender, RoutedEventArgs e)
    {
        // Only a RadioButton whose Tag is an ElementBorderType changes the border; other senders
        // and tags are ignored.
        if (sender is RadioButton { Tag: Models.ElementBorderType borderType })
            Vm?.SetFormatBorderType(borderType);
    }

    // 格式栏三枚按钮的点击
    private void OnFmtBoldClick(object? sender, RoutedEventArgs e)
        => Vm?.ToggleFormatBold();

    private void OnFmtItalicClick(object? sender, RoutedEventArgs e)
        => Vm?.ToggleFormatItalic();

    private void OnFmtUnderlineClick(object? sender, RoutedEventArgs e)
        => Vm?.ToggleFormatUnderline();
}
