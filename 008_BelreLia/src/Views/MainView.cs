using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelreLia.Controls;
using BelreLia.ViewModels;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Maps the last error reported by the voice input to a localized assistant status. Inputs that
    /// do not implement the diagnostics interface give a null error, which shows the no-speech
    /// text.
    /// </summary>
    private void ShowAssistantVoiceFailure(BelreLia.Services.Voice.IVoiceInput voice)
    {
        var vm = Vm;
        if (vm == null)
            return;
        var diag = voice as BelreLia.Services.Voice.IVoiceInputDiagnostics;
        var err = diag?.LastError;
        if (string.IsNullOrWhiteSpace(err) || err is "no-speech" or "aborted")
        {
            // Only an empty, "no-speech" or "aborted" result on a platform tagged "iOS27" gets the
            // dedicated message. Any other error on that platform still goes through the switch
            // below.
            if (diag?.PlatformTag == "iOS27")
            {
                vm.Assistant.StatusText = BelreLia.Abp.Localization.Loc.T("AiVoiceSafariIOS27Bug");
                return;
            }
        }

        // Known error codes get their own text. Any other code is appended in full-width
        // parentheses, so an unexpected code "x" shows as the failed text followed by "（x）".
        vm.Assistant.StatusText = err switch
        {
            "not-allowed" or "service-not-allowed" => BelreLia.Abp.Localization.Loc.T("AiVoiceUnavailable"),
            "audio-capture" => BelreLia.Abp.Localization.Loc.T("AiVoiceNoMicrophone"),
            "network" => BelreLia.Abp.Localization.Loc.T("AiVoiceNetwork"),
            _ when string.IsNullOrWhiteSpace(err) || err == "no-speech" || err == "aborted" =>
                BelreLia.Abp.Localization.Loc.T("AiVoiceNoSpeech"),
            _ => BelreLia.Abp.Localization.Loc.T("AiVoiceFailed") + "（" + err + "）",
        };
    }

    private void StopAssistantVoice()
    {
        _voicePollTimer?.Stop();
        SetAssistantVoiceListening(false);
        var vm = Vm;
        // The earlier status is restored only while the listening text is still shown, so a
        // failure message set in the meantime is not overwritten.
        if (vm != null && vm.Assistant.StatusText == BelreLia.Abp.Localization.Loc.T("AiVoiceListening"))
            vm.Assistant.StatusText = _voiceStatusBefore ?? string.Empty;
    }

    private void SetAssistantVoiceListening(bool listening)
    {
        if (_voiceIcon != null)
            _voiceIcon.Kind = listening
                ? Material.Icons.MaterialIconKind.Stop
                : Material.Icons.MaterialIconKind.Microphone;
        if (_voiceButton == null)
            return;

        if (listening)
        {
            // The class is added only when absent, so repeated calls with true do not stack
            // entries.
            if (!_voiceButton.Classes.Contains("voice-recording"))
                _voiceButton.Classes.Add("voice-recording");
        }
        else
            _voiceButton.Classes.Remove("voice-recording");
    }

    private static string VoiceLanguage()
    {
        // Follows CurrentUICulture, not just the OS system language.
        var uiCulture = System.Globalization.CultureInfo.CurrentUICulture.Name;
        // zh-Hant must be tested before the plain "zh" prefix, or "zh-Hant-TW" would map to zh-CN.
        if (uiCulture.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)) return "zh-TW";
        if (uiCulture.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase)
            || uiCulture.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase)
            || uiCulture.StartsWith("zh-MO", StringComparison.OrdinalIgnoreCase)) return "zh-TW";
        if (uiCulture.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return "zh-CN";
        if (uiCulture.StartsWith("ja", StringComparison.OrdinalIgnoreCase)) return "ja-JP";
        if (uiCulture.StartsWith("ko", StringComparison.OrdinalIgnoreCase)) return "ko-KR";
        if (uiCulture.StartsWith("de", StringComparison.OrdinalIgnoreCase)) return "de-DE";
        if (uiCulture.StartsWith("vi", StringComparison.OrdinalIgnoreCase)) return "vi-VN";
        if (uiCulture.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return "en-US";
        // Other cultures pass through unchanged, so "fr-FR" stays "fr-FR".
        if (!string.IsNullOrEmpty(uiCulture)) return uiCulture;
        // The invariant culture has an empty name and falls back to zh-CN.
        return "zh-CN";
    }

    // Manual resize on the template bar drag handle. Snap matches the top bar
    // (`ShouldSnapOpen`): a slow drag settles on whichever stop is nearest;
    // a fast flick goes to the far stop in the direction of travel.
    private void OnTemplateBarResizePressed(object? sender, PointerPressedEventArgs e)
    {
        var vm = Vm;
        // In the wide layout the template bar is not resizable, so the press is ignored and no
        // drag state is set.
        if (vm == null || vm.IsWideLayout)
            return;
        _tplResizing = true;
        // Origin Y and origin height are captured so each move is measured relative to the press,
        // not to the previous move.
        _tplResizeOriginY = e.GetPosition(this).Y;
        _tplResizeOriginHeight = Vm!.TemplateBarHeight;
        // The fling tracker restarts at the press point so velocity from an earlier drag cannot
        // leak into this one. The bar grows as the pointer moves down, so no flip.
        _tplFling.Reset(_tplResizeOriginY, false);
        // snap-target preview on the drag arrows (same rule as top bar)
        SetGripPreview(_templateBarGripLine, false);
        Vm!.CancelPaneSnapAnimations();
        // Capturing the pointer keeps move and release events arriving even when the finger leaves
        // the small handle.
        e.Pointer.Capture(sender as IInputElement);
        e.Handled = true;
    }

    private void OnTemplateBarResizeMoved(object? sender, PointerEventArgs e)
    {
        if (!_tplResizing || Vm == null)
            return;
        var delta = e.GetPosition(this).Y - _tplResizeOriginY;
        // Height stays within the two stops 0..80. From an origin of 80, a drag of -30 gives 50,
        // and a drag of +40 stays at 80.
        var h = Math.Clamp(_tplResizeOriginHeight + delta, 0, 80);
        _tplFling.Sample(e.GetPosition(this).Y);
        Vm.TemplateBarHeight = h;
        // During the drag any height above zero counts as open.
        Vm.IsTemplateBarOpen = h > 0;
        // The grip previews the stop that a release at this point would snap to.
        SetGripPreview(_templateBarGripLine, WillSnapOpenByTravel(_tplResizeOriginHeight, h, 80));
        e.Handled = true;
    }

    private void OnTemplateBarResizeReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_tplResizing || Vm == null)
            return;
        _tplResizing = false;
        e.Pointer.Capture(null);
        // template bar has only open/closed (max 80), same rules as the top bar.
        SetGripPreview(_templateBarGripLine, false);
        // Velocity from the fling tracker can override the nearest-stop choice, matching the top
        // bar's snap rule.
        var open = ShouldSnapOpen(_tplFling, e.GetPosition(this).Y, _tplResizeOriginHeight, Vm.TemplateBarHeight, 80);
        Vm.IsTemplateBarOpen = open;
        Vm!.SnapTemplateBarHeightAsync(open ? 80 : 0);
        e.Handled = true;
    }

    // Quick panel toggles.
    private void OnQuickPaletteClick(object? sender, RoutedEventArgs e) =>
        ToggleQuickPanel(MainViewModel.QuickPanelKind.ElementPalette, sender);
    private void OnQuickElementListClick(object? sender, RoutedEventArgs e) =>
        ToggleQuickPanel(MainViewModel.QuickPanelKind.ElementList, sender);
    // 属性面板「更换图标」：下一次点选的图标替换已选图标。
    private void OnChangeIconClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) vm.IconPaletteReplacesSelection = true;
        OnQuickPaletteClick(sender, e);
    }

    // Data Source opens its overlay directly, no intermediate panel.
    private void OnQuickDataClick(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        // Any open quick panel is cleared first, so the overlay never appears alongside a floating
        // panel.
        if (vm != null) vm.QuickPanel = MainViewModel.QuickPanelKind.None;
        ShowDataSourceOverlay();
    }

    private void OnQuickPropsClick(object? sender, RoutedEventArgs e) =>
        ToggleQuickPanel(MainViewModel.QuickPanelKind.ElementProps, sender);

    private void ToggleQuickPanel(MainViewModel.QuickPanelKind kind, object? sender)
    {
        var vm = Vm;
        if (vm == null) return;
        // Clicking the trigger of the panel already open closes it. Clicking another trigger
        // switches the panel.
        vm.QuickPanel = vm.QuickPanel == kind ? MainViewModel.QuickPanelKind.None : kind;
        SyncQuickPanelPlacement(sender as Control);
    }

    private void CloseQuickPanel()
    {
        // This is a no-op when nothing is open, so Escape or outside clicks do not re-run
        // placement.
        if (Vm == null || Vm.QuickPanel == MainViewModel.QuickPanelKind.None) return;
        Vm.QuickPanel = MainViewModel.QuickPanelKind.None;
        SyncQuickPanelPlacement(null);
    }

    // Escape closes an open quick panel. Bubble handler on the root — an
    // editor's own key handling runs first, we just close the panel after.
    private void OnQuickPanelKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (Vm?.QuickPanel == MainViewModel.QuickPanelKind.None) return;
        if (Vm is { IsCanvasInlineEditing: true } or { IsCellEditing: true }) return; // an in-place editor owns the key
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox) return; // text input keeps its keyboard
        // The key is marked handled so it stops bubbling past the root once it has closed the
        // panel.
        e.Handled = true;
        CloseQuickPanel();
    }

    // Swap the format toolbar and the toolbox dock with a slide/fade
    // animation, driven per render frame.
    private void SyncToolbarSwap()
    {
        var wantPalette = Vm?.IsQuickPaletteOpen == true;
        // Only a change in palette state starts an animation. Repeated calls with the same state
        // return here.
        if (wantPalette == _paletteRowWasVisible) return;
        _paletteRowWasVisible = wantPalette;
        var direction = wantPalette ? -1 : 1;    // palette opens: slide in from above; closes: from below
        // The row becoming visible is the one animated: the toolbox dock when the palette opens,
        // the format toolbar when it closes.
        var row = wantPalette ? _toolboxDockRow : _formatToolbarBar;
        if (row == null) return;
        if (row.IsVisible)
            AnimateToolbarSwap(row, direction);
        else
            OnNextFrame(() => AnimateToolbarSwap(row, direction)); // wait until the row is shown
    }

    // Runs the action on the next render frame; without a top level it is
    // posted to the UI thread at render priority.
    private void OnNextFrame(Action action)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top != null)
            top.RequestAnimationFrame(_ => action());
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(action, Avalonia.Threading.DispatcherPriority.Render);
    }

    private void AnimateToolbarSwap(Avalonia.Controls.Border row, int direction)
    {
        if (row == null || !row.IsVisible) return; // row not shown — nothing to animate
        // The row needs a TranslateTransform already in place. Without one, the swap happens with
        // no animation.
        if (row.RenderTransform is not Avalonia.Media.TranslateTransform tr) return;
        var top = TopLevel.GetTopLevel(this);
        // With no top level there are no animation frames, so the row is put straight at rest and
        // fully opaque.
        if (top == null) { tr.Y = 0; row.Opacity = 1; return; }
        // The row starts 12px off rest: -12 (above) when the palette opens and +12 (below) when it
        // closes.
        var start = direction * ToolbarSwapSlideDistance;
        tr.Y = start; row.Opacity = 0;
        TimeSpan? t0 = null;
        top.RequestAnimationFrame(OnFrame);
        void OnFrame(TimeSpan time)
        {
            // The first frame's timestamp becomes the origin, so progress starts at 0 whatever the
            // frame clock reads.
            t0 ??= time;
            // Halfway through the duration p is 0.5, giving Y = -6 for a -12 start and opacity
            // 0.5.
            var p = Math.Min(1.0, (time - t0.Value).TotalMilliseconds / ToolbarSwapDurationMs);
            tr.Y = start * (1 - p);    // slide back to rest
            row.Opacity = p;           // fade in
            // Frame requests stop once p reaches 1, so the loop ends at rest.
            if (p < 1.0) top.RequestAnimationFrame(OnFrame);
        }
    }

    private bool IsInsideQuickPanel(Visual control)
    {
        // Walks up the visual tree. A control counts as inside if it or any ancestor is the card,
        // the layer, the toolbox dock or one of the trigger buttons.
        for (Visual? current = control; current != null; current = current.GetVisualParent())
        {
            if (ReferenceEquals(current, _quickPanelCard) || ReferenceEquals(current, _quickPanelLayer))
                return true;
            if (ReferenceEquals(current, _toolboxDockRow))
                return true; // clicks on the toolbox dock belong to the panel
            if (current is Button b && _quickPanelButtons.Contains(b))
                return true;
        }
        return false;
    }

    /// <summary>Position the floating quick panel next to its own trigger button.</summary>
    private void SyncQuickPanelPlacement(Control? anchor, bool recalibrate = true)
    {
        var layer = _quickPanelLayer;
        var card = _quickPanelCard;
        if (layer == null || card == null)
            return;

        var kind = Vm?.QuickPanel ?? MainViewModel.QuickPanelKind.None;
        var open = kind is MainViewModel.QuickPanelKind.ElementPalette
            or MainViewModel.QuickPanelKind.ElementList
            or MainViewModel.QuickPanelKind.ElementProps;
        // When closed, the layer is hidden and the card is parked far off-screen, and the stored
        // anchor is dropped.
        layer.IsVisible = open;
        if (!open)
        {
            Canvas.SetLeft(card, -10000);
            Canvas.SetTop(card, -10000);
            _quickPanelAnchor = null;
            return;
        }
        // A null anchor reuses the last trigger, which lets recalibration and resizes re-place the
        // panel without knowing the button.
        if (anchor != null)
            _quickPanelAnchor = anchor;

        // Bounds are zero before the first layout pass, so measured or fallback sizes stand in.
        // The card falls back to 304.
        var layerWidth = layer.Bounds.Width > 0 ? layer.Bounds.Width : Bounds.Width;
        var cardWidth = card.Bounds.Width > 0 ? card.Bounds.Width : card.DesiredSize.Width;
        if (cardWidth <= 0)
            cardWidth = 304;

        var anchorLeft = _quickPanelAnchor?.TranslatePoint(new Point(0, 0), layer)?.X ?? 0;
        var propsOverFullWidthPane = (Vm?.IsPhoneFormatBar ?? false)
            && kind == MainViewModel.QuickPanelKind.ElementProps;
        if (propsOverFullWidthPane)
        {
            // Props keeps a sheet of at most 304px over the full-width phone
            // panes, clamped inside the layer.
            cardWidth = Math.Min(304, Math.Max(0, layerWidth - 16));
            card.Width = cardWidth;
            // The card stays inside the layer. With a layer of 400 and a card of 304, the left
            // edge is clamped to 0..96.
            anchorLeft = Math.Clamp(anchorLeft, 0, Math.Max(0, layerWidth - cardWidth));
        }
        else if (Vm?.IsPhoneFormatBar ?? false)
        {
            // Other phone panels span the full layer width.
            cardWidth = layerWidth;
            card.Width = layerWidth;
            anchorLeft = 0;
        }
        else
        {
            anchorLeft = Math.Clamp(anchorLeft, 0, Math.Max(0, layerWidth - cardWidth));
        }

        var top = 2.0;
        var statusBar = this.FindControl<Border>("StatusBar");
        var statusTop = statusBar?.TranslatePoint(new Point(0, 0), layer)?.Y;
        var anchorTop = _quickPanelAnchor?.TranslatePoint(new Point(0, 0), layer)?.Y;
        // A trigger at or below the status bar top (1px tolerance), or at the layer bottom when
        // there is no status bar, makes the panel open upward.
        var anchoredBelowStatusBar = anchorTop is { } at
            && (statusTop is { } st
                ? at >= st - 1
                : at >= layer.Bounds.Height - 1);
        if (anchoredBelowStatusBar)
        {
            var cardHeight = card.Bounds.Height > 0 ? card.Bounds.Height : card.DesiredSize.Height;
            if (cardHeight <= 0)
                cardHeight = 560;
            var bottom = statusTop ?? layer.Bounds.Height;
            cardHeight = Math.Min(cardHeight, Math.Max(160, bottom - 4));
            // The card's bottom edge sits on the status bar top, or on the layer bottom.
            top = bottom - cardHeight;
        }
        else if ((Vm?.IsPhoneFormatBar ?? false) && !propsOverFullWidthPane)
        {
            // Phone panels open just below the category tabs bar.
            var tabs = this.FindControl<Border>("PhoneCategoryTabsBar");
            if (tabs != null)
            {
                var below = tabs.TranslatePoint(new Point(0, tabs.Bounds.Height), layer);
                if (below is { } b) top = b.Y;
            }
        }
        else if (_quickPanelAnchor != null
            && _quickPanelAnchor.TranslatePoint(new Point(0, _quickPanelAnchor.Bounds.Height), layer) is { } panelTop)
        {
            // Default placement is 2px below the trigger. Without an anchor, top stays at 2.
            top = panelTop.Y + 2;
        }

        Canvas.SetLeft(card, anchorLeft);
        Canvas.SetTop(card, top);

        // Cap the height so the content stays reachable above the soft
        // keyboard or the status bar.
        var keyboard = Vm?.SoftKeyboardHeight ?? 0;
        var bottomCap = 560.0;
        if (keyboard > 0)
        {
            // With a layer of 800, top 100 and a keyboard of 300, 400px remain, so the cap is 392
            // (then clamped).
            var availableBottom = layer.Bounds.Height - Math.Max(0, top) - keyboard;
            bottomCap = Math.Clamp(availableBottom - 8, 160, 560);
        }
        else if (anchoredBelowStatusBar && statusTop is { } sb)
        {
            // The sheet ends just above the status bar.
            bottomCap = Math.Clamp(sb - 4, 160, 560);
        }
        card.MaxHeight = bottomCap;

        // The rescheduled call passes false, so each open triggers at most one extra placement
        // rather than an endless chain of layout subscriptions.
        if (recalibrate)
            ScheduleQuickPanelRecalibration();
    }

    /// <summary>The toolbar button's measured position settles a little after
    /// opening — re-place the panel after the next layout pass so it lands at
    /// the button without requiring a pane re-layout.</summary>
    private void ScheduleQuickPanelRecalibration()
    {
        var layer = _quickPanelLayer;
        if (layer == null) return;
        void handler(object? sender, EventArgs e)
        {
            // The handler unsubscribes before re-placing so it runs for a single layout pass.
            layer.LayoutUpdated -= handler;
            SyncQuickPanelPlacement(_quickPanelAnchor, recalibrate: false);
        }
        layer.LayoutUpdated += handler;
    }

    // Bottom hard stop of the template section = measured StatusBar height.
    private void OnStatusBarSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        Vm?.SetStatusBarHeight(e.NewSize.Height);
    }

    private void SyncNarrowClass()
    {
        if (Vm is { IsWideLayout: false }) Classes.Add("narrow");
        else Classes.Remove("narrow");
        // phone = full-width panes.
        if (Vm is { IsPhoneFullWidthPane: true }) Classes.Add("phone");
        else Classes.Remove("phone");

        // Desktop vs. native mobile app styling.
        if (!OperatingSystem.IsAndroid() && !OperatingSystem.IsIOS())
        {
            Classes.Add("pc-ui");
            Classes.Remove("native-app");
        }
        else
        {
            Classes.Remove("pc-ui");
            Classes.Add("native-app");
        }

        if (Vm is { IsCompactLandscape: true }) Classes.Add("landscape");
        else Classes.Remove("landscape");

        // Posted so the fades are updated after the layout change has settled.
        Avalonia.Threading.Dispatcher.UIThread.Post(UpdateAppBarMenuFade, Avalonia.Threading.DispatcherPriority.Background);
        Avalonia.Threading.Dispatcher.UIThread.Post(UpdateFormatToolbarFade, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void OnAppBarMenuScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        UpdateAppBarMenuFade();
    }

    private void OnAppBarMenuSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateAppBarMenuFade();
    }

    private void UpdateAppBarMenuFade()
    {
        var fade = this.FindControl<Border>("AppBarMenuFade");
        if (fade == null)
            return;

        if (Vm is not { IsWideLayout: false })
        {
            fade.IsVisible = false;
            return;
        }

        var scroll = this.FindControl<ScrollViewer>("AppBarMenuScroll");
        if (scroll == null)
            return;

        var viewport = scroll.Viewport.Width > 0 ? scroll.Viewport.Width : scroll.Bounds.Width;
        if (viewport <= 0)
        {
            fade.IsVisible = false;
            return;
        }

        // Width still hidden to the right. The 1px threshold ignores rounding at the scroll end.
        var maxOffset = scroll.Extent.Width - scroll.Offset.X - viewport;
        var hasHiddenRight = maxOffset > 1;
        fade.IsVisible = hasHiddenRight;
    }

    private void OnFormatToolbarScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        UpdateFormatToolbarFade();
    }

    private void OnFormatToolbarEdgeRight(object? sender, RoutedEventArgs e)
    {
        ScrollFormatToolbarBy(1);
    }

    private void OnFormatToolbarEdgeLeft(object? sender, RoutedEventArgs e)
    {
        ScrollFormatToolbarBy(-1);
    }

    private void ScrollFormatToolbarBy(int direction)
    {
        var scroll = this.FindControl<ScrollViewer>("FormatToolbarScroll");
        if (scroll == null)
            return;

        var viewport = scroll.Viewport.Width > 0 ? scroll.Viewport.Width : scroll.Bounds.Width;
        if (viewport <= 0)
            return;

        // The maximum offset is zero when the content is narrower than the viewport.
        var maxOffset = Math.Max(0, scroll.Extent.Width - viewport);
        // Each edge tap pages by 70% of the viewport, so a 300px viewport moves 210px, clamped to
        // the scrollable range.
        var target = scroll.Offset.X + direction * viewport * 0.7;
        scroll.Offset = new Avalonia.Vector(Math.Clamp(target, 0, maxOffset), scroll.Offset.Y);
    }

    private void OnFormatToolbarSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdatePhoneToolbarTiles();
        UpdateFormatToolbarFade();
    }

    private void SyncAppBarQuickActionsPlacement()
    {
        UpdateAppBarQuickActionsHostPlacement();
        SyncPhoneTabsAndToolbarSwap();
        UpdatePhoneToolbarTiles();
        UpdateAppBarQuickActionsAlignment();
    }

    private void UpdateAppBarQuickActionsHostPlacement()
    {
        if (_quickActionsRow == null || _appBarQuickActionsHost == null)
            return;

        var toolbar = this.FindControl<WrapPanel>("FormatToolbar");
        if (toolbar == null)
            return;

        // Move the font properties group to the front of the format actions
        // row; the quick actions row moves into the app bar host once.

        if (_fontPropsGroup != null && _formatActionsRow != null
            && !ReferenceEquals(_fontPropsGroup.Parent, _formatActionsRow))
        {
            // The group is moved only when its current parent is a WrapPanel. Any other parent
            // leaves it where it is.
            if (_fontPropsGroup.Parent is WrapPanel screen)
            {
                screen.Children.Remove(_fontPropsGroup);
                _formatActionsRow.Children.Insert(0, _fontPropsGroup);
            }
        }

        // The quick actions row moves into the app bar host only once, guarded by this flag.
        if (_quickActionsInAppBar)
            return;

        // A control has a single parent, so the row is detached from the toolbar before it becomes
        // the host's content.
        toolbar.Children.Remove(_quickActionsRow);
        _appBarQuickActionsHost.Content = _quickActionsRow;
        _quickActionsInAppBar = true;
    }

    private void SyncPhoneTabsAndToolbarSwap()
    {
        if (_formatActionsRow == null || _appBarFormatActionsHost == null
            || _formatToolbarPageTabsHost == null || _appBarMenuStack == null
            || _categoryTabsHost == null)
        {
            return;
        }

        var toolbar = this.FindControl<WrapPanel>("FormatToolbar");
        if (toolbar == null)
            return;

        var phone = Vm?.IsPhoneFormatBar ?? false;
        // Font group placement runs on every call, before the one-time swap guard, so it follows
        // later phone/desktop switches.
        SyncFontGroupPlacement(phone);

        if (_tabsToolbarSwapped)
            return;

        // Move the category tabs out of the scrolling AppBar menu stack
        // and dock them permanently just above the format action toolbar.
        _appBarMenuStack.Children.Remove(_categoryTabsHost);
        _formatToolbarPageTabsHost.Content = _categoryTabsHost;

        // The action row may have been detached from the toolbar; put it
        // back right after the quick actions row, or first.
        if (!toolbar.Children.Contains(_formatActionsRow))
        {
            var quickIndex = _quickActionsRow == null
                ? -1
                : toolbar.Children.IndexOf(_quickActionsRow);
            // If the quick actions row is at index 2, the action row goes to index 3. Without the
            // quick actions row, it goes first.
            toolbar.Children.Insert(quickIndex >= 0 ? quickIndex + 1 : 0, _formatActionsRow);
        }

        // The app bar no longer hosts the format actions.
        _appBarFormatActionsHost.Content = null;
        _tabsToolbarSwapped = true;
    }

    private void SyncFontGroupPlacement(bool phone)
    {
        if (_fontGroupButton == null || _quickActionsRow == null)
            return;

        if (phone)
        {
            // Phone: the font group button goes into the format actions row,
            // after its first item.
            if (_formatActionsRow == null)
                return;

            if (ReferenceEquals(_fontGroupButton.Parent, _formatActionsRow))
                return;

            if (ReferenceEquals(_fontGroupButton.Parent, _quickActionsRow))
            {
                // The index in the quick actions row is recorded before the button is removed from
                // it.
                _fontGroupOriginalIndex = _quickActionsRow.Children.IndexOf(_fontGroupButton);
                _quickActionsRow.Children.Remove(_fontGroupButton);
            }
            // The button goes after the row's first item, or first when the row is empty.
            var insert = _formatActionsRow.Children.Count > 0 ? 1 : 0;
            _formatActionsRow.Children.Insert(insert, _fontGroupButton);
            return;
        }

        // Restore the font group button next to the font properties group.
        if (_formatActionsRow == null)
            return;

        if (ReferenceEquals(_fontGroupButton.Parent, _formatActionsRow))
            return;

        // The button is detached from whichever WrapPanel holds it before it is re-inserted.
        if (_fontGroupButton.Parent is WrapPanel osg)
            osg.Children.Remove(_fontGroupButton);

        var anchor = _fontPropsGroup == null
            ? -1
            : _formatActionsRow.Children.IndexOf(_fontPropsGroup);
        // With the font properties group at index 0, the button lands at 1. Without that group, it
        // goes first.
        var insertIndex = anchor >= 0 ? anchor + 1 : 0;
        _formatActionsRow.Children.Insert(insertIndex, _fontGroupButton);
    }

    private void OnAppBarQuickActionsSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateAppBarQuickActionsAlignment();
    }

    private void OnAppBarQuickActionsScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        UpdateAppBarQuickActionsAlignment();
    }

    private void UpdateAppBarQuickActionsAlignment()
    {
        if (_quickActionsRow == null || _appBarQuickActionsHost == null)
            return;

        // The row is left-aligned on every size or scroll change.
        _quickActionsRow.HorizontalAlignment = HorizontalAlignment.Left;
    }
}
