/*
 * Handles pointer-driven resizing of the toolbox and properties panes, plus a set of related view
 * chores: centering the paper in the canvas scroller, keeping edited fields above the soft
 * keyboard, routing the system back request, and push-to-talk voice input for the assistant box. A
 * resize gesture starts in OnPaneResizePressed or, on a phone, in BeginPropertiesDragFromBlank. It
 * then streams through OnPaneResizeMoved and ends in OnPaneResizeReleased. All three share the
 * _paneResize* fields and the _paneFling sampler, so a press must always set that state before
 * moves and the release read it. Voice input is a hold on the button, then a DispatcherTimer poll
 * that copies recognized text into the input and submits it once listening stops.
 */
using System;
using BelreLia.Controls;
using BelreLia.Core.Integration;
using BelreLia.Services.Voice;
using BelreLia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using SkiaSharp;
using BelreLia.Abp.Localization;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Centers the paper inside the canvas scroller one step per dispatcher pass. It reposts itself
    /// through RetryCenter until the paper sits within 2 px of centered or 60 attempts have run.
    /// Either way it ends by calling RefitIfViewportChanged. A zero-sized paper returns without
    /// reposting and leaves _pendingCenter set.
    /// </summary>
    private void ApplyPendingCenter()
    {
        if (!_pendingCenter || _canvasScroll is null || _paper is null || Vm is null)
        {
            return;
        }

        // While the pane is auto-opening, the viewport is still changing, so the pending center is
        // dropped instead of chasing a moving target.
        if (Vm.IsPaneAutoOpening)
        {
            _pendingCenter = false;
            return;
        }

        _centerAttempts++;
        if (_centerAttempts > 60)
        {
            _pendingCenter = false;
            RefitIfViewportChanged();
            return;
        }

        // An unset (NaN) Width or Height means the paper is auto-sized, so its laid-out Bounds are
        // used instead.
        var paperW = double.IsNaN(_paper.Width) ? _paper.Bounds.Width : _paper.Width;
        var paperH = double.IsNaN(_paper.Height) ? _paper.Bounds.Height : _paper.Height;
        if (paperW <= 0 || paperH <= 0)
        {
            return;
        }

        var viewport = _canvasScroll.Viewport;
        // A zero viewport means layout has not run yet; retry on a later pass rather than
        // centering against nothing.
        if (viewport.Width <= 0 || viewport.Height <= 0)
        {
            RetryCenter();
            return;
        }

        var paperTopLeft = _paper.TranslatePoint(new Point(0, 0), _canvasScroll);
        var paperBottomRight = _paper.TranslatePoint(new Point(paperW, paperH), _canvasScroll);
        if (paperTopLeft is null || paperBottomRight is null)
        {
            RetryCenter();
            return;
        }

        var rawW = paperBottomRight.Value.X - paperTopLeft.Value.X;
        var rawH = paperBottomRight.Value.Y - paperTopLeft.Value.Y;
        // The pad is the margin on each side once the paper is centered, and desiredRawX is how
        // far the offset must move. Example: viewport 800 wide, paper 600 wide drawn at x = 150,
        // so padX = 100 and the offset grows by 50, moving the paper to x = 100.
        var padX = (viewport.Width - rawW) / 2;
        var padY = (viewport.Height - rawH) / 2;
        var desiredRawX = paperTopLeft.Value.X - padX;
        var desiredRawY = paperTopLeft.Value.Y - padY;

        const double minShift = 2;
        // Shifts under 2 px on both axes count as centered. This ends the retry loop, which would
        // otherwise keep reposting over sub-pixel rounding.
        if (Math.Abs(desiredRawX) < minShift && Math.Abs(desiredRawY) < minShift)
        {
            _pendingCenter = false;
            RefitIfViewportChanged();
            return;
        }

        var current = _canvasScroll.Offset;
        // Offsets are clamped at 0, so a paper smaller than the viewport near the origin cannot be
        // pulled past the top-left edge. The following retry then sees the same remainder until
        // the attempt cap ends it.
        _canvasScroll.Offset = new Vector(
            Math.Max(0, current.X + desiredRawX),
            Math.Max(0, current.Y + desiredRawY));
        UpdateCanvasOverlay(_lastMouse);
        RetryCenter();
    }

    /// <summary>
    /// Picks the grip line that belongs to the gesture in progress: the toolbox grip, the phone
    /// drawer's bottom grip in vertical mode, or the side properties grip.
    /// </summary>
    private Border? ActiveGripLine => _paneResizeToolbox
        ? _toolboxGripLine
        : (_paneResizeVertical ? _propertiesBottomGripLine : _propertiesGripLine);

    private static void SetGripPreview(Border? grip, bool willOpen)
    {
        if (grip is null)
        {
            return;
        }

        // Assignment is skipped when the same brush is already set, so the many calls from pointer
        // moves do not reassign the background on every sample.
        var brush = willOpen ? GripWillOpenBrush : GripIdleBrush;
        if (!ReferenceEquals(grip.Background, brush))
        {
            grip.Background = brush;
        }
    }

    /// <summary>
    /// A fling of magnitude 0.25 or more, measured at the release's pointer position, decides the
    /// outcome by its direction alone, and positive means open. Slower releases fall back to how
    /// far the pane travelled.
    /// </summary>
    private static bool ShouldSnapOpen(DragFling fling, double pointer, double origin, double current, double full)
    {
        var velocity = fling.VelocityAt(pointer);
        if (Math.Abs(velocity) >= FlingVelocity)
        {
            return velocity > 0;
        }

        return WillSnapOpenByTravel(origin, current, full);
    }

    private static bool WillSnapOpenByTravel(double origin, double current, double full)
    {
        // The fold is the snap distance: a ratio of the full width, but never less than
        // SnapTravelMin. A pane that started at least half open stays open unless it was pushed in
        // by more than the fold. A closed pane opens once dragged out by at least the fold.
        // Example with full 300 and a fold of 90: closing from 300 to 220 stays open, since 220 >
        // 210, while 200 closes.
        var fold = Math.Max(SnapTravelMin, full * SnapTravelRatio);
        return origin >= full * 0.5 ? current > full - fold : current >= fold;
    }

    /// <summary>
    /// A phone drawer dragged to 48 px or lower is treated as closing.
    /// </summary>
    private static bool WillPhoneDrawerStayOpen(double height) => height > 48;

    private void OnPaneResizePressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { Tag: string grip })
        {
            return;
        }

        if (Vm is null)
        {
            return;
        }

        // Tags ending in "-header" mark the pane header. Header drags only resize in the narrow
        // layout, so in the wide layout the header keeps its normal clicks.
        var isHeader = grip.EndsWith("-header", StringComparison.Ordinal);
        if (isHeader && Vm.IsWideLayout)
        {
            return;
        }

        _paneResizing = true;
        _paneResizeMoved = false;
        _paneResizeToolbox = grip.StartsWith("toolbox", StringComparison.Ordinal);
        // On a phone the properties pane is a full-width drawer resized vertically. The
        // Origin/Width fields then hold the pointer Y and the pane height instead of X and width.
        _paneResizeVertical = !_paneResizeToolbox && Vm.IsPhoneFullWidthPane;
        _paneResizeBottomHandle = grip.Equals("properties-bottom", StringComparison.Ordinal);
        if (_paneResizeVertical)
        {
            _paneResizeOriginX = e.GetPosition(this).Y;
            _paneResizeOriginWidth = Vm.PropertiesPaneHeight;
            _paneResizeMaxWidth = Vm.PhonePaneMaxHeight;
        }
        else
        {
            _paneResizeOriginX = e.GetPosition(this).X;
            _paneResizeOriginWidth = _paneResizeToolbox ? Vm.ToolboxWidth : Vm.PropertiesWidth;
            _paneResizeMaxWidth = _paneResizeToolbox ? Vm.ToolboxExpandedWidth : Vm.PropertiesExpandedWidth;
        }
        // The fling sampler restarts at the press position, so velocity on release reflects only
        // this gesture.
        _paneFling.Reset(_paneResizeOriginX, !_paneResizeToolbox);
        _paneResizeSource = sender as IInputElement;
        // A header press does not take capture yet, so a button inside the header can still get
        // its click. Capture is taken on the first real move.
        _paneResizeDeferCapture = isHeader;
        if (!_paneResizeToolbox)
        {
            Vm.MarkPropertiesPaneTouchedByUser();
        }
        SetGripPreview(ActiveGripLine, willOpen: false);
        // Running snap animations are cancelled so they do not fight the values written by the
        // drag.
        Vm.CancelPaneSnapAnimations();
        if (!_paneResizeDeferCapture)
        {
            e.Pointer.Capture(_paneResizeSource);
        }
    }

    private void OnPaneResizeMoved(object? sender, PointerEventArgs e)
    {
        if (!_paneResizing || Vm is null)
        {
            return;
        }

        var position = _paneResizeVertical ? e.GetPosition(this).Y : e.GetPosition(this).X;
        var delta = position - _paneResizeOriginX;
        // A dead zone of 3 px must be crossed before anything changes, so a tap stays a tap and
        // the release handler can tell the two apart.
        if (!_paneResizeMoved && Math.Abs(delta) < 3)
        {
            return;
        }

        _paneResizeMoved = true;
        if (_paneResizeDeferCapture)
        {
            e.Pointer.Capture(_paneResizeSource);
            _paneResizeDeferCapture = false;
        }
        _paneFling.Sample(position);

        if (_paneResizeVertical)
        {
            // Delta is subtracted because the drawer grows upward. Example: starting height 200
            // with the pointer moved up 50 gives delta -50 and height 250, clamped to 0 through
            // PhonePaneMaxHeight.
            var height = Math.Clamp(_paneResizeOriginWidth - delta, 0, _paneResizeMaxWidth);
            Vm.IsPropertiesOpen = height > 0;
            Vm.PropertiesPaneHeight = height;
            SetGripPreview(ActiveGripLine, WillPhoneDrawerStayOpen(height));
            e.Handled = true;
            return;
        }

        // The toolbox sits on the left and widens as the pointer moves right, while the properties
        // pane widens as it moves left, hence the sign flip on delta.
        var width = Math.Clamp(_paneResizeOriginWidth + (_paneResizeToolbox ? delta : -delta), 0, _paneResizeMaxWidth);
        if (_paneResizeToolbox)
        {
            // The open flag follows the live width, so a pane dragged fully shut reads as closed
            // before release.
            Vm.IsToolboxOpen = width > 0;
            Vm.ToolboxWidth = width;
        }
        else
        {
            Vm.IsPropertiesOpen = width > 0;
            Vm.PropertiesWidth = width;
        }
        // The grip is tinted with the travel-based outcome only. A fast fling on release can still
        // decide otherwise.
        SetGripPreview(ActiveGripLine, WillSnapOpenByTravel(_paneResizeOriginWidth, width, _paneResizeMaxWidth));
        e.Handled = true;
    }

    private void OnPaneResizeReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_paneResizing || Vm is null)
        {
            return;
        }

        _paneResizing = false;
        // A header tap never took the capture; releasing it would cancel the header button's click.
        if (!_paneResizeDeferCapture) e.Pointer.Capture(null);
        SetGripPreview(ActiveGripLine, willOpen: false);
        // A release with no movement past the dead zone is a tap. Only the phone drawer's bottom
        // handle reacts to it, by toggling the pane; taps on other grips leave the panes as they
        // are.
        if (!_paneResizeMoved)
        {
            if (_paneResizeVertical && _paneResizeBottomHandle)
            {
                Vm.TogglePropertiesCommand.Execute(null);
                e.Handled = true;
            }

            return;
        }

        if (_paneResizeVertical)
        {
            var height = Vm.PropertiesPaneHeight;
            var release = e.GetPosition(this).Y;
            var velocity = _paneFling.VelocityAt(release);
            bool willOpen;
            double target;
            // For the phone drawer, a fast fling opens to the default height or closes fully. A
            // slow release keeps the dragged height if it is above 48 px and closes otherwise.
            if (Math.Abs(velocity) >= FlingVelocity)
            {
                willOpen = velocity > 0;
                target = willOpen ? Vm.PhonePaneDefaultHeight : 0;
            }
            else if (WillPhoneDrawerStayOpen(height))
            {
                willOpen = true;
                target = height;
            }
            else
            {
                willOpen = false;
                target = 0;
            }

            Vm.IsPropertiesOpen = willOpen;
            // Snapping is skipped when the target is within half a pixel of the current height,
            // which avoids a no-op animation after a slow release that kept its height.
            if (Math.Abs(target - height) > 0.5)
            {
                _ = Vm.SnapPropertiesPaneHeightAsync(target);
            }

            e.Handled = true;
            return;
        }

        var width = _paneResizeToolbox ? Vm.ToolboxWidth : Vm.PropertiesWidth;
        var snapOpen = ShouldSnapOpen(_paneFling, e.GetPosition(this).X, _paneResizeOriginWidth, width, _paneResizeMaxWidth);
        // In the wide layout a folded pane keeps RailWidth as a rail; otherwise it folds to 0.
        var folded = Vm.IsWideLayout ? RailWidth : 0d;
        var target2 = snapOpen ? _paneResizeMaxWidth : folded;

        if (_paneResizeToolbox)
        {
            Vm.IsToolboxOpen = snapOpen;
            // The snap task is discarded, so the release handler returns while the animation
            // continues.
            _ = Vm.SnapToolboxWidthAsync(target2);
        }
        else
        {
            Vm.IsPropertiesOpen = snapOpen;
            _ = Vm.SnapPropertiesWidthAsync(target2);
        }

        e.Handled = true;
    }

    private void RetryCenter()
    {
        // Background priority runs after pending layout work, so the next attempt sees the offset
        // and layout from this pass.
        Dispatcher.UIThread.Post(ApplyPendingCenter, DispatcherPriority.Background);
    }

    private void OnAssistantInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter with Control or Shift is left unhandled so the text box receives it.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            return;
        }

        // Plain Enter is marked handled before the busy check, so it is swallowed even when no
        // submit happens.
        e.Handled = true;
        var assistant = Vm?.Assistant;
        if (assistant is null || assistant.IsBusy)
        {
            return;
        }

        assistant.SubmitCommand.Execute(null);
    }

    private void AttachPaneHeaderDrag()
    {
        var header = this.FindControl<Border>("PropertiesPaneHeader");
        if (header is null)
        {
            return;
        }

        // Tunnel routing with handledEventsToo lets the header see pointer events before, and
        // regardless of, any child control that handles them.
        header.AddHandler(PointerPressedEvent, OnPaneResizePressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        header.AddHandler(PointerMovedEvent, OnPaneResizeMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        header.AddHandler(PointerReleasedEvent, OnPaneResizeReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void AttachPaneBlankTapClose()
    {
        if (PropertiesPaneContent is not { } host)
        {
            return;
        }

        // These handlers watch presses on the pane content so a vertical drag starting on blank
        // space can move the phone drawer.
        host.AddHandler(PointerPressedEvent, OnPaneContentPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        host.AddHandler(PointerMovedEvent, OnPaneContentPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        host.AddHandler(PointerReleasedEvent, OnPaneContentPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // The top level is kept so OnUnloaded removes handlers from the same instance they were
        // added to.
        _backTopLevel = TopLevel.GetTopLevel(this);
        if (_backTopLevel is not null)
        {
            _backTopLevel.BackRequested += OnTopLevelBackRequested;
            if (_backTopLevel.InsetsManager is { } insets)
            {
                insets.SafeAreaChanged += OnSafeAreaChanged;
                // The current bottom inset is pushed once at load, since SafeAreaChanged only
                // reports later changes.
                PushSafeAreaBottom();
            }
        }

        // SoftKeyboardInset.Changed is a static event, so it must be removed on unload to avoid
        // keeping this view referenced.
        SoftKeyboardInset.Changed += OnSoftKeyboardInsetChanged;
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        SoftKeyboardInset.Changed -= OnSoftKeyboardInsetChanged;
        if (_backTopLevel is not null)
        {
            _backTopLevel.BackRequested -= OnTopLevelBackRequested;
            if (_backTopLevel.InsetsManager is { } insets)
            {
                insets.SafeAreaChanged -= OnSafeAreaChanged;
            }

            _backTopLevel = null;
        }

        base.OnUnloaded(e);
    }

    private void OnSafeAreaChanged(object? sender, SafeAreaChangedArgs e) => PushSafeAreaBottom();

    private void PushSafeAreaBottom()
    {
        if (Vm is null)
        {
            return;
        }

        // With no top level or insets manager, the bottom safe area is reported as 0.
        Vm.SetSafeAreaBottom(_backTopLevel?.InsetsManager?.SafeAreaPadding.Bottom ?? 0);
    }

    private void OnSoftKeyboardInsetChanged(object? sender, EventArgs e)
    {
        void ApplyKeyboardInset()
        {
            Vm?.ApplySoftKeyboardHeight();
            // The ensure-visible passes are posted at Loaded priority, so they run after layout
            // has applied the new keyboard height.
            Dispatcher.UIThread.Post(EnsureInlineEditBoxVisible, DispatcherPriority.Loaded);
            if (Vm?.QuickPanel is MainViewModel.QuickPanelKind.ElementProps)
            {
                SyncQuickPanelPlacement(_quickPanelAnchor, recalibrate: false);
                Dispatcher.UIThread.Post(EnsureQuickPanelFieldVisible, DispatcherPriority.Loaded);
            }
        }

        // The inset event may be raised off the UI thread; keep the
        // resulting property changes and ensure-visible passes on the UI thread.
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyKeyboardInset();
        }
        else
        {
            Dispatcher.UIThread.Post(ApplyKeyboardInset);
        }
    }

    private void EnsureQuickPanelFieldVisible()
    {
        // Only a visible quick panel card is considered, and only a focused control inside it is
        // scrolled into view.
        if (_quickPanelCard is not { IsVisible: true })
        {
            return;
        }

        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control;
        if (focused is null)
        {
            return;
        }

        if (!_quickPanelCard.IsVisualAncestorOf(focused))
        {
            return;
        }

        focused.BringIntoView();
    }

    /// <summary>
    /// Scrolls the canvas vertically so the inline edit box stays inside the band left above the
    /// soft keyboard, with a 16 px margin. Example: viewport 800 and keyboard 300 give a visible
    /// bottom of 484; a box ending at 520 scrolls the canvas down 36.
    /// </summary>
    private void EnsureInlineEditBoxVisible()
    {
        if (_canvasScroll is null || !HasInlineEdit || _editingBox is not { } editing)
        {
            return;
        }

        if (editing.Bounds.Height <= 0)
        {
            return;
        }

        var viewport = _canvasScroll.Viewport;
        if (viewport.Height <= 0)
        {
            return;
        }

        var (padTop, padBottom) = CanvasOcclusion();
        var transform = editing.TranslatePoint(new Point(0, 0), _canvasScroll);
        if (transform is null)
        {
            return;
        }

        const double margin = 16;
        var visibleTop = padTop + margin;
        var visibleBottom = viewport.Height - padBottom - margin;
        // When the keyboard leaves no usable band, nothing is scrolled.
        if (visibleBottom <= visibleTop)
        {
            return;
        }

        var boxTop = transform.Value.Y;
        var boxBottom = boxTop + editing.Bounds.Height;
        var delta = 0.0;

        if (boxBottom > visibleBottom)
        {
            delta = boxBottom - visibleBottom;
        }
        else if (boxTop < visibleTop)
        {
            delta = boxTop - visibleTop;
        }

        // A shift under half a pixel is ignored, and the same holds after clamping to the scroll
        // range.
        if (Math.Abs(delta) < 0.5)
        {
            return;
        }

        var current = _canvasScroll.Offset;
        // The new offset is clamped between 0 and the largest valid scroll, Extent minus Viewport,
        // so the scroller never moves past its content.
        var maxY = Math.Max(0, _canvasScroll.Extent.Height - viewport.Height);
        var nextY = Math.Clamp(current.Y + delta, 0, maxY);
        if (Math.Abs(nextY - current.Y) < 0.5)
        {
            return;
        }

        _canvasScroll.Offset = new Vector(current.X, nextY);
    }

    private (double Top, double Bottom) CanvasOcclusion()
    {
        // Only the keyboard covers the canvas, from the bottom. A negative reported height counts
        // as 0.
        var bottom = Math.Max(0, SoftKeyboardInset.Height);
        return (0, bottom);
    }

    private void OnTopLevelBackRequested(object? sender, RoutedEventArgs e)
    {
        // Back is only consumed on the narrow layout while the properties pane is open. Otherwise
        // it passes through to the platform.
        if (Vm is null || Vm.IsWideLayout || !Vm.IsPropertiesOpen)
        {
            return;
        }

        if (Vm.TogglePropertiesCommand.CanExecute(null))
        {
            Vm.TogglePropertiesCommand.Execute(null);
        }

        // The request is marked handled even when the toggle cannot execute, so back never leaves
        // the app while the pane is open.
        e.Handled = true;
    }

    private void OnPaneContentPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _paneContentTapStart = e.GetPosition(this);
        _paneContentTapPending = true;
        _paneContentDragging = false;
        // A press counts as blank only on the open phone drawer and when nothing interactive lies
        // between the hit element and the content host.
        _paneContentBlankPress = Vm is { IsPhoneFullWidthPane: true, IsPropertiesOpen: true } &&
                                 !IsPaneInteractiveHit(e.Source as Visual, sender as Visual);
    }

    private void OnPaneContentPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_paneContentTapPending || Vm is null)
        {
            return;
        }

        if (_paneContentDragging)
        {
            OnPaneResizeMoved(sender, e);
            return;
        }

        if (!_paneContentBlankPress)
        {
            return;
        }

        if (Vm is not { IsPhoneFullWidthPane: true, IsPropertiesOpen: true })
        {
            return;
        }

        var position = e.GetPosition(this);
        var dx = position.X - _paneContentTapStart.X;
        var dy = position.Y - _paneContentTapStart.Y;
        // A mostly horizontal move cancels the blank press for the rest of the gesture, leaving
        // horizontal swipes to the content.
        if (Math.Abs(dx) > Math.Abs(dy))
        {
            _paneContentBlankPress = false;
            return;
        }

        // Vertical travel must reach 12 px before the drawer drag begins; this is larger than the
        // grip's dead zone, so ordinary taps and small jitters do not move the pane.
        if (Math.Abs(dy) < 12)
        {
            return;
        }

        _paneContentDragging = true;
        BeginPropertiesDragFromBlank(sender as IInputElement, e.Pointer);
        // The move that started the drag is forwarded at once. Its delta is already at least 12
        // px, so it clears the 3 px dead zone in OnPaneResizeMoved.
        OnPaneResizeMoved(sender, e);
    }

    /// <summary>
    /// Sets up the same shared resize state as OnPaneResizePressed, but forced into vertical drawer
    /// mode. The origin is the original press point, so the drawer tracks the finger from where it
    /// first touched.
    /// </summary>
    private void BeginPropertiesDragFromBlank(IInputElement? source, IPointer pointer)
    {
        if (Vm is null)
        {
            return;
        }

        _paneResizing = true;
        _paneResizeMoved = false;
        _paneResizeToolbox = false;
        _paneResizeVertical = true;
        _paneResizeBottomHandle = false;
        _paneResizeOriginX = _paneContentTapStart.Y;
        _paneResizeOriginWidth = Vm.PropertiesPaneHeight;
        _paneResizeMaxWidth = Vm.PhonePaneMaxHeight;
        _paneFling.Reset(_paneResizeOriginX, true);
        _paneResizeSource = source;
        _paneResizeDeferCapture = false;
        Vm.MarkPropertiesPaneTouchedByUser();
        Vm.CancelPaneSnapAnimations();
        // Capture is taken immediately because the gesture is already a confirmed drag.
        pointer.Capture(source);
    }

    private void OnPaneContentPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_paneContentTapPending)
        {
            return;
        }

        _paneContentTapPending = false;
        // Only a blank-area drag hands the release to the resize logic. A plain tap just clears
        // the pending state.
        if (_paneContentDragging)
        {
            _paneContentDragging = false;
            _paneContentBlankPress = false;
            OnPaneResizeReleased(sender, e);
            return;
        }

        _paneContentBlankPress = false;
    }

    private static bool IsPaneInteractiveHit(Visual? hit, Visual? boundary)
    {
        // Walks from the hit element up the visual tree, stopping before the boundary. A null
        // boundary walks to the root. Any of the listed control types in that chain marks the
        // press as interactive.
        for (var v = hit; v != null && v != boundary; v = v.GetVisualParent())
        {
            if (v is Button
                || v is TextBox
                || v is ComboBox
                || v is Slider
                || v is ScrollBar
                || v is ScrollViewer
                || v is ListBox
                || v is ListBoxItem
                || v is ExpansionPanel)
            {
                return true;
            }
        }

        return false;
    }

    private void AttachAssistantInputKeys()
    {
        if (AssistantInput is null)
        {
            return;
        }

        AssistantInput.AddHandler(KeyDownEvent, OnAssistantInputKeyDown, RoutingStrategies.Bubble);
    }

    private void AttachAssistantVoice()
    {
        _voiceIcon = this.FindControl<MaterialIcon>("AssistantVoiceIcon");
        var button = this.FindControl<Button>("AssistantVoiceButton");
        if (button is null)
        {
            return;
        }

        _voiceButton = button;
        // Tunnel handlers with handledEventsToo see the press even though the Button handles
        // pointer input itself. Capture loss also ends the hold, so an interrupted press does not
        // keep listening.
        button.AddHandler(PointerPressedEvent, OnAssistantVoicePressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        button.AddHandler(PointerReleasedEvent, OnAssistantVoiceReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        button.AddHandler(PointerCaptureLostEvent, OnAssistantVoiceCaptureLost, RoutingStrategies.Tunnel, handledEventsToo: true);
        try
        {
            _voiceInput = Hosting.ServiceLocator.TryGetService<IVoiceInput>();
            // The button is shown only when a voice service exists and reports support. If the
            // lookup throws, voice stays off and the button's visibility is left as it was.
            button.IsVisible = _voiceInput?.IsSupported == true;
        }
        catch
        {
            _voiceInput = null;
        }
    }

    private void OnAssistantVoicePressed(object? sender, PointerPressedEventArgs e)
    {
        // The press is handled up front so the button does not also raise a click for a
        // push-to-talk hold.
        e.Handled = true;
        if (_voiceInput is not { IsSupported: true } voice)
        {
            return;
        }

        if (Vm is not { } vm)
        {
            return;
        }

        if (vm.Assistant.IsBusy)
        {
            vm.Assistant.StatusText = Loc.T("AiVoiceBusy");
            return;
        }

        // A press while a hold is already running is ignored.
        if (_voiceHoldStarted)
        {
            return;
        }

        if (voice.IsListening)
        {
            voice.Stop();
        }

        // Text already typed is kept as a baseline, and recognized speech is appended after it.
        _voiceTextBaseline = AssistantInput?.Text ?? string.Empty;
        _voicePendingSend = false;
        SetAssistantVoiceListening(true);
        // If Start fails, the listening look is undone and an unavailable status is shown instead.
        _voiceHoldStarted = voice.Start(VoiceLanguage());
        if (!_voiceHoldStarted)
        {
            SetAssistantVoiceListening(false);
            vm.Assistant.StatusText = Loc.T("AiVoiceUnavailable");
            return;
        }

        // The poll timer is created once and reused across holds.
        _voicePollTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(VoicePollIntervalMs), DispatcherPriority.Background, (_, _) => OnVoicePollTick());
        _voicePollTimer.Start();
        _voiceStatusBefore = vm.Assistant.StatusText;
        vm.Assistant.StatusText = Loc.T("AiVoiceListening");
    }

    private void OnAssistantVoiceReleased(object? sender, PointerReleasedEventArgs e)
    {
        EndAssistantVoiceHold();
    }

    private void OnAssistantVoiceCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        EndAssistantVoiceHold();
    }

    /// <summary>
    /// Both release and capture loss end up here; the _voiceHoldStarted guard makes only the first
    /// one stop listening and mark the input for sending.
    /// </summary>
    private void EndAssistantVoiceHold()
    {
        if (!_voiceHoldStarted)
        {
            return;
        }

        _voiceHoldStarted = false;
        _voicePendingSend = true;
        try
        {
            _voiceInput?.Stop();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs on each timer tick. Recognized text is copied on every tick. Once the service stops
    /// listening and the hold has ended, polling stops, and a pending send either submits the input
    /// or reports a voice failure.
    /// </summary>
    private void OnVoicePollTick()
    {
        if (_voiceInput is not { } voice)
        {
            StopAssistantVoice();
            return;
        }

        SyncAssistantVoiceText(voice);
        if (!voice.IsListening)
        {
            SyncAssistantVoiceText(voice);
            // While the button is still held, a pause in listening does not end the session.
            if (_voiceHoldStarted)
            {
                return;
            }

            StopAssistantVoice();
            if (_voicePendingSend)
            {
                _voicePendingSend = false;
                if (string.IsNullOrWhiteSpace(voice.TakeRecognizedText()))
                {
                    ShowAssistantVoiceFailure(voice);
                    return;
                }

                TrySendAssistantInput();
            }
        }
    }

    private void SyncAssistantVoiceText(IVoiceInput voice)
    {
        var tail = voice.TakeRecognizedText();
        if (string.IsNullOrEmpty(tail))
        {
            return;
        }

        if (Vm is not { } vm)
        {
            return;
        }

        // The input is rebuilt from the baseline each time rather than appended to the current
        // text, and an empty take leaves the input unchanged.
        vm.Assistant.InputText = _voiceTextBaseline + tail;
    }

    private void TrySendAssistantInput()
    {
        if (Vm is not { } vm)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(vm.Assistant.InputText))
        {
            return;
        }

        var submit = vm.Assistant.SubmitCommand;
        // Submission respects CanExecute, so a busy or blocked assistant simply keeps the
        // recognized text in the input.
        if (submit.CanExecute(null))
        {
            submit.Execute(null);
        }
    }
}
