/*
 * Builds the preview dialog's compliance panel in code and sends the checked label cards to a
 * printer. The compliance panel reads H codes, P codes and a signal word, then rebuilds its result
 * list through CheckComplianceAsync once before the dialog opens and again on each Run click. OnPrint
 * picks a route in a fixed order: a configured system profile, a configured direct-connection
 * profile, a plug-in when native printing is missing, and otherwise the system print dialog.
 * QuickPrintAsync has stricter gates, requiring real data and a passing validation, never falls
 * back to a dialog or plug-in, and reports its outcome as a tuple instead of a hint.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Core.Integration;
using BelreLia.Core.Printing;
using PrinterKind = BelreLia.Core.Printing.PrinterConnectionKind;
using BelreLia.Core.Validation;
using BelreLia.Models;
using BelreLia.ViewModels;

namespace BelreLia.Views;

public partial class PreviewDialog : UserControl
{
    /// <summary>标准检查面板：只做「标准数据校验 + 符合性报告」，不代表监管认证。</summary>
    private async void OnComplianceCheckClick(object? sender, RoutedEventArgs e)
    {
        // With no view model there is nothing to check, so no dialog is opened.
        if (_vm is null) { return; }

        var volumeBox = new TextBox { Text = "1", Watermark = "1", Classes = { "mud-input-underlined" }, HorizontalAlignment = HorizontalAlignment.Stretch };
        var hBox = new TextBox
        {
            Height = 76, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
            Classes = { "mud-input-underlined" }, VerticalContentAlignment = VerticalAlignment.Top,
            Watermark = "H314, H315\u3000或直接粘贴 SDS 第 2 节",
        };
        var pBox = new TextBox
        {
            Height = 64, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
            Classes = { "mud-input-underlined" }, VerticalContentAlignment = VerticalAlignment.Top,
            Watermark = "P280, P302+P352, P501（可选）",
        };
        var signalCombo = new ComboBox { Classes = { "mud-input-underlined" }, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The order of these items fixes the SelectedIndex that Refresh maps to SignalWord: 0 is
        // Auto, 1 Danger, 2 Warning, 3 None, and any other index also falls back to Auto.
        foreach (var (key, v) in new[] { ("Preview:CcSignalAuto", 0), ("Preview:CcSignalDanger", 1), ("Preview:CcSignalWarning", 2), ("Preview:CcSignalNone", 3) })
        {
            signalCombo.Items.Add(new ComboBoxItem { Content = Loc.T(key) });
        }
        signalCombo.SelectedIndex = 0;

        var results = new StackPanel { Spacing = 6 };

        var run = new Button
        {
            Content = Loc.T("Preview:CcRun"),
            Classes = { "mud-btn-filled" },
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
        };

        // Clears and rebuilds the whole results panel on every call; it captures the input boxes
        // and combo, so each run reads their current values.
        void Refresh()
        {
            results.Children.Clear();
            // Checked again because Refresh also runs later from the button click, after the
            // dialog is already shown.
            if (_vm is null) { return; }
            _ = CheckComplianceAsync(volumeBox, hBox, pBox, results, signalCombo);
        }

        // Run only re-renders the results list; the inputs keep what the user typed.
        run.Click += delegate { Refresh(); };

        var panel = new StackPanel
        {
            Spacing = 12, MaxWidth = 760, Margin = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch,
            Children =
            {
                Row(Loc.T("Preview:CcVolume"), volumeBox),
                Row(Loc.T("Preview:CcHCodes"), hBox),
                Row(Loc.T("Preview:CcPCodes"), pBox),
                Row(Loc.T("Preview:CcSignal"), signalCombo),
                run,
                results,
            },
        };

        panel.Children.Add(new TextBlock
        {
            Text = "本检查只做标准符合性校验（GB 15258 / GB 30000 / GS1 通用规范），不代表法规认证；H/P 码的中文短语以标准原文为准，未收录的码会标注出来。",
            FontSize = 11, Foreground = Brush.Parse("#8A000000"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
        });

        // Initial fill so the dialog opens with results for the current data and the still-empty H
        // and P boxes.
        Refresh();
        var dialog = new ComplianceDialog();
        dialog.SetContent(panel);
        // Awaited, so the method stays suspended until the dialog closes.
        await dialog.ShowAsync(TopLevel.GetTopLevel(this));
    }

    /// <summary>
    /// Gates run in this order: at least one card selected, fresh bound data, then the sample-only
    /// block; each failure shows a hint and stops before any printer is touched.
    /// </summary>
    private async void OnPrint(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) { return; }
        var cards = GetSelectedCards();
        if (cards.Count == 0) { SetHint("请至少勾选一张要打印的标签卡片", false); return; }
        if (!await EnsureFreshBoundDataAsync(cards)) { return; }
        var blocked = SampleOnlyBlockReason(cards);
        if (blocked is not null) { SetHint(blocked, false); return; }

        // 注意：不要在这里卡「验证是否通过」。验证失败（例如用了 sample 数据）只是一个整体 lint 结论，
        // 不等于「当前要打印的这张卡片坏了」—— 同一条 invalid 会把整个多卡片批次全拦住。

        // 系统打印机 / 网络 / 蓝牙 / 串口 —— 走「已配置打印机」的目标选择
        var profile = PrinterConfig.CurrentProfile;
        // A configured profile always takes priority over the system dialog; the System kind needs
        // native print support, and every other kind needs the direct transport.
        if (profile is not null)
        {
            if (profile.Kind == PrinterKind.System)
            {
                if (!PrintService.Current.IsSupported)
                {
                    SetHint("当前平台不支持系统打印机，请改用「导出」或选择网络 / 蓝牙 / 串口打印机。", false);
                    return;
                }
                await PrintToSystemProfileAsync(cards, profile);
                return;
            }
            if (!PrinterTransport.Current.IsSupported)
            {
                SetHint("当前平台不支持蓝牙 / 串口 / 网络直连，请改用「导出」。", false);
                return;
            }
            await PrintToConfiguredPrinterAsync(cards, profile);
            return;
        }
        // 没配置过打印机：回退到系统打印对话框
        if (!PrintService.Current.IsSupported)
        {
            // On macOS without native printing the user gets a message instead of the plug-in
            // route.
            if (OperatingSystem.IsMacOS())
            {
                SetHint(Loc.T("Msg:PrintDirectConnectionUnsupported"), false);
                return;
            }
            // 其它没有本机打印能力的平台 → 走打印插件
            await PrintViaPluginAsync(cards);
            return;
        }
        // Validation confirmation is asked only on this dialog route; the configured-profile and
        // plug-in routes have already returned by this point.
        if (!await OutputWorkflow.ConfirmValidationAsync(this, _vm, "打印")) { return; }
        // RFID cards are refused here because this route only sends rendered bitmaps.
        if (cards.Any(c => c.Rfid.Enabled))
        {
            SetHint("系统打印对话框不支持 RFID 写码；请用 ZPL 直连打印机打印。", false);
            return;
        }
        var top = DialogHost.Resolve(this);
        // A missing top level or platform handle falls back to a zero owner handle.
        var owner = top?.TryGetPlatformHandle()?.Handle ?? System.IntPtr.Zero;
        string title = cards.Count == 1 ? $"标签 {cards[0].WidthMm:0.##}×{cards[0].HeightMm:0.##}mm" : $"标签卡片 ×{cards.Count}";
        var options = PrintService.Current.AskPrintOptions(owner, title);
        // Null options means the user cancelled the print dialog.
        if (options is null) { return; }
        // Kept so the finally block can restore the preview card, whatever rendering switched it
        // to.
        var original = _vm.ActiveTemplate;
        try
        {
            var pages = BuildCardPages(cards);
            var commits = new System.Collections.Generic.List<string>();
            string? err = null;
            int rendered = 0;
            // Sheets print one bitmap at a time at PrinterConfig.Dpi; the first error stops all
            // remaining sheets and cards, and serials are committed only for cards whose sheets
            // all printed, so a failure on the second card leaves the first card's commit in
            // place.
            foreach (var cardPages in pages)
            {
                for (int i = 0; i < cardPages.SheetCount; i++)
                {
                    using var bmp = RenderCardSheet(cardPages, i, PrinterConfig.Dpi);
                    err = PrintService.Current.Print(bmp, cardPages.Layout.PaperWidthMm, cardPages.Layout.PaperHeightMm, options.PrinterName, options.Copies);
                    if (err is not null) { break; }
                    // Counts sheets, not copies; the summary reports both, for example 2 copies ×
                    // 3 sheets.
                    rendered++;
                }
                if (err is not null) { break; }
                commits.Add(CommitSerials(cardPages.Serials));
            }
            if (err is not null) { SetHint(err, false); return; }
            // Print records are written only when every sheet was accepted.
            await WritePrintRecordsAsync(pages, options.PrinterName);
            string target = options.PrinterName ?? "系统默认打印机";
            // A single card shows its own paper size from pages[0]; several cards use SizeSummary
            // instead.
            string detail = cards.Count == 1
                ? $"已发送到打印机：{target}（{options.Copies} 份 × {rendered} 张，{pages[0].Layout.PaperWidthMm:0.##} × {pages[0].Layout.PaperHeightMm:0.##} mm）"
                : $"已发送到打印机：{target}（{options.Copies} 份 × {rendered} 张，{cards.Count} 张卡片，{SizeSummary(pages)}）";
            // Each committed card's serial message is appended after the summary.
            SetHint(detail + string.Concat(commits), false);
        }
        catch (System.Exception ex) { SetHint("打印失败：" + UserFacingError.Describe(ex, null), false); }
        finally { RestorePreviewCard(original); }
    }

    /// <summary>快捷打印：校验通过后直接发到当前配置的打印机，返回是否成功及提示文字。</summary>
    internal async System.Threading.Tasks.Task<(bool Ok, string Message)> QuickPrintAsync(System.Collections.Generic.List<PageTemplate> cards)
    {
        // Reports its result as a message instead of showing a hint, and unlike PrintAsync it
        // requires a configured profile.
        if (_vm is null || cards.Count == 0) { return (false, "没有可打印的标签卡片。"); }
        // Any card without real data blocks the whole batch, and the first such card is named.
        var missing = cards.FirstOrDefault(HasNoRealData);
        if (missing is not null) { return (false, "「" + missing.Name + "」还没有获取到真实数据，请先选择可用的数据源。"); }
        // Validation is a hard gate here, while PrintAsync lets a failed lint through.
        var validation = _vm.RunValidation();
        if (!validation.IsValid) { return (false, "验证未通过（" + validation.Summary + "），请先在编辑器里修正后再快捷打印。"); }
        var profile = PrinterConfig.CurrentProfile;
        if (profile is null) { return (false, "还没有配置打印机，请先在「打印机设置」里添加一台。"); }
        if (profile.Kind == PrinterKind.System)
        {
            if (!PrintService.Current.IsSupported)
            {
                return (false, "当前平台不支持系统打印机，请改用「导出」或选择网络 / 蓝牙 / 串口打印机。");
            }
            bool ok = await PrintToSystemProfileAsync(cards, profile);
            // On failure the view model's current StatusText is returned as the message.
            return (ok, ok ? "已发送到 " + profile.Name : _vm.StatusText);
        }
        if (!PrinterTransport.Current.IsSupported)
        {
            return (false, "当前平台不支持蓝牙 / 串口 / 网络直连，请改用「导出」。");
        }
        bool sent = await PrintToConfiguredPrinterAsync(cards, profile);
        // The direct-connection route reports its result the same way as the system route.
        return (sent, sent ? "已发送到 " + profile.Name : _vm.StatusText);
    }
}
