/*
 * Handles the editor's tab strips and toolbar actions: linking the width and height fields,
 * setting a serial element's value, creating labels and pages, logging out, and closing or
 * switching document, page and label-category tabs. Dialogs are built or opened here, awaited on
 * PopupHost, and their result is applied to the shared view model (Vm). Category tabs are either
 * committed (they carry a cloud label Id) or temporary (no Id, and they may park the unsaved
 * document as JSON in PendingJson). Before a switch, the current content is stashed and saved.
 * After it, SyncCategoryTabsFromCurrent brings the strip back in line with the active document.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Services.Auth;
using BelreLia.Hosting;
using BelreLia.Core.Integration;
using BelreLia.Core.Persistence;
using BelreLia.Models;
using BelreLia.ViewModels;

namespace BelreLia.Views
{
    public partial class MainView
    {
        /// <summary>
        /// Keeps the width/height aspect ratio when one linked field changes. A sender in grid
        /// column 0 counts as the width field; any other sender, non-controls included, counts as
        /// height. With a ratio of 0.6, a width of 50 gives a height of 30, and a height of 30
        /// gives back a width of 50. Results are rounded to two decimals. Zero or negative input is
        /// ignored.
        /// </summary>
        private void SyncLinkedSize(object? sender, double value)
        {
            if (Vm is null || value <= 0) return;
            bool isWidthSource = sender is Control c && Grid.GetColumn(c) == 0;

            // Lazily captures the ratio the first time it is needed, while it is still unset.
            if (_linkedSizeRatio <= 0) RememberSizeRatio();

            // Raised for both writes and cleared in finally, so the flag never stays set if a
            // setter throws.
            _syncingLinkedFields = true;
            try
            {
                if (isWidthSource)
                {
                    Vm.SelectedWidthMm = value;
                    Vm.SelectedHeightMm = System.Math.Round(value * _linkedSizeRatio, 2);
                }
                else
                {
                    Vm.SelectedHeightMm = value;
                    Vm.SelectedWidthMm = System.Math.Round(value / _linkedSizeRatio, 2);
                }
            }
            finally
            {
                _syncingLinkedFields = false;
            }
        }

        private void OnSetSerialValue(object? sender, RoutedEventArgs e)
        {
            // Only a selected SerialElement can be edited; any other selection, or no view model,
            // leaves without showing a dialog.
            var ser = Vm?.SelectedElement as SerialElement;
            if (ser is null) return;

            // Prefilled with what the serial service currently peeks for the element's config, in
            // a monospace font.
            var input = new TextBox
            {
                Text = Vm.SerialService.Peek(ser.Config),
                FontFamily = new FontFamily("Consolas, Cascadia Mono, JetBrains Mono, Menlo, monospace"),
                Margin = new Thickness(0, 0, 0, 12)
            };
            var btnOk = new Button { Content = Loc.T("Labels:Ok"), Padding = new Thickness(16, 6) };
            var btnCancel = new Button { Content = Loc.T("Ext:CancelButton"), Padding = new Thickness(16, 6), Margin = new Thickness(8, 0, 0, 0) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            actions.Children.Add(btnCancel);
            actions.Children.Add(btnOk);

            var panel = new StackPanel { Margin = new Thickness(20), MinWidth = 300 };
            panel.Children.Add(new TextBlock
            {
                Text = Loc.T("Msg:MiscSerialNumberValue"),
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });
            panel.Children.Add(input);
            panel.Children.Add(actions);

            // An empty input still closes the dialog but leaves the serial untouched. Otherwise
            // the counter is reset from the typed text and the preview is re-peeked so the canvas
            // shows the new value.
            btnOk.Click += (_, _) =>
            {
                var v = input.Text ?? "";
                if (!string.IsNullOrEmpty(v))
                {
                    Vm.SerialService.ResetFromValue(ser.Config, v);
                    ser.PreviewValue = Vm.SerialService.Peek(ser.Config);
                    Vm.StatusText = "序号已设为 " + v;
                }
                DialogHost.CloseDialog(panel);
            };
            btnCancel.Click += (_, _) => DialogHost.CloseDialog(panel);

            // Focus input after attached
            panel.AttachedToVisualTree += (_, _) =>
            {
                // Posted to the UI dispatcher so focus and select-all run after attachment has
                // completed rather than during it.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    input.Focus();
                    input.SelectAll();
                });
            };

            // Fire-and-forget: the OK / Cancel handlers above close the dialog and update state.
            _ = ShowDialogAsync(panel, Loc.T("Msg:MiscSetSerialNumberValue"));
        }

        // ====== Toolbar tile handlers ======

        private async void OnNewDocumentClick(object? sender, RoutedEventArgs e)
        {
            await CreateNewLabelWithSetupAsync();
        }

        /// <summary>Shared "新建标签" entry, used by both the 文件 tab's 新建 button and the 分类 tabs' ➕ button.
        /// Always prompts for a size up front (cancel → nothing changes), then resets to a blank doc and applies it.
        /// </summary>
        private async Task CreateNewLabelWithSetupAsync()
        {
            if (Vm is null) return;
            var host = PopupHost;
            if (host is null) return;
            // Opens the size dialog prefilled with a default 100 by 60 size and the localized
            // default name; a null result means the user cancelled.
            var setup = await new PageSetupControl(new PageSetupRequest(Loc.T("Msg:LabelsDefaultName1"), 100, 60, 0, 5, false), 1).ShowAsync(host);
            if (setup is null) return; // cancelled → nothing changes
            CreateNewLabel(setup);
        }

        /// <summary>
        /// Resets to a blank document first, so the name and page setup land on the fresh document
        /// and its active template, not the old ones. With a null setup, the result is just a blank
        /// document. The category tabs are re-synced last.
        /// </summary>
        internal void CreateNewLabel(PageSetupRequest? setup)
        {
            ResetToBlankDocument();
            if (setup is not null && Vm is not null)
            {
                // A blank or whitespace name keeps the default name of the new document.
                if (!string.IsNullOrWhiteSpace(setup.Name))
                {
                    var doc = Vm.ActiveDocument;
                    if (doc is not null) doc.Name = setup.Name;
                }
                var tpl = Vm.ActiveTemplate;
                if (tpl is not null) Vm.ApplyPageSetup(tpl, setup);
            }
            SyncCategoryTabsFromCurrent();
        }

        private void ResetToBlankDocument()
        {
            // After the new-document command, the cloud link, dirty flag, cloud baseline and
            // editor URL are all cleared. This way the blank document is not treated as a copy of
            // the previously open cloud label, and the cleared state is remembered for the
            // session.
            Vm?.NewDocumentCommand.Execute(null);
            if (Vm is not null)
            {
                Vm.CloudLabelId = null;
                Vm.CloudLabelName = null;
                Vm.IsDirty = false;
                MarkCloudBaseline(null);
                SyncEditorUrl(null);
                RememberSession();
            }
        }

        private async void OnLogout(object? sender, RoutedEventArgs e)
        {
            // Does nothing when no auth service is registered or nobody is logged in.
            var auth = ServiceLocator.TryGetService<IAuthService>();
            if (auth is null || !auth.IsLoggedIn)
                return;

            var userName = auth.UserName;
            // Uses the user-specific prompt when a user name is known, and the generic one
            // otherwise.
            var who = string.IsNullOrEmpty(userName) ? Loc.T("Ui:LogoutConfirm") : string.Format(Loc.T("Ui:LogoutConfirmUser"), userName);
            var confirm = new ConfirmDialogControl(Loc.T("Ui:Logout"), who, Loc.T("Ui:Logout"), null);
            // Without a popup host the result counts as Cancel, so logout never happens
            // unconfirmed.
            var result = PopupHost is not null ? await confirm.ShowAsync(PopupHost) : ConfirmResult.Cancel;
            if (result == ConfirmResult.Cancel)
                return;

            await auth.LogoutAsync();
        }

        // ========== Document tab close (×) button ==========
        private void OnCloseDocumentClick(object? sender, RoutedEventArgs e)
        {
            // The × button's DataContext identifies the document; the close flow runs without
            // being awaited.
            if (sender is Button btn && btn.DataContext is LabelDocument doc)
                _ = HandleCloseDocumentAsync(doc);
        }

        // ========== Template tab + button ==========
        private async void OnAddTemplateClick(object? sender, RoutedEventArgs e)
        {
            if (Vm is null) return;
            var current = Vm.ActiveTemplate;
            // With no active template there is nothing to copy settings from, so a page is added
            // directly with no dialog.
            if (current is null) { Vm.AddTemplateCommand.Execute(null); return; }
            var host = PopupHost; if (host is null) return;
            // Prefills the dialog from the current page and names it after the count: with 2 pages
            // the suggested name is "卡片 3".
            var setup = await new PageSetupControl(
                PageSetupRequest.From(current) with { Name = $"卡片 {Vm.ActiveDocumentPageCount + 1}" },
                Vm.ActiveDocumentPageCount).ShowAsync(host);
            if (setup is null) return; // cancelled
            // The page is added only after the dialog succeeds, and the setup is applied to
            // whatever template the add command made active.
            Vm.AddTemplateCommand.Execute(null);
            var newTpl = Vm.ActiveTemplate;
            if (newTpl is not null) Vm.ApplyPageSetup(newTpl, setup);
            QueueTabIndicatorMove();
        }

        private void OnOpenMoreMenu(object? sender, RoutedEventArgs e)
        {
            if (Vm is null || AppBarMoreButton is null) return;
            // The menu and its event wiring are built once and reused on later clicks, so handlers
            // are not attached twice.
            if (_appBarMoreMenu is null)
            {
                _appBarMoreMenu = new AppBarMoreMenu { DataContext = Vm };
                _appBarMoreMenu.RenewRequested += (_, _) => OnOpenMembership(null, new RoutedEventArgs());
                _appBarMoreMenu.TicketsRequested += (_, _) => OnOpenSupportTickets(null, new RoutedEventArgs());
                _appBarMoreMenu.PrintJobsRequested += (_, _) => OnOpenPrintJobs(null, new RoutedEventArgs());
                _appBarMoreMenu.IntegrationDownloadRequested += (_, _) => OnIntegrationDownloadClick(null, new RoutedEventArgs());
                _appBarMoreMenu.SettingsRequested += (_, _) => OnSettingsClick(null, new RoutedEventArgs());
                _appBarMoreMenu.PrintPluginDownloadRequested += (_, _) => OnPrintPluginDownloadClick(null, new RoutedEventArgs());
                _appBarMoreMenu.EnterpriseRequested += (_, _) => OnOpenEnterprise(null, new RoutedEventArgs());
                _appBarMoreMenu.FullscreenRequested += (_, _) => OnToggleFullscreenClick(null, new RoutedEventArgs());
                _appBarMoreMenu.LogoutRequested += (_, _) => OnLogout(null, new RoutedEventArgs());
                // The menu's Border card is detached from its control so DialogHost can host it
                // directly as the popup content.
                _appBarMoreMenuCard = (Border)_appBarMoreMenu.Content!;
                _appBarMoreMenu.Content = null;
            }
            if (_appBarMoreMenuCard is null)
                return;
            DialogHost.ShowMenu(AppBarMoreButton, _appBarMoreMenuCard);
            // The shadow is set again after each show of the card.
            _appBarMoreMenuCard.BoxShadow = BoxShadows.Parse(
                "0 2 5 0 #2E000000, 0 8 18 0 #33000000, 0 24 48 -10 #3D000000");
        }

        private async void OnPageSetup(object? sender, RoutedEventArgs e)
        {
            if (Vm is null) return;
            var tpl = Vm.ActiveTemplate;
            // Without an active page, a status hint is shown instead of the dialog.
            if (tpl is null) { Vm.StatusText = Loc.T("Msg:MiscCreateCategoryOrLabelFirst"); return; }
            await OpenPageSetupAsync(tpl);
        }

        private async void OnPageSetupClick(object? sender, RoutedEventArgs e)
        {
            // Marked handled before any check, so the click never reaches the surrounding tab even
            // when nothing opens.
            e.Handled = true;
            if (Vm is null) return;
            if (sender is Control c && c.DataContext is PageTemplate tpl)
                await OpenPageSetupAsync(tpl);
        }

        private async Task OpenPageSetupAsync(PageTemplate tpl)
        {
            if (Vm is null) return;
            var host = PopupHost;
            // Reports through the status text when there is no popup host to show the dialog in.
            if (host is null) { Vm.StatusText = Loc.T("Msg:MiscUiNotReady"); return; }
            var setup = await new PageSetupControl(
                PageSetupRequest.From(tpl), Vm.ActiveDocumentPageCount).ShowAsync(host);
            if (setup is null) return; // cancelled
            // A cancelled dialog returns null and leaves the page unchanged; otherwise the edited
            // setup is written back to the same template.
            Vm.ApplyPageSetup(tpl, setup);
        }

        private void OnCloseTemplateClick(object? sender, RoutedEventArgs e)
        {
            // Stops the click from bubbling into tab selection.
            e.Handled = true; // don't bubble into tab selection
            if (sender is Button btn && btn.DataContext is PageTemplate tpl)
                _ = HandleCloseTemplateAsync(tpl);
        }

        // ========== Close tab flows ==========

        private async Task HandleCloseDocumentAsync(LabelDocument doc)
        {
            if (Vm is null) return;

            // Only a document with design elements asks for confirmation; an empty one closes at
            // once.
            bool hasElements = Vm.DocumentHasAnyElements(doc);
            if (hasElements)
            {
                var dialog = new ConfirmDialogControl(
                    "删除文档",
                    "当前文档包含设计元素，删除将丢失这些元素。请选择操作：",
                    Loc.T("Ctrl:SaveAndDelete"),
                    Loc.T("Ctrl:DeleteDirect"));

                var host = PopupHost;
                ConfirmResult result = host is not null
                    ? await dialog.ShowAsync(host)
                    : ConfirmResult.Cancel;

                // A missing popup host is treated like Cancel, so nothing is lost without a
                // prompt.
                if (result == ConfirmResult.Cancel)
                    return;

                if (result == ConfirmResult.SaveAndDelete)
                {
                    await SaveToCloudAsync();
                    // If the document is still dirty after the save, the save did not go through,
                    // so the close is abandoned to keep the elements.
                    if (Vm.IsDirty) return;
                }
            }

            Vm.CloseDocumentCommand.Execute(doc);
        }

        private async Task HandleCloseTemplateAsync(PageTemplate tpl)
        {
            if (Vm is null) return;

            // Same flow as closing a document, applied to a single page.
            bool hasElements = Vm.TemplateHasElements(tpl);
            if (hasElements)
            {
                var dialog = new ConfirmDialogControl(
                    "删除页面",
                    "该页面包含元素，删除将丢失这些元素。请选择操作：",
                    Loc.T("Ctrl:SaveAndDelete"),
                    Loc.T("Ctrl:DeleteDirect"));

                var host = PopupHost;
                ConfirmResult result = host is not null
                    ? await dialog.ShowAsync(host)
                    : ConfirmResult.Cancel;

                if (result == ConfirmResult.Cancel)
                    return;

                if (result == ConfirmResult.SaveAndDelete)
                {
                    await SaveToCloudAsync();
                    if (Vm.IsDirty) return;
                }
            }

            Vm.CloseTemplateCommand.Execute(tpl);
            // The active-tab indicator is repositioned because the set of tabs changed.
            QueueTabIndicatorMove();
        }

        // ========== Tab bar: sliding active indicator + tap-to-switch ==========

        private void OnTemplateThumbClick(object? sender, PointerPressedEventArgs e)
        {
            // Runs even when the press lands on the close button, so a pending rename is always
            // committed.
            CommitPendingNameEdits(); // do an in-place tab rename's click-away *before* switching the active tab
            // Ignore the press when it lands on the inner close Button.
            if (e.Source is Avalonia.Visual src && src.FindAncestorOfType<Button>(true) is not null) return;
            if (sender is Border border && border.DataContext is PageTemplate tpl)
            {
                Vm?.SwitchTemplate(tpl);
                QueueTabIndicatorMove();
            }
        }

        /// <summary>Make sure a cloud label has a category tab: rename the existing one (unless it is being
        /// edited) or add a new tab, then show the category bar.</summary>
        private void EnsureOpenCategoryTab(Guid? labelId, string name)
        {
            if (Vm is null || !labelId.HasValue) return;
            // Matches the tab by cloud label Id. An existing tab keeps its name if it is being
            // edited or the new name is blank. A new tab gets "未命名" when the name is blank.
            var hit = Vm.LabelCategories.FirstOrDefault(t => t.Id == labelId.Value);
            if (hit is not null)
            {
                if (!hit.IsEditingName && !string.IsNullOrWhiteSpace(name)) hit.Name = name;
            }
            else
            {
                Vm.LabelCategories.Add(new LabelCategoryTab
                {
                    Id = labelId.Value,
                    Name = string.IsNullOrWhiteSpace(name) ? "未命名" : name
                });
            }
            Vm.ShowLabelCategories = true;
        }

        /// <summary>While the current document has no cloud record, park its JSON (and its name, unless the
        /// tab is being renamed) on the first temporary tab.</summary>
        internal void StashUnsavedTempTab()
        {
            // Only runs while the current document has no cloud record; a cloud document is saved
            // instead of parked.
            if (Vm is null || Vm.CloudLabelId.HasValue) return;

            // Only the first temporary tab receives the content; any others stay as they are.
            var tab = Vm.LabelCategories.FirstOrDefault(t => !t.Id.HasValue);
            if (tab is null) return;

            tab.PendingJson = TryCaptureJson();
            if (!tab.IsEditingName)
            {
                var doc = Vm.ActiveDocument;
                if (doc is not null) tab.Name = doc.Name;
            }
        }

        /// <summary>Start a blank document, then restore the tab's parked document (if any) and keep the
        /// tab's name on the active document.</summary>
        private void RestoreTempTab(LabelCategoryTab tab)
        {
            if (Vm is null) return;
            // The parked JSON and name are read before the reset, so they are the values the tab
            // held on entry.
            var pendingJson = tab.PendingJson;
            var cloudName = tab.Name;
            ResetToBlankDocument();
            // If nothing was parked, or the JSON does not load, the blank document stays and only
            // takes the tab's name.
            if (pendingJson is not null)
            {
                var doc = DocumentStore.LoadFromJson(pendingJson);
                if (doc is not null)
                {
                    ApplyDocumentSnapshot(doc, "已恢复未保存的新标签");
                    // The cloud identity is cleared again after the snapshot is applied, so the
                    // restored document is still treated as not saved to the cloud.
                    Vm.CloudLabelId = null;
                    Vm.CloudLabelName = null;
                    MarkCloudBaseline(null);
                    SyncEditorUrl(null);
                    RememberSession();
                }
            }
            var fresh = Vm.ActiveDocument;
            if (fresh is not null && !string.IsNullOrWhiteSpace(cloudName)) fresh.Name = cloudName;
        }

        /// <summary>Drop the temporary (no cloud record) category‑tab rows.</summary>
        private void RemoveTempCategoryTab()
        {
            if (Vm is null) return;
            // ToList copies the matches first, so the collection is not modified while it is being
            // enumerated.
            foreach (var t in Vm.LabelCategories.Where(t => !t.Id.HasValue).ToList())
                Vm.LabelCategories.Remove(t);
        }

        private void OnCategoryTabPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            CommitPendingNameEdits(); // do the click-away (commit) of an in-place tab rename *before* we switch the active tab/document
            // Ignore the press when it lands on the inner close Button.
            if (e.Source is Avalonia.Visual src && src.FindAncestorOfType<Button>(true) is not null) return;
            // A press on the tab that is already active does nothing.
            if (sender is Border border
                && border.DataContext is LabelCategoryTab tab
                && !tab.IsActive)
            {
                _ = SwitchToCategoryTabAsync(tab);
            }
        }

        /// <summary>Switch to another category tab. Committed → fetch the target label; temporary → only
        /// when a cloud label is open, save first and restore the tab's parked document.</summary>
        private async Task SwitchToCategoryTabAsync(LabelCategoryTab tab)
        {
            var vm = Vm; if (vm is null) return;
            if (tab.Id is { } tabLabelId)
            {
                // ── Committed cloud tab ──
                if (vm.CloudLabelId is { } cur && cur == tabLabelId) return;
                var service = LabelLibraryIntegration.Labels;
                if (service is null) return;
                // Stash, then save, then fetch: the temporary tab and the cloud label are both
                // secured before the document is replaced.
                StashUnsavedTempTab();              // park a temporary tab's unsaved content (if any) before we replace the document
                await SaveBeforeCategorySwitchAsync();
                try
                {
                    LoadCloudLabel(await service.GetWithContentAsync(tabLabelId));
                    SyncEditorUrl(tabLabelId);
                    SyncCategoryTabsFromCurrent();
                }
                catch (Exception ex)
                {
                    var reason = LabelLibraryIntegration.Describe(ex);
                    vm.StatusText = "切换到「" + tab.Name + "」失败：" + reason;
                    vm.ShowToast(ToastSeverity.Error, "切换标签分类失败", reason);
                }
            }
            else
            {
                // ── Temporary tab ──
                if (vm.CloudLabelId is null) return;
                await SaveBeforeCategorySwitchAsync();
                RestoreTempTab(tab);
                SyncCategoryTabsFromCurrent();
            }
        }

        private async void OnNewCategoryClick(object? sender, RoutedEventArgs e)
        {
            // Shares the "新建标签" entry: choose a size (or cancel) → blank doc.
            await CreateNewLabelWithSetupAsync();
        }

        private void OnCategoryTabNameDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
        {
            // Renaming by double-tap is only allowed on the active tab.
            if (sender is Control ctr
                && ctr.DataContext is LabelCategoryTab tab
                && tab.IsActive) BeginCategoryTabRename(ctr, tab);
        }

        private void OnCategoryTabCloseClick(object? sender, RoutedEventArgs e)
        {
            if (sender is Control ctr
                && ctr.DataContext is LabelCategoryTab tab)
                _ = CloseCategoryTabAsync(tab);
        }

        /// <summary>Close a committed category tab (at least one is kept). An inactive tab is just removed;
        /// closing the active one confirms, saves, then opens the next committed tab, else restores a
        /// temporary tab, else starts a blank document.</summary>
        private async Task CloseCategoryTabAsync(LabelCategoryTab tab)
        {
            // Temporary tabs are never closed here, and the last committed tab is kept: with one
            // committed tab the call returns.
            var vm = Vm; if (vm is null || tab.Id is null) return;
            if (vm.LabelCategories.Count(t => t.Id is not null) <= 1) return;

            CommitPendingNameEdits(); // do the click-away (commit) of an in-place tab rename *before* we remove/switch tabs

            if (!tab.IsActive)
            {
                // An inactive tab holds no document state, so removing it loses nothing.
                vm.LabelCategories.Remove(tab);         // nothing to lose — owns only its Name
                SyncCategoryTabsFromCurrent();
                return;
            }

            // Active tab: confirm + save, then move to a neighbouring committed tab.
            if (!await ConfirmUnsavedAsync("关闭「" + tab.Name + "」")) return;
            await SavePendingAsync();

            // The index is taken before removal. The nearest committed tab to the right is
            // preferred, then the nearest to the left. For tabs [A, temp, B, C], closing B opens
            // C, while closing C opens B.
            var idx = vm.LabelCategories.IndexOf(tab);
            var next = vm.LabelCategories.Skip(idx + 1).FirstOrDefault(t => t.Id is not null)
                       ?? vm.LabelCategories.Take(idx).LastOrDefault(t => t.Id is not null);
            vm.LabelCategories.Remove(tab);
            var labels = LabelLibraryIntegration.Labels;
            if (next?.Id is { } nextId && labels is not null)
            {
                try
                {
                    LoadCloudLabel(await labels.GetWithContentAsync(nextId));
                    SyncEditorUrl(nextId);
                }
                catch (Exception ex)
                {
                    vm.StatusText = "打开「" + next.Name + "」失败：" + LabelLibraryIntegration.Describe(ex);
                    // If the neighbour fails to load, a blank document is shown instead of the
                    // closed label's content.
                    ResetToBlankDocument();
                }
                SyncCategoryTabsFromCurrent();
                return;
            }
            // No other committed tab — restore a remaining temporary tab first, else a blank document.
            var fallback = vm.LabelCategories.FirstOrDefault(t => t.Id is null);
            if (fallback is not null)
            {
                RestoreTempTab(fallback);
            }
            else
            {
                ResetToBlankDocument();
            }
            SyncCategoryTabsFromCurrent();
        }
    }
}
