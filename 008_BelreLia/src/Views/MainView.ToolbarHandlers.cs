/*
 * Handles the main view's toolbar and top-bar actions: font import and local font selection, text
 * format buttons, overlay dialogs, fullscreen, language switching, the membership and enterprise
 * dialogs, and linked property fields. Most handlers read their argument from the sender's string
 * Tag, update the view model Vm, and report back through Vm.StatusText or a toast. Every overlay
 * goes through ShowDialogAsync, which forwards its options to DialogHost.ShowOverlayAsync. The
 * font handlers share Vm.IsFontLibraryLocked with ShowMembershipDialogAsync, which reads the flag
 * again after the membership dialog closes. Linked field editing shares _syncingLinkedFields and
 * _linkedSizeRatio across the toggle, sync and value-changed handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.ComponentModel;
using Avalonia.Media;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BelreLia.Abp.Localization;
using BelreLia.Commands;
using BelreLia.Controls;
using BelreLia.Core.Barcodes;
using BelreLia.Core.Integration;
using BelreLia.Hosting;
using BelreLia.Models;
using BelreLia.Services.Fonts;
using BelreLia.ViewModels;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    private async void OnImportFontClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // When the library is already marked locked, the picker is never shown; the membership
        // dialog opens instead, with refreshFonts true so the lock flag is read again once it
        // closes.
        if (Vm.IsFontLibraryLocked)
        {
            Vm.StatusText = Loc.T("Msg:FontLibraryLockedHint");
            await ShowMembershipDialogAsync(true);
            return;
        }
        try
        {
            // The filter accepts TrueType, OpenType and collection files; a cancelled pick returns
            // null and ends the handler without changing the status text.
            var picked = await PickSingleFileAsync(new FilePickRequest(
                Loc.T("Msg:FontImportPickTitle"), new[] { "*.ttf", "*.otf", "*.ttc" }));
            if (picked is null) return;
            var bytes = await PlatformFilePicker.ReadAsync(picked);
            // A null read and a zero-length read are both reported as an empty file, before the
            // font service is resolved.
            if (bytes is null || bytes.Length == 0)
            {
                Vm.StatusText = Loc.T("Msg:FontImportEmpty");
                return;
            }

            // The service is looked up on every click; when it is not registered the import stops
            // with a status message and does not throw.
            var fontService = ServiceLocator.TryGetService<DesignerFontService>();
            if (fontService == null)
            {
                Vm.StatusText = Loc.T("Msg:FontImportUnavailable");
                return;
            }

            Vm.StatusText = Loc.T("Msg:FontImporting");
            var family = await fontService.ImportAsync(bytes, picked.Name);
            // A successful import shows that access is allowed, so the lock is cleared before the
            // returned family becomes the format font.
            Vm.IsFontLibraryLocked = false;
            Vm.FormatFontFamily = family;
            Vm.StatusText = Loc.T("Msg:FontImportDone") + picked.Name;
        }
        catch (Volo.Abp.Http.Client.AbpRemoteCallException ex) when (ex.Error?.Code == "Membership:MemberLevelRequired")
        {
            // Only the remote error code for a missing member level sets the lock, so the next
            // click goes straight to the membership dialog; any other exception falls to the
            // general handler below and leaves the lock unchanged.
            Vm.IsFontLibraryLocked = true;
            Vm.StatusText = Loc.T("Msg:FontLibraryLockedHint");
        }
        catch (Exception ex)
        {
            // Any other failure, including a failed read or import, is shown as the failure prefix
            // followed by the text from UserFacingError.Describe.
            Vm.StatusText = Loc.T("Msg:FontImportFailed") + UserFacingError.Describe(ex);
        }
    }

    private async void OnFontLibraryUpgradeClick(object? sender, RoutedEventArgs e)
    {
        await ShowMembershipDialogAsync(true);
    }

    private async void OnLocalFontClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        if (Vm.IsFontLibraryLocked)
        {
            Vm.StatusText = Loc.T("Msg:FontLibraryLockedHint");
            await ShowMembershipDialogAsync(true);
            return;
        }
        if (!LocalFonts.IsSupported)
        {
            Vm.StatusText = Loc.T("Msg:LocalFontUnsupported");
            return;
        }
        // The list request starts before the picker opens, so fonts are enumerated while the
        // dialog is already visible; once the list completes the dialog gets either the fonts or
        // an error message.
        var listTask = LocalFonts.ListAsync();
        var dialog = new LocalFontPickerControl();
        var resultTask = dialog.ShowAsync(PopupHost);
        try
        {
            var list = await listTask;
            // The error codes "unsupported" and "denied" each map to their own message; any other
            // non-null error uses the generic list failure text.
            if (list.Error != null)
                dialog.SetState(list.Error switch
                {
                    "unsupported" => Loc.T("Msg:LocalFontUnsupported"),
                    "denied" => Loc.T("Msg:LocalFontDenied"),
                    _ => Loc.T("Msg:LocalFontListFailed"),
                });
            else
                dialog.SetFonts(list.Fonts);

            // The dialog result is awaited only after the dialog has been filled, and null means
            // it was closed without a choice.
            var selected = await resultTask;
            if (selected is null) return;

            // In the browser, the chosen font is read as bytes, registered and persisted; on other
            // platforms only the family name is added to the designer fonts and applied.
            if (OperatingSystem.IsBrowser())
            {
                Vm.StatusText = Loc.T("Msg:LocalFontLoading");
                var bytes = await LocalFonts.ReadAsync(selected.Key);
                if (bytes == null || bytes.Length == 0)
                {
                    Vm.StatusText = Loc.T("Msg:LocalFontReadFailed");
                    return;
                }
                // 浏览器端字体注册走 Avalonia 资源系统，需 UI 线程。
                var family = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                    () => DesignerFonts.RegisterLocal(selected.FamilyName, bytes));
                // A null family from RegisterLocal ends the flow before the format font changes or
                // anything is persisted.
                if (family is null)
                {
                    Vm.StatusText = Loc.T("Msg:LocalFontRegisterFailed");
                    return;
                }
                Vm.FormatFontFamily = family;
                // Persisting runs after the family is applied, so an exception here reaches the
                // catch below while the font is already the format font.
                await LocalFonts.PersistAsync(selected.FamilyName, bytes);
            }
            else
            {
                DesignerFonts.AddLocalFamily(selected.FamilyName);
                Vm.FormatFontFamily = selected.FamilyName;
            }

            Vm.StatusText = Loc.T("Msg:LocalFontDone") + selected.FamilyName;
        }
        catch (Exception ex)
        {
            Vm.StatusText = Loc.T("Msg:LocalFontFailed") + UserFacingError.Describe(ex);
        }
    }

    private void OnFmtWrapClick(object? sender, RoutedEventArgs e) => Vm?.ToggleFormatWrap();

    private void OnFmtVAlignClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // Buttons carry a numeric alignment code in Tag; a missing or non-numeric tag is ignored.
        if (sender is Button { Tag: string tag } && int.TryParse(tag, out var code))
            Vm.SetFormatVerticalAlign(code);
    }

    private async void OnPickFormatFillColor(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // PickColorAsync gets the current hex, the setter to apply a choice and a rollback
        // captured before the picker opens; the flyout closes only after the picker finishes.
        await PickColorAsync(Vm.FormatFillHex, Vm.SetFormatFill, Vm.CaptureFormatFillRollback());
        CloseFormatColorFlyout(sender);
    }

    private async void OnPickFormatStrokeColor(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        await PickColorAsync(Vm.FormatStrokeHex, Vm.SetFormatStroke, Vm.CaptureFormatStrokeRollback());
        CloseFormatColorFlyout(sender);
    }

    private void OnFmtAlignClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // Same Tag rule as vertical alignment: the button's Tag must parse as an int, otherwise
        // nothing changes.
        if (sender is Button { Tag: string tag } && int.TryParse(tag, out var code))
            Vm.SetFormatAlign(code);
    }

    /// <summary>
    /// Returns the overlay task, so callers that await it resume after the dialog closes;
    /// fire-and-forget callers discard it with "_ =".
    /// </summary>
    private Task ShowDialogAsync(Control dialog, string? title = null,
        bool showTitleBar = false, bool fullBleed = false, bool hugContent = false,
        double? maxWidth = null, double? maxHeight = null, bool fullScreenOnCompact = false,
        bool pageHeader = false, bool warmPageHeader = false,
        double cardCornerRadius = 4, Thickness? cardMargin = null)
        => DialogHost.ShowOverlayAsync(this, dialog, title, showTitleBar, fullBleed,
            hugContent, maxWidth: maxWidth, maxHeight: maxHeight,
            fullScreenOnCompact: fullScreenOnCompact, pageHeader: pageHeader,
            warmPageHeader: warmPageHeader, cardCornerRadius: cardCornerRadius,
            cardMargin: cardMargin);

    private void OnRfidTidReadClick(object? sender, RoutedEventArgs e)
    {
        // Opened without awaiting, and it does not depend on Vm, so it opens even when no view
        // model is set.
        _ = ShowDialogAsync(new RfidTidDialog(), Loc.T("Ui:RfidReadTid"),
            showTitleBar: true, maxWidth: 620, hugContent: true);
    }


    /// <summary>
    /// 工具栏「校验」按钮：校验当前文档，有结果时弹出结果对话框。
    /// </summary>
    private void OnValidate(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // The result is read right after Execute returns, so the dialog appears only if the
        // command has stored a result by then.
        Vm.ValidateDocumentCommand.Execute(null);
        if (Vm.LastValidationResult is null) return;
        _ = ShowDialogAsync(new ValidationResultDialog(Vm.LastValidationResult),
            maxWidth: 720, maxHeight: 560, hugContent: true);
    }

    /// <summary>
    /// Delegates to OutputWorkflow with this view and the current Vm, which may be null.
    /// </summary>
    private Task<bool> ConfirmValidationAsync(string action) => OutputWorkflow.ConfirmValidationAsync(this, Vm, action);

    private void OnPrintPreview(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // The preview dialog is built with the current Vm and shown full bleed with a page header.
        _ = ShowDialogAsync(new PreviewDialog(Vm), Loc.T("PrintPreview"),
            showTitleBar: true, fullBleed: true, pageHeader: true);
    }

    private void OnOpenPrintJobs(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        _ = ShowDialogAsync(new PrintJobsDialog(Vm), Loc.T("Msg:MiscPrintJobMes"),
            showTitleBar: true, maxWidth: 780, maxHeight: 560, hugContent: true);
    }

    private void OnIntegrationDownloadClick(object? sender, RoutedEventArgs e)
    {
        _ = ShowDialogAsync(new IntegrationDownloadDialog(), Loc.T("Msg:MiscIntegrationDownload"),
            showTitleBar: true, hugContent: true);
    }

    private void OnPrintPluginDownloadClick(object? sender, RoutedEventArgs e)
    {
        _ = OpenPrintPluginDownloadPageAsync();
    }

    private async Task OpenPrintPluginDownloadPageAsync()
    {
        // The launcher comes from the hosting top level; with no top level or launcher the page is
        // not opened.
        var launcher = TopLevel.GetTopLevel(this)?.Launcher;
        if (launcher is null) return;
        try
        { await launcher.LaunchUriAsync(new Uri("https://downloads.example/designer/downloads/")); }
        catch (Exception ex) { Console.WriteLine("[print-plugin] 打开下载页失败：" + ex.Message); }
    }

    private void OnDeleteElementPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (Vm is null) return;
        // Only the left button deletes; marking the event handled first keeps the press from
        // reaching parent handlers that skip handled events.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        e.Handled = true;
        Vm.DeleteCommand.Execute(null);
    }


    private void OnToggleFullscreenClick(object? sender, RoutedEventArgs e)
    {
        _ = ToggleFullscreenAsync();
    }

    private async Task ToggleFullscreenAsync()
    {
        // Toggle is a delegate that may be unassigned, and then the button does nothing; any
        // result not listed below shows no toast.
        if (Vm is null || BrowserFullscreen.Toggle is null) return;
        switch (await BrowserFullscreen.Toggle())
        {
            case BrowserFullscreenResult.Unsupported:
                Vm.ShowToast(ToastSeverity.Info,
                    Loc.T("Msg:FullscreenUnsupported"),
                    Loc.T("Msg:FullscreenUnsupportedDetail"));
                break;
            case BrowserFullscreenResult.AlreadyStandalone:
                Vm.ShowToast(ToastSeverity.Info, Loc.T("Msg:FullscreenAlreadyStandalone"));
                break;
            case BrowserFullscreenResult.Failed:
                Vm.ShowToast(ToastSeverity.Info,
                    Loc.T("Msg:FullscreenFailed"));
                break;
        }
    }

    // ----- 语言切换 -----
    private void OnLanguageButtonClick(object? sender, RoutedEventArgs e)
    {
        ShowLanguageMenu(sender as Control);
    }

    private void OnLanguageMenuItemClick(object? sender, RoutedEventArgs e)
    {
        // The more-button flyout is hidden first, and the language menu is then anchored to the
        // more button itself rather than to the menu item inside the closed flyout.
        AppBarMoreButton?.Flyout?.Hide();
        ShowLanguageMenu(AppBarMoreButton);
    }

    private void ShowLanguageMenu(Control? anchor)
    {
        // _languageMenuCards is keyed by anchor, so the toolbar button and the more button each
        // keep their own card.
        if (anchor is null) return;
        // 同一锚点复用同一张卡片，每次弹出只重建语言行。
        if (!_languageMenuCards.TryGetValue(anchor, out var card))
        {
            card = BuildLanguageCard();
            _languageMenuCards[anchor] = card;
        }
        // The rows are rebuilt on each open, so the check mark follows the current culture after a
        // language change.
        card.Child = BuildLanguageRows();
        DialogHost.ShowMenu(anchor, card);
    }

    /// <summary>白底卡片：4 圆角、阴影、上下 8 内边距、最小宽 180。</summary>
    private static Border BuildLanguageCard()
        => new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(0, 8),
            MinWidth = 180,
            BoxShadow = BoxShadows.Parse("0 5 5 -3 #33000000, 0 8 10 1 #24000000, 0 3 14 2 #1F000000"),
        };

    /// <summary>
    /// 列出全部可用语言：逐项一个 <c>menu-item</c> 行，左侧语言名、右侧当前项的勾。
    /// </summary>
    private static StackPanel BuildLanguageRows()
    {
        var stack = new StackPanel { Spacing = 2 };
        foreach (var (culture, display, selected) in EnumerateLanguages())
        {
            // The check icon is created for every row but is visible only on the current culture's
            // row, so each row keeps the same two-column layout.
            var check = new Avalonia.Controls.PathIcon
            {
                Width = 18,
                Height = 18,
                Foreground = Brush.Parse("#594AE2"),
                Data = Avalonia.Media.Geometry.Parse(
                    "M389-267L155-501q-11-11-11.5-28t11.5-29q11-11 28-11t28 11l184 184 272-272q11-11 28-11t28 11q11 11 11 28t-11 28L417-267q-11 11-28 11t-28-11Z"),
                IsVisible = selected,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            var label = new TextBlock
            {
                Text = display,
                Margin = new Thickness(12, 0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                // 不设 Foreground：继承菜单行配色。
            };
            // The "*,Auto" columns let the label take the spare width and keep the check at the
            // right edge.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);
            Grid.SetColumn(check, 1);
            grid.Children.Add(check);

            var item = new Button { Classes = { "menu-item" }, Content = grid };
            // Copying culture into target gives each click handler its own language to set.
            var target = culture;
            item.Click += async (_, _) => await SetLanguageAsync(target);
            stack.Children.Add(item);
        }
        return stack;
    }

    private static (string Culture, string Display, bool Selected)[] EnumerateLanguages()
    {
        // Without a registered localizer the menu opens with no rows.
        var localizer = ServiceLocator.TryGetService<IUiLocalizer>();
        if (localizer is null) return Array.Empty<(string, string, bool)>();
        // A blank display name falls back to the culture name, e.g. "fr-FR" with an empty
        // DisplayName shows "fr-FR"; selection is compared ignoring case, so "en-us" matches
        // "en-US".
        return localizer.Languages.Select(l =>
            (l.CultureName,
             string.IsNullOrWhiteSpace(l.DisplayName) ? l.CultureName : l.DisplayName,
             string.Equals(l.CultureName, localizer.CurrentCulture, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    private static async Task SetLanguageAsync(string cultureName)
    {
        try
        {
            // Lookup and switching both run inside the try, and any exception is caught and
            // discarded, so the awaited call in the row's click handler does not throw.
            var localizer = ServiceLocator.TryGetService<IUiLocalizer>();
            if (localizer is not null)
                await localizer.SetLanguageAsync(cultureName);
        }
        catch (Exception)
        {
        }
    }

    private async void OnOpenMembership(object? sender, RoutedEventArgs e)
    {
        try
        {
            await ShowMembershipDialogAsync();
        }
        catch (Exception) { /* 顶栏菜单项触发失败时静默忽略，避免未处理异常终止进程。*/ }
    }

    /// <summary>
    /// 打开会员中心并等关闭后把钱包重拉一遍。
    /// <paramref name="refreshFonts"/> 为 true 时再刷新字体服务，并回读字体库锁定状态。
    /// </summary>
    private async Task ShowMembershipDialogAsync(bool refreshFonts = false)
    {
        // The dialog gets the current user name, or an empty string when there is no Vm; the
        // awaited call returns after the dialog closes.
        await ShowDialogAsync(new MembershipDialog(Vm?.CurrentUserName ?? string.Empty), Loc.T("Ui:RenewUpgradeMembership"),
            showTitleBar: true, maxWidth: 800, maxHeight: 640,
            fullScreenOnCompact: true, pageHeader: true, warmPageHeader: true);
        if (Vm is null) return;
        // The wallet is reloaded after every close; the font service is refreshed only when
        // refreshFonts is true.
        await Vm.LoadWalletAsync();
        if (!refreshFonts) return;
        var fonts = ServiceLocator.TryGetService<BelreLia.Services.Fonts.DesignerFontService>();
        if (fonts is not null) await fonts.RefreshAsync();
        // The lock flag is copied from the static DesignerFonts state after the refresh, so a
        // membership bought in the dialog can unlock the font library.
        Vm.IsFontLibraryLocked = BelreLia.Services.Fonts.DesignerFonts.FontLibraryLocked;
    }

    private async void OnOpenSupportTickets(object? sender, RoutedEventArgs e)
    {
        try
        {
            await ShowDialogAsync(new SupportTicketsDialog(), Loc.T("Ui:MyTickets"),
                showTitleBar: true, hugContent: true, maxWidth: 900, maxHeight: 720,
                fullScreenOnCompact: true, pageHeader: true);
        }
        catch (Exception) { /* 顶栏菜单项触发失败时静默忽略，避免未处理异常终止进程。*/ }
    }

    /// <summary>打开「企业空间」对话框（委托给 <see cref="EnterpriseDialog"/>）。</summary>
    private async void OnOpenEnterprise(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The enterprise id is captured before the dialog opens so it can be compared after it
            // closes.
            var store = ServiceLocator.TryGetService<BelreLia.Services.Enterprise.IEnterpriseContextStore>();
            var before = store?.CurrentEnterpriseId;

            // The dialog gets a callback that reports whether the document has unsaved changes,
            // checked each time the dialog calls it.
            await ShowDialogAsync(new EnterpriseDialog(() => Vm?.IsDirty == true), "企业空间",
                showTitleBar: true, hugContent: true, maxWidth: 900, maxHeight: 720, fullScreenOnCompact: true, pageHeader: true);

            // 对话框关闭后刷新企业空间入口状态。
            Vm?.RefreshEnterpriseSpace();
            // 重拉钱包，让权益按当前企业重算。
            if (Vm is not null)
                await Vm.LoadWalletAsync();
            // 企业归属改变时回到文档库。
            if (store is not null && store.CurrentEnterpriseId != before)
                BackToLibraryRequested?.Invoke();
        }
        catch (Exception) { /* 顶栏菜单项触发失败时静默忽略，避免未处理异常终止进程。*/ }
    }

    private void OnRotationPresetClick(object? sender, RoutedEventArgs e)
    {
        // Presets are ignored when nothing is selected or the selected element is locked.
        var el = Vm?.SelectedElement;
        if (el is null || el.IsLocked) return;
        string? tag = null;
        double v;
        // 预设按钮的 Tag 携带旋转角。
        if (sender is Control { Tag: string t }) tag = t;
        if (tag is null || !double.TryParse(tag, out v)) return;
        // An angle within 0.01 of the current rotation skips the command, so no empty undo entry
        // is pushed; e.g. Rotation 90 with tag "90" returns here.
        if (System.Math.Abs(el.Rotation - v) < 0.01) return;
        // The change goes through UndoStack with the old and new angles so it can be undone, and
        // geometry listeners are notified afterwards.
        Vm.UndoStack.Execute(new RotationCommand(el, el.Rotation, v));
        Vm.NotifyElementGeometryChanged();
    }

    private void OnLineStylePickClick(object? sender, RoutedEventArgs e)
    {
        // Line style presets apply only when the selected element is a LineElement.
        if (Vm is null || Vm.SelectedElement is not LineElement) return;
        string? tag = null;
        int idx;
        if (sender is Control { Tag: string t }) tag = t;
        if (tag is null || !int.TryParse(tag, out idx)) return;
        Vm.SelectedLineStyleIndex = idx;
    }

    private void OnBorderStylePickClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is null || Vm.SelectedElement is null) return;
        string? tag = null;
        if (sender is Control { Tag: string t }) tag = t;
        if (tag is null) return;
        // The Tag has the form "kind|index", e.g. "dash|2" sets SelectedBorderDashIndex to 2; any
        // other number of parts, a non-numeric index or an unknown kind changes nothing.
        var parts = tag.Split('|');
        if (parts.Length != 2 || !int.TryParse(parts[1], out var idx)) return;
        switch (parts[0])
        {
            case "dash": Vm.SelectedBorderDashIndex = idx; break;
            case "compound": Vm.SelectedBorderCompoundIndex = idx; break;
            case "join": Vm.SelectedBorderJoinIndex = idx; break;
        }
    }

    private void OnToggleFieldLink(object? sender, RoutedEventArgs e)
    {
        // The Tag names the field group, and each click flips that group's link flag.
        if (Vm is null || sender is not Control { Tag: string group }) return;
        switch (group)
        {
            case "size":
                Vm.LinkSizeFields = !Vm.LinkSizeFields;
                // Turning the size link on records the current aspect ratio so later edits can
                // keep it.
                if (Vm.LinkSizeFields) RememberSizeRatio();
                break;
            case "padding":
            {
                Vm.LinkPaddingFields = !Vm.LinkPaddingFields;
                // Padding exists only on TextElement; turning the link on copies the top padding
                // to all four sides.
                if (Vm.LinkPaddingFields && Vm.SelectedElement is TextElement t)
                    SyncLinkedFields("padding", t.PaddingTop);
                break;
            }
            case "margin":
                Vm.LinkMarginFields = !Vm.LinkMarginFields;
                // Turning the link on copies the top (or top-left) value to all four sides; with
                // no selection 0 is passed, but SyncLinkedFields returns without changes because
                // there is no element.
                if (Vm.LinkMarginFields)
                    SyncLinkedFields("margin", Vm.SelectedElement?.Border.MarginTop ?? 0);
                break;
            case "corner":
                Vm.LinkCornerFields = !Vm.LinkCornerFields;
                if (Vm.LinkCornerFields)
                    SyncLinkedFields("corner", Vm.SelectedElement?.Border.CornerTopLeft ?? 0);
                break;
            case "bwidth":
                Vm.LinkBorderWidthFields = !Vm.LinkBorderWidthFields;
                if (Vm.LinkBorderWidthFields)
                    SyncLinkedFields("bwidth", Vm.SelectedElement?.Border.ThicknessTopPt ?? 0);
                break;
        }
    }

    private void RememberSizeRatio()
    {
        if (Vm is null) return;
        var w = Vm.SelectedWidthMm;
        var h = Vm.SelectedHeightMm;
        // The ratio is height over width, e.g. 40 by 20 mm gives 0.5; if either side is 0.01 mm or
        // less the ratio falls back to 1.0, which avoids dividing by zero.
        _linkedSizeRatio = w > 0.01 && h > 0.01 ? h / w : 1.0;
    }

    private void SyncLinkedFields(string group, double value)
    {
        // _syncingLinkedFields guards against re-entry, since setting the four values can raise
        // value-changed events on the other linked fields; the finally block clears it even if a
        // setter throws.
        if (Vm is null || _syncingLinkedFields) return;
        var el = Vm.SelectedElement;
        if (el is null) return;
        _syncingLinkedFields = true;
        try
        {
            switch (group)
            {
                case "padding":
                    // Padding sync is skipped for non-text elements, while margin, corner and
                    // border width apply to any element's Border.
                    if (el is TextElement t)
                        t.PaddingTop = t.PaddingRight = t.PaddingBottom = t.PaddingLeft = value;
                    break;
                case "margin":
                    el.Border.MarginTop = el.Border.MarginRight = el.Border.MarginBottom = el.Border.MarginLeft = value;
                    break;
                case "corner":
                    el.Border.CornerTopLeft = el.Border.CornerTopRight = el.Border.CornerBottomRight = el.Border.CornerBottomLeft = value;
                    break;
                case "bwidth":
                    el.Border.ThicknessTopPt = el.Border.ThicknessRightPt = el.Border.ThicknessBottomPt = el.Border.ThicknessLeftPt = value;
                    break;
            }
        }
        finally { _syncingLinkedFields = false; }
    }

    private void OnLinkedFieldValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (Vm is null || _syncingLinkedFields) return;
        // Only a field holding keyboard focus propagates, so values set by the sync itself or by
        // reloading a selection are not copied again; a NewValue that is not a decimal, such as a
        // cleared field, is ignored.
        if (sender is not Control { Tag: string group, IsKeyboardFocusWithin: true } || e.NewValue is not decimal nv) return;
        var v = (double)nv;
        switch (group)
        {
            case "size":
                // Size uses its own path, and sender is passed so SyncLinkedSize knows which
                // dimension the user edited.
                if (Vm.LinkSizeFields) SyncLinkedSize(sender, v);
                break;
            case "padding":
                if (Vm.LinkPaddingFields) SyncLinkedFields("padding", v);
                break;
            case "margin":
                if (Vm.LinkMarginFields) SyncLinkedFields("margin", v);
                break;
            case "corner":
                if (Vm.LinkCornerFields) SyncLinkedFields("corner", v);
                break;
            case "bwidth":
                if (Vm.LinkBorderWidthFields) SyncLinkedFields("bwidth", v);
                break;
        }
    }
}
