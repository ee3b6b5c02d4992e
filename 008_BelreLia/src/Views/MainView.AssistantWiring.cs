/*
 * Connects the main view to its MainViewModel and keeps view-only state in step with it.
 * OnDataContextChanged is the entry point: it reports the host size, detaches every handler from
 * the previous view model, attaches to the new one, and then re-syncs toasts, the selection frame,
 * the property panels, the assistant, the guides and the font picker. The assistant is driven
 * through delegates assigned here, which cover file pickers, document capture and apply, undo and
 * redo, and the busy bar anchor. The toolbar helpers change tile layout and edge fades, and they
 * only write a control property when its value differs.
 */
using BelreLia.Core.Integration;
using BelreLia.Core.Persistence;
using BelreLia.Abp.Localization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Material.Icons.Avalonia;
using BelreLia.Services.Platform;
using BelreLia.Controls;
using BelreLia.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using BelreLia.Models;
using BelreLia.Services.Fonts;
using BelreLia.Services;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    /// <summary>PhoneFormatBarMode：横向快捷排版条随场景切换布局。</summary>
    private void UpdatePhoneToolbarTiles()
    {
        // Any of these hosts may be missing, so null entries are kept here and dropped by
        // OfType<Visual> in the loop below.
        var roots = new Avalonia.Visual?[]
        {
            this.FindControl<WrapPanel>("FormatToolbar"),
            this.FindControl<ScrollViewer>("AppBarQuickActionsHost"),
            this.FindControl<ScrollViewer>("AppBarFormatActionsHost"),
        };
        // A missing view model counts as non-phone, which gives horizontal tiles with 4 spacing.
        bool phone = Vm?.IsPhoneFormatBar == true;
        var tileOri = phone ? Orientation.Vertical : Orientation.Horizontal;
        int tileSpacing = phone ? 0 : 4;
        foreach (var root in roots.OfType<Visual>())
        {
            // The quick-actions host uses the larger icon size even outside phone mode.
            bool quickActions = root is ScrollViewer rs && rs.Name == "AppBarQuickActionsHost";
            foreach (var bar in root.GetVisualDescendants().OfType<StackPanel>()
                .Where(p => p.Classes.Contains("fmtbar")))
            {
                int barSpacing = phone ? 0 : 2;
                // The value is written only when it differs, so repeated calls leave controls that
                // are already in the right state untouched.
                if (bar.Spacing != barSpacing)
                    bar.Spacing = barSpacing;
            }

            foreach (var button in root.GetVisualDescendants().OfType<Button>())
            {
                // Only buttons whose content is a StackPanel are treated as tiles; other buttons
                // keep their layout but still get icon resizing.
                if (button.Content is StackPanel tile)
                {
                    if (tile.Orientation != tileOri)
                        tile.Orientation = tileOri;
                    if (tile.Spacing != tileSpacing)
                        tile.Spacing = tileSpacing;
                }

                // On desktop, icons in the quick-actions host are 20 and icons in the format
                // toolbar are 17; in phone mode every icon is 20.
                double iconSize = phone || quickActions ? 20 : 17;
                foreach (var icon in button.GetVisualDescendants().OfType<MaterialIcon>())
                {
                    if (icon.Width != iconSize) icon.Width = iconSize;
                    if (icon.Height != iconSize) icon.Height = iconSize;
                }

                // 手机 + 格式条操作行（FormatActionsRow）：图标叠在文字上、样式贴近片栏磁贴，
                // 让紧凑的操作盘看起来像一个样。
                if (phone && button.GetVisualAncestors().OfType<WrapPanel>()
                        .Any(p => p.Name == "FormatActionsRow"))
                {
                    button.Width = double.NaN;              // 拉伸撑满本栏格子，列对齐、互不挤错位
                    button.Height = 48;                     // app bars：不小于 48dp
                    button.MinWidth = 56;
                    button.MinHeight = 48;
                    button.Padding = new Thickness(6, 2, 6, 2);
                    button.Margin = new Thickness(4, 2, 4, 2);
                    button.HorizontalContentAlignment = HorizontalAlignment.Center;
                    button.VerticalContentAlignment = VerticalAlignment.Center;
                    // Labels are forced visible so that each tile in the phone operation tray
                    // shows its text under the icon.
                    foreach (var text in button.GetVisualDescendants().OfType<TextBlock>())
                        text.IsVisible = true;
                }
            }
        }
    }

    /// <summary>
    /// Shows the left and right fade and arrow hints of the format toolbar according to how much
    /// content lies outside the visible scroll window.
    /// </summary>
    private void UpdateFormatToolbarFade()
    {
        if (this.FindControl<ScrollViewer>("FormatToolbarScroll") is not { } sv) return;
        var rightFade = this.FindControl<Border>("FormatToolbarFade");
        var rightHint = this.FindControl<Button>("FormatToolbarMoreRight");
        var leftFade = this.FindControl<Border>("FormatToolbarFadeLeft");
        var leftHint = this.FindControl<Button>("FormatToolbarMoreLeft");
        // Before the first arrange the viewport width can be 0, so the control's bounds width is
        // used instead.
        double viewportW = sv.Viewport.Width > 0 ? sv.Viewport.Width : sv.Bounds.Width;
        // With no measurable width nothing can be judged, so all four hints are hidden.
        if (viewportW <= 0)
        {
            if (rightFade != null) rightFade.IsVisible = false;
            if (rightHint != null) rightHint.IsVisible = false;
            if (leftFade != null) leftFade.IsVisible = false;
            if (leftHint != null) leftHint.IsVisible = false;
            return;
        }

        // For example, extent 500, offset 100 and viewport 300 leave 100 pixels to the right, so
        // the right hint shows; offset 100 also shows the left one. The 1-pixel tolerance keeps
        // sub-pixel rounding at the ends from showing a hint.
        bool moreRight = sv.Extent.Width - sv.Offset.X - viewportW > 1;
        bool moreLeft = sv.Offset.X > 1;
        if (rightFade != null) rightFade.IsVisible = moreRight;
        if (rightHint != null) rightHint.IsVisible = moreRight;
        if (leftFade != null) leftFade.IsVisible = moreLeft;
        if (leftHint != null) leftHint.IsVisible = moreLeft;
    }

    /// <summary>
    /// Hooked only when the first size report saw zero width. It ignores layout passes until the
    /// width is positive, then unhooks itself so the size is reported once.
    /// </summary>
    private void OnFirstLayoutReportHostSize(object? sender, EventArgs e)
    {
        if (Bounds.Width <= 0) return;
        LayoutUpdated -= OnFirstLayoutReportHostSize;
        Vm?.SetHostSize(Bounds.Width, Bounds.Height);
        SyncNarrowClass();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // This may report 0×0 if layout has not run yet; the LayoutUpdated fallback below then
        // supplies the real size.
        Vm?.SetHostSize(Bounds.Width, Bounds.Height);
        // The flag prevents the fallback handler from being attached a second time when the data
        // context changes again before the first layout.
        if (Bounds.Width <= 0 && !_hostSizeFallbackHooked)
        {
            _hostSizeFallbackHooked = true;
            LayoutUpdated += OnFirstLayoutReportHostSize;
        }
        Vm?.SetStatusBarHeight(StatusBar.Bounds.Height);   // PhoneFormatBarMode：可用高
        SyncNarrowClass();

        // Handlers leave the previous view model first, so it no longer calls into this view and
        // no handler is attached twice.
        if (_subscribedVm != null)
        {
            _subscribedVm.PropertyChanged -= OnVmPropertyChanged;
            _subscribedVm.Elements.CollectionChanged -= OnElementsCollectionChanged;
            _subscribedVm.SelectedElements.CollectionChanged -= OnSelectionCollectionChanged;
            _subscribedVm.Toasts.CollectionChanged -= OnToastsChanged;
            _subscribedVm.PersistRequested -= OnPersistRequested;
        }

        _subscribedVm = DataContext as MainViewModel;
        // Records the new view model's palette state as the baseline, or false when there is no
        // view model.
        _paletteRowWasVisible = _subscribedVm?.IsQuickPaletteOpen ?? false;
        if (_subscribedVm != null)
        {
            _subscribedVm.PropertyChanged += OnVmPropertyChanged;
            _subscribedVm.Elements.CollectionChanged += OnElementsCollectionChanged;
            _subscribedVm.SelectedElements.CollectionChanged += OnSelectionCollectionChanged;
            _subscribedVm.Toasts.CollectionChanged += OnToastsChanged;
            _subscribedVm.PersistRequested += OnPersistRequested;
        }

        SyncToastTimer();
        WatchSelectionFrame();
        // Clearing the cached element forces SyncPanelExpansion to re-evaluate even if the new
        // view model has the same selected element.
        _panelSyncElement = null;
        SyncPanelExpansion();
        WireAssistant();
        WatchManualGuides();
        InitFontPicker();
    }

    /// <summary>
    /// Loads persisted local fonts on non-browser platforms and binds the picker to
    /// _fontPickerEntries, which is rebuilt whenever the global font list changes.
    /// </summary>
    private void InitFontPicker()
    {
        if (this.FindControl<ComboBox>("FontBarFamilyBox") is not { } box)
            return;

        // 非浏览器平台在这儿一次性装载持久化的本地字体清单（含上次添加的电脑字体，重启还在）。
        if (!OperatingSystem.IsBrowser())
            DesignerFonts.LoadPersistedLocalFamilies();

        box.ItemsSource = _fontPickerEntries;
        // Removing before adding keeps exactly one subscription, because this runs on every data
        // context change.
        DesignerFonts.FontFamilyNames.CollectionChanged -= OnFontFamiliesChanged;
        DesignerFonts.FontFamilyNames.CollectionChanged += OnFontFamiliesChanged;
        RebuildFontPickerEntries();
    }

    private void OnFontFamiliesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The font list can change off the UI thread; the rebuild is then posted, since it touches
        // the ComboBox.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(RebuildFontPickerEntries);
            return;
        }

        RebuildFontPickerEntries();
    }

    private void RebuildFontPickerEntries()
    {
        if (this.FindControl<ComboBox>("FontBarFamilyBox") is not { } box)
            return;

        var current = _subscribedVm?.FormatFontFamily;
        // While this flag is set, OnFontPickerSelectionChanged returns at once, so clearing the
        // list and restoring the selection neither writes to the view model nor fires an action
        // entry.
        _syncingFontPicker = true;
        _fontPickerEntries.Clear();
        // Entries are ordered as follows: every font name, then the local-font action when
        // supported, then the import action last. Action entries carry a null font name.
        foreach (var name in DesignerFonts.FontFamilyNames)
            _fontPickerEntries.Add(new FontPickerEntry(name, name, FontPickerActionKind.None));
        if (LocalFonts.IsSupported)
            _fontPickerEntries.Add(new FontPickerEntry(Loc.T("Prop:LocalFont") + "…", null, FontPickerActionKind.LocalFont));
        _fontPickerEntries.Add(new FontPickerEntry(Loc.T("Prop:ImportFont") + "…", null, FontPickerActionKind.ImportFont));
        // Reselects the entry whose font name equals the view model's current family.
        box.SelectedItem = _fontPickerEntries.FirstOrDefault(x => x.FontName == current);
        _syncingFontPicker = false;
    }

    private void SyncFontPickerSelection()
    {
        if (this.FindControl<ComboBox>("FontBarFamilyBox") is not { } box)
            return;

        var current = _subscribedVm?.FormatFontFamily;
        _syncingFontPicker = true;
        box.SelectedItem = _fontPickerEntries.FirstOrDefault(x => x.FontName == current);
        _syncingFontPicker = false;
    }

    /// <summary>
    /// Handles a user pick: a font entry sets the formatting family, and an action entry runs its
    /// flow.
    /// </summary>
    private void OnFontPickerSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncingFontPicker || Vm is not { } vm)
            return;

        if (sender is not ComboBox box || box.SelectedItem is not FontPickerEntry entry)
            return;

        // Plain font entries with blank names are ignored rather than written to the view model.
        if (!entry.IsAction)
        {
            if (!string.IsNullOrWhiteSpace(entry.FontName))
                vm.FormatFontFamily = entry.FontName;
            return;
        }

        if (entry.Action == FontPickerActionKind.LocalFont)
            OnLocalFontClick(this, new RoutedEventArgs());
        else
            OnImportFontClick(this, new RoutedEventArgs());

        // After an action runs, the selection goes back to the current font so the action entry
        // does not stay shown as chosen.
        SyncFontPickerSelection();
    }

    /// <summary>
    /// Assigns the assistant's delegates so it can reach pickers, the document, the undo stack and
    /// the busy bar without referencing the view.
    /// </summary>
    private void WireAssistant()
    {
        if (Vm is not { } vm) return;
        var assistant = vm.Assistant;
        assistant.FilePicker = PickRequirementFilesAsync;
        assistant.ImagePicker = PickTemplatePhotoAsync;

        // 剪贴板文件粘贴：当前位于「样式」页（标签元素类标签）时兜底切到「AI 辅助」页再收下文件。
        PlatformFilePicker.RegisterPasteHandler(pf => { vm.ShowAssistantTab(); assistant.Attach(pf); return Task.CompletedTask; });
        PlatformFilePicker.PasteWithoutFileHandler = () => { vm.ShowAssistantTab(); assistant.ReportPasteHadNoFile(); };

        assistant.CaptureLdproj = () =>
        {
            // A null result tells the assistant that the document could not be captured. The
            // reason goes to the status text. A design without elements is blank.
            try { return vm.Documents.Any(vm.DocumentHasAnyElements) ? DocumentStore.ToJson(vm.CaptureDocumentFile()) : string.Empty; }
            catch (Exception ex) { vm.StatusText = $"读取当前文档失败：{Core.Integration.UserFacingError.Describe(ex)}"; return null; }
        };
        assistant.CaptureSelection = vm.GetSelectedElementIndex;
        assistant.CaptureActiveTemplate = vm.GetActiveTemplateIndex;
        // A failure is reported three ways: in the status text, on the console with its stack
        // trace, and back to the assistant through ReportApplyFailed.
        assistant.ApplyLdproj = (json, message) =>
        {
            try { ApplyLdprojJson(json, message); }
            catch (Exception ex)
            {
                // 把真实失败原因亮给用户（之前静默清流，用户只看到「状态结束」或「没有更改」）。
                var detail = Core.Integration.UserFacingError.Describe(ex);
                vm.StatusText = $"应用 AI 结果失败：{detail}";
                Console.WriteLine($"[ai-apply] 应用失败：{ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}");
                assistant.ReportApplyFailed(detail);
            }
        };
        assistant.UndoDepthProvider = () => vm.UndoStack.Depth;
        assistant.UndoStepsProvider = steps =>
        {
            bool any = false;
            // Undoes at most `steps` times and stops early when the stack is empty. For example,
            // steps 3 with 2 entries gives 2 undos and returns true, while steps 0 returns false.
            for (int i = 0; i < steps && vm.UndoStack.CanUndo; i++) { vm.UndoStack.Undo(); any = true; }
            return any;
        };
        assistant.RedoStepsProvider = steps =>
        {
            bool any = false;
            // Mirrors the undo loop for redo: at most `steps` redos, and true only if at least one
            // ran.
            for (int i = 0; i < steps && vm.UndoStack.CanRedo; i++) { vm.UndoStack.Redo(); any = true; }
            return any;
        };
        // The scroll is posted so it runs after the new message has been laid out; setting Y to
        // the extent height moves the view to the end.
        assistant.Messages.CollectionChanged += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (this.FindControl<ScrollViewer>("AssistantBody") is { } sv)
                    sv.Offset = new Vector(sv.Offset.X, Math.Max(0, sv.Extent.Height));
            });
        // 键盘挡问题：忙碌时显示浮在底栏上方的提示条，并收起输入键盘。
        // Android 键盘落定没有 Avalonia LayoutUpdated（IME inset 变化不触发 layout 信号），仅靠 IsBusy 转换点算锚点会拿到旧的 AssistantInputArea.Bounds，导致提示条停在键盘盖住的假位置。
        // 修：IsBusy 转 true 后的下一个 Loaded 优先级节拍再算一次坐标，此时键盘已经动到最终高度，TranslatePoint 拿到的是终值。
        assistant.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(AssistantViewModel.IsBusy)) return;
            UpdateBusyBar(assistant.IsBusy);
            DismissAssistantInputKeyboard();
        };
        // Bounds 兜底（键盘到位晚时再次刷新）：订阅输入区 Bounds 变化，
        // 只有在仍处于 IsBusy 时才重算提示条坐标，避免空闲时被 move/scroll 误推。
        if (this.FindControl<Border>("AssistantInputArea") is { } inputArea)
        {
            inputArea.PropertyChanged += (_, e) =>
            {
                if (e.Property != Visual.BoundsProperty) return;
                if (DataContext is MainViewModel vmm && vmm.Assistant is { } a && a.IsBusy)
                    UpdateBusyBar(true);
            };
        }
        // 删数据表走圆角对话框——原生 MessageBox 在 Android 上是方角蒙板难看；改用全局统一的 ConfirmDialogControl。
        vm.ConfirmRemoveVariableSet = ConfirmRemoveVariableSetAsync;
    }

    /// <summary>
    /// Moving focus to the canvas scroll takes focus from the text input. The keyboard is dismissed
    /// immediately and again at Loaded priority to catch a keyboard that is still opening.
    /// </summary>
    private void DismissAssistantInputKeyboard()
    {
        _canvasScroll?.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        Hosting.ServiceLocator.TryGetService<IDismissKeyboard>()?.Dismiss();
        Avalonia.Threading.Dispatcher.UIThread.Post(static () =>
            Hosting.ServiceLocator.TryGetService<IDismissKeyboard>()?.Dismiss(),
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>忙碌提示条的键盘免疫显示：显示逻辑在 <see cref="Core.Integration.BusyBarOverlay"/> 里，View 只负责算锚点（输入栏坐标）。
    /// IsBusy=true 时锚点从输入区位置翻出来传过去，叠加层浮在它正上方。</summary>
    private void UpdateBusyBar(bool busy)
    {
        // Without a registered overlay toggle the busy bar does nothing.
        if (Core.Integration.BusyBarOverlay.Toggle is not { } toggle) return;
        if (!busy) { toggle(false, null); return; }
        // 空闲→忙碌转换点后，下一个 Loaded 优先级节拍键盘已经稳定，TranslatePoint 拿到的才是最终锚点。
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // IsBusy is checked again because the work may have finished before this posted
            // callback runs.
            if (DataContext is not MainViewModel vmm || vmm.Assistant is not { IsBusy: true }) return;
            toggle(true, ComputeBusyBarAnchor());
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The anchor is the input area's top-left corner in this view's coordinates plus its width. It
    /// is null when the area is hidden or cannot be translated.
    /// </summary>
    private Core.Integration.BusyBarOverlay.Anchor? ComputeBusyBarAnchor()
    {
        if (this.FindControl<Border>("AssistantInputArea") is not { } inputArea || !inputArea.IsEffectivelyVisible)
            return null;
        if (inputArea.TranslatePoint(default, this) is not { } local)
            return null;
        return new Core.Integration.BusyBarOverlay.Anchor(local.X, local.Y, Math.Max(0, inputArea.Bounds.Width), 3);
    }

    /// <summary>
    /// Returns true only when the dialog gives back a non-default result; with no popup host it
    /// returns false without asking.
    /// </summary>
    private async Task<bool> ConfirmRemoveVariableSetAsync(string name)
    {
        var dialog = new ConfirmDialogControl(
            "删除数据表",
            $"确定要删除数据表「{name}」吗？它里面的字段与全部记录会一起删除，画布上绑定这些字段的元素会变成空值。",
            null,
            Loc.T("Ui:Delete"));
        if (PopupHost is not { } host) return false;
        var result = await dialog.ShowAsync(host);
        return result != default;
    }

    // ── 外部需求文件选择（跨平台） ───────────────────────────────
    private Task<PickedFile?> PickTemplatePhotoAsync() => PickSingleFileAsync(new(
        Title: "选择标签照片",
        Patterns: ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp"],
        AllowMultiple: false));

    /// <summary>
    /// The assistant's allowed patterns take priority; when it lists none, the platform's default
    /// requirement patterns are used. No view model yields an empty list.
    /// </summary>
    private async Task<IReadOnlyList<PickedFile>> PickRequirementFilesAsync()
    {
        if (Vm is not { } vm) return [];
        var patterns = vm.Assistant.AllowedPatterns.Count > 0
            ? vm.Assistant.AllowedPatterns.ToArray()
            : PlatformFilePicker.DefaultRequirementPatterns.ToArray();
        return await PickManyFilesAsync(new(
            Title: "选择需求文档（可多选）",
            Patterns: patterns,
            AllowMultiple: true));
    }

    // 选择文件（跨平台 FilePicker）
    private Task<IReadOnlyList<PickedFile>> PickManyFilesAsync(FilePickRequest request) =>
        StorageFilePicker.PickManyAsync(this, request);

    private Task<PickedFile?> PickSingleFileAsync(FilePickRequest request) =>
        StorageFilePicker.PickSingleAsync(this, request);

    /// <summary>订阅选中元素的 SelectionFrame 变化，用于把选择框外扩/边距设置实时反映到叠加层描边上。
    /// 之所以不直接订阅 ViewModel 而下到 element：选中切换时旧订阅要撤掉，否则会泄漏。</summary>
    private void WatchSelectionFrame()
    {
        // The handler leaves the previously selected element before the new one is watched.
        if (_frameWatch != null)
            _frameWatch.PropertyChanged -= OnWatchedFrameChanged;
        _frameWatch = _subscribedVm?.SelectedElement;
        if (_frameWatch != null)
            _frameWatch.PropertyChanged += OnWatchedFrameChanged;
    }

    private void OnWatchedFrameChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the outset and margin properties restroke the overlay; other element changes are
        // ignored here.
        if (e.PropertyName == nameof(ElementBase.SelectionFrameOutset)
            || e.PropertyName == nameof(ElementBase.SelectionFrameMargin))
            ApplyOverlayStroke();
    }

    private void SyncPanelExpansion()
    {
        var el = Vm?.SelectedElement;
        // The method returns early while the selection is unchanged, so panels the user opened or
        // closed keep their state until another element is selected.
        if (ReferenceEquals(el, _panelSyncElement)) return;
        _panelSyncElement = el;
        var panels = new[]
        {
            this.FindControl<ExpansionPanel>("PanelBarcode"), this.FindControl<ExpansionPanel>("PanelLine"),
            this.FindControl<ExpansionPanel>("PanelIcon"), this.FindControl<ExpansionPanel>("PanelSerial"),
        };
        // Each element type maps to its panel by array position; any other type, or no selection,
        // gives no target.
        var target = el switch
        {
            BarcodeElement => panels[0],
            LineElement => panels[1],
            IconSymbolElement => panels[2],
            SerialElement => panels[3],
            _ => null,
        };
        // The target panel is expanded and every other panel is collapsed; with no target, all of
        // them collapse.
        foreach (var p in panels)
            if (p != null) p.IsExpanded = ReferenceEquals(p, target);
    }
}
