/*
 * Handles pointer input on the paper canvas. This covers two-finger pinch zoom with a live
 * render-transform preview, double-tap editing, hover glow, and presses that select elements,
 * start handle drags, pick table cells or begin moving the selection. Pinch state lives in shared
 * fields: the preview scales about _pinchAnchorLocal, and a 100 ms background timer calls
 * MaybeBeginPinchRebase once finger movement pauses, committing the previewed zoom and measuring
 * later scaling from the current finger distance. EndPinch commits the final zoom through
 * CommitPinchZoom. Presses that begin a drag, handle drag or cell selection take the scroll
 * viewer's ScrollGestureRecognizer off its control so touch movement is not read as scrolling, and
 * ResumeCanvasScrollGesture puts it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using BelreLia.Abp.Localization;
using BelreLia.Commands;
using BelreLia.Core.Geometry;
using BelreLia.Core.Integration;
using BelreLia.Models;
using BelreLia.ViewModels;

namespace BelreLia.Views;

/// <summary>
/// 纸张画布编辑：选中项拖动、选中框句柄拖拽、表格选格与双指缩放。
/// </summary>
public partial class MainView : UserControl
{
    /// <summary>
    /// 触控双指模拟缩放收尾。
    /// 捏合结束时：清零 _pinching / _pinchBaseDistance，Clear _touchPoints，并提交缩放。
    /// </summary>
    private void EndPinch()
    {
        // Returns at once unless a pinch is active, so repeated calls are harmless.
        if (!_pinching) return;
        _pinching = false;
        _pinchBaseDistance = 0d;
        StopPinchPauseWatch();
        // Tracked touches and their press times are dropped, so any later pinch starts from
        // freshly pressed points.
        _touchPoints.Clear();
        _touchPressedAt.Clear();
        // The scroll recognizer is restored before the zoom commit, whether or not a commit
        // actually follows.
        ResumeCanvasScrollGesture();
        CommitPinchZoom();
        if (Vm is not null)
            Vm.StatusText = "缩放：" + Vm.ZoomDisplay;
    }

    /// <summary>视区坐标 p（相对 canvasScroll）换算为内容坐标。</summary>
    private Point ViewportToContent(Point p, double zoom)
    {
        // With no scroll viewer the offset is taken as zero, and zoom is floored at 0.01 to avoid
        // dividing by zero. Example: offset (200,100), p (50,50) and zoom 2 give content point
        // (125,75).
        var off = _canvasScroll?.Offset ?? default;
        double z = Math.Max(zoom, 0.01);
        return new Point((off.X + p.X) / z, (off.Y + p.Y) / z);
    }

    /// <summary>
    /// 捏合中预览：在画布 LayoutTransformControl（CanvasLTC）的 RenderTransform 上应用缩放。
    /// </summary>
    private void ApplyPinchPreview(double k)
    {
        if (_canvasLtc is null) return;
        // A scale within 1e-6 of 1 counts as no change: the transform is reset and the flag
        // cleared, so CommitPinchZoom will skip the commit.
        if (Math.Abs(k - 1d) < 1e-6)
        {
            ApplyPreviewTransform(1d, default);
            _pinchPreviewActive = false;
            return;
        }
        ApplyPreviewTransform(k, _pinchAnchorLocal);
        _pinchPreviewActive = true;
    }

    /// <summary>
    /// 捏合停顿时提交当前预览比例并以此为新基准继续捏合。
    /// </summary>
    private void MaybeBeginPinchRebase()
    {
        // Runs only during a pinch with a live preview, and never while a rebase is already in
        // progress.
        if (!_pinching || _pinchRebasing || Vm is null || _canvasScroll is null) return;
        if (!_pinchPreviewActive || _pinchBaseDistance <= 0) return;

        // Uses the same 0.1 to 8.0 zoom range as the final commit.
        double newZoom = Math.Clamp(_pinchBaseZoom * _pinchPreviewScale, 0.1, 8.0);
        // Requires at least a 10% change from the base zoom. Example: base 1.0 with preview 1.05
        // is ignored, while preview 1.2 goes on.
        if (Math.Abs(newZoom / Math.Max(_pinchBaseZoom, 0.01) - 1d) < 0.1) return;

        if (Math.Abs(newZoom - Vm.ZoomLevel) < 0.001) return;
        var viewport = _canvasScroll.Viewport;

        // Each flag is true when IsViewportSizedContent gives the same answer at the base zoom and
        // the new zoom for that axis. If either axis would change state, no rebase happens and the
        // preview stays until release.
        bool prevFit = IsViewportSizedContent(Vm.CanvasContentWidthPx, viewport.Width, _pinchBaseZoom)
            == IsViewportSizedContent(Vm.CanvasContentWidthPx, viewport.Width, newZoom);
        bool prevFitH = IsViewportSizedContent(Vm.CanvasContentHeightPx, viewport.Height, _pinchBaseZoom)
            == IsViewportSizedContent(Vm.CanvasContentHeightPx, viewport.Height, newZoom);
        if (!prevFit || !prevFitH) return;
        // Setting this before the commit makes pause ticks and repeated calls skip.
        // WaitLayoutThenAnchorPinch clears it once the new base is stored.
        _pinchRebasing = true;
        // The current finger distance becomes the next base distance, so later preview scales are
        // measured from here.
        _pinchRebaseDistance = _pinchCurrentDistance;
        _pinchPreviewActive = false;
        // Removing the preview transform before applying the real zoom keeps the two scales from
        // stacking.
        if (_canvasLtc is not null)
            (_canvasLtc as Avalonia.Visual)!.RenderTransform = null;
        WaitLayoutThenAnchorPinch(newZoom, finalCommit: false);
    }

    private void StartPinchPauseWatch()
    {
        // The timer is created once and then reused. It ticks every 100 ms at Background priority.
        _pinchPauseTimer ??= new Avalonia.Threading.DispatcherTimer(
            TimeSpan.FromMilliseconds(100),
            Avalonia.Threading.DispatcherPriority.Background,
            (_, _) => OnPinchPauseTick());
        _pinchPauseTimer.Start();
    }

    private void StopPinchPauseWatch() => _pinchPauseTimer?.Stop();

    private void OnPinchPauseTick()
    {
        if (!_pinching || _pinchRebasing || !_pinchPreviewActive) return;
        // A rebase is tried only when at least PinchPauseCommitMs has passed since
        // _pinchLastMoveAt.
        if (Environment.TickCount64 - _pinchLastMoveAt < PinchPauseCommitMs) return;
        MaybeBeginPinchRebase();
    }

    /// <summary>
    /// 捏合松手提交缩放。先清空 CanvasLTC.RenderTransform，再按预览比例应用实际缩放。
    /// </summary>
    private void CommitPinchZoom()
    {
        // The transform is cleared first, so even a pinch that commits nothing leaves no scaled
        // visual behind.
        if (_canvasLtc is not null)
            (_canvasLtc as Avalonia.Visual)!.RenderTransform = null;
        // The preview values are read before being reset. The reset happens even when the early
        // return below skips the commit.
        bool wasPreviewActive = _pinchPreviewActive;
        double previewK = _pinchPreviewScale;
        _pinchPreviewActive = false;
        _pinchPreviewScale = 1;
        if (!wasPreviewActive || Vm is null || _canvasScroll is null) return;

        double newZoom = Math.Clamp(_pinchBaseZoom * previewK, 0.1, 8.0);
        // Skips the apply when the zoom would not actually change.
        if (Math.Abs(newZoom - Vm.ZoomLevel) < 1e-6) return;
        WaitLayoutThenAnchorPinch(newZoom, finalCommit: true);
    }

    private void WaitLayoutThenAnchorPinch(double z, bool finalCommit = true)
    {
        if (_canvasScroll is null) return;
        // The applied zoom is anchored at the fingers' centre, where the preview scaled about.
        ApplyZoomAtomic(z, _pinchCenterViewport, force: false);
        // A final commit ends here. A mid-pinch rebase goes on to store a new base for the ongoing
        // pinch.
        if (finalCommit) return;

        // 中途提交后继续捏合：以当前缩放与手指距离为新基准。
        var off = _canvasScroll.Offset;
        // The base zoom is read back from the view model, falling back to z, and never drops below
        // 0.1.
        _pinchBaseZoom = Math.Max(Vm?.ZoomLevel ?? z, 0.1);
        // The base distance is floored at 1 so it stays positive.
        _pinchBaseDistance = Math.Max(1.0, _pinchRebaseDistance);
        _pinchPreviewScale = 1d;
        // The anchor is scroll offset plus the finger centre, without dividing by zoom. Example:
        // offset (300,0) and centre (100,200) give (400,200).
        _pinchAnchorLocal = new Point(off.X + _pinchCenterViewport.X,
            off.Y + _pinchCenterViewport.Y);
        // The rebase is complete, so pause ticks may trigger another one.
        _pinchRebasing = false;
    }

    private static double TouchDistance(Point a, Point b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        // Euclidean distance. Example: (0,0) and (3,4) are 5 apart.
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// 找到挂着 ScrollGestureRecognizer 的控件。Avalonia 的 ScrollViewer 滚动识别器挂在 ScrollViewer
    /// 内部的 PART_ContentPresenter（非 ScrollViewer 自身），故搜 canvasScroll 的
    /// 可视化子树找第一个挂着该识别器的控件。
    /// </summary>
    private Control? FindCanvasScrollGestureOwner()
    {
        if (_canvasScroll is null) return null;
        // Returns the first descendant, in visual-tree traversal order, that carries a scroll
        // recognizer.
        foreach (var c in _canvasScroll.GetVisualDescendants().OfType<Control>())
        {
            foreach (var recognizer in c.GestureRecognizers)
                if (recognizer is global::Avalonia.Input.GestureRecognizers.ScrollGestureRecognizer)
                    return c;
        }
        return null;
    }

    /// <summary>挂起 canvasScroll 的滚动识别器（记录它所属的控件）。</summary>
    private void SuspendCanvasScrollGesture()
    {
        if (_suspendedCanvasScrollGesture is not null) return;  // 已经挂起（防重入）
        var owner = FindCanvasScrollGestureOwner();
        if (owner is null) return;
        // Only the first scroll recognizer on the owner is taken off.
        foreach (var gr in owner.GestureRecognizers)
        {
            if (gr is global::Avalonia.Input.GestureRecognizers.ScrollGestureRecognizer sgr)
            {
                _suspendedCanvasScrollGesture = sgr;
                break;
            }
        }
        if (_suspendedCanvasScrollGesture is null) return;
        // The owner is kept so that Resume can put the recognizer back on the same control.
        _suspendedScrollGestureOwner = owner;
        owner.GestureRecognizers.Remove(_suspendedCanvasScrollGesture);
    }

    /// <summary>恢复挂起的滚动识别器。</summary>
    private void ResumeCanvasScrollGesture()
    {
        if (_suspendedCanvasScrollGesture is null) return;
        var owner = _suspendedScrollGestureOwner;
        // The Contains check prevents adding the recognizer twice.
        if (owner is not null && !owner.GestureRecognizers.Contains(_suspendedCanvasScrollGesture))
            owner.GestureRecognizers.Add(_suspendedCanvasScrollGesture);
        // Both fields are cleared even when the owner is null, so a later Suspend is not blocked
        // by the re-entrancy guard.
        _suspendedCanvasScrollGesture = null;
        _suspendedScrollGestureOwner = null;
    }

    /// <summary>
    /// 元素容器准备就绪：打上容器样式类、设置光标并挂接指针 / 双击 / 右键菜单处理。
    /// </summary>
    private void OnContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        if (e.Container is not Control container) return;

        {
            // FindCanvasDoubleTapElement identifies element containers by this class. The Contains
            // check keeps it from being added twice.
            if (!container.Classes.Contains(ElementContainerClass))
                container.Classes.Add(ElementContainerClass);
            // 容器光标：预览 / 锁定 = 默认；文本与条码 = I 形；其余 = 移动
            container.Cursor = Vm?.IsPreviewMode == true ? CursorDefault
                : container.DataContext is ElementBase ceb && ceb.IsLocked ? CursorDefault
                : container.DataContext is TextElement || container.DataContext is BarcodeElement
                    ? CursorIBeam
                    : CursorMove;
            // Pointer handlers are attached to every container. Only text, barcode, table and
            // image containers get the double-tap handler.
            container.PointerPressed += OnElementPointerPressed;
            container.PointerMoved += OnElementPointerMoved;
            container.PointerReleased += OnElementPointerReleased;
            container.PointerEntered += OnElementPointerEntered;
            container.PointerExited += OnElementPointerExited;
            // 双击编辑
            if (container.DataContext is TextElement or BarcodeElement
                or TableElement or ImageElement)
                container.DoubleTapped += OnElementDoubleTapped;
            // 表格右键菜单
            if (container.DataContext is TableElement)
                container.ContextMenu = BuildTableContextMenu();
        }
    }

    /// <summary>纸张坐标 ⇒ 表格元素局部坐标。</summary>
    private static (double X, double Y) ToTableLocal(TableElement table, Point pPaper)
        => ElementGeometry.ToLocal(new ElementBounds(table.X, table.Y, table.Width, table.Height),
            table.Rotation, pPaper.X, pPaper.Y);

    /// <summary>局部坐标是否落在表格外框 6 像素边带内（或表格之外）。</summary>
    private static bool IsOnTableBorder(TableElement table, (double X, double Y) local)
    {
        // A point outside the table bounds counts as border, so a press there is never treated as
        // a cell press.
        if (local.X < 0 || local.Y < 0 || local.X > table.Width || local.Y > table.Height)
            return true;
        const double band = 6;
        // Example: with width 100, local X 96 gives 100−96 = 4, which is within the 6-pixel band.
        return local.X <= band || local.Y <= band
            || table.Width - local.X <= band || table.Height - local.Y <= band;
    }

    /// <summary>局部坐标命中的单元格行列。</summary>
    private static (int Row, int Col) HitTestCell(TableElement table, (double X, double Y) local)
    {
        // Row or column counts below 1 are treated as 1.
        int rows = Math.Max(1, table.Rows), cols = Math.Max(1, table.Columns);
        // Columns are equally wide. Example: width 120 with 3 columns gives cw 40, so X 85 lands
        // in column 2.
        double cw = table.Width / cols;
        int col = cw > 0 ? (int)Math.Floor(local.X / cw) : 0;
        // The loop keeps the last row whose offset, less a 0.5 tolerance, is at or above Y.
        // Example: offsets [0,20,50] and Y 30 give row 1.
        var y = table.ResolveRowOffsets();
        int row = 0;
        for (int r = 0; r < rows; r++)
        {
            if (local.Y < y[r] - 0.5) break;
            row = r;
        }
        // Clamping maps points left of, right of or below the grid to the nearest edge cell.
        return (Math.Clamp(row, 0, rows - 1), Math.Clamp(col, 0, cols - 1));
    }

    /// <summary>
    /// 双击元素：表格 ⇒ 编辑命中的单元格；图片 ⇒ 替换图片；可编辑内容元素 ⇒ 就地内联编辑。
    /// </summary>
    private async void OnElementDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (Vm is null || _paper is null) return;
        if (Vm.IsPreviewMode) return;  // 预览模式下屏蔽双击编辑
        if (sender is not Control ctl) return;
        if (ctl.DataContext is not ElementBase eb) return;
        if (eb.IsLocked) return;
        // The IME is primed only for tables and content-editable elements, before any editing
        // begins.
        if (eb is TableElement || IsContentEditableElement(eb))
            IosImeKeyboard.TryPrime();
        if (eb is TableElement table)
        {
            var (r, c) = HitTestCell(table, ToTableLocal(table, e.GetPosition(_paper)));
            // AnchorAt gives the cell to edit for the hit position. A null result means nothing is
            // edited.
            var anchor = table.AnchorAt(r, c);
            if (anchor is null) return;
            // While this flag is set, the selection changes below do not close the inline edit
            // being opened. The finally block resets it even if an exception is thrown.
            _suppressCloseInlineEditOnSelectionChange = true;
            try
            {
                Vm.SelectElement(table);
                Vm.SelectCells(table, r, c, false);
                BeginInlineEdit(ctl, cell: anchor);
            }
            finally
            {
                _suppressCloseInlineEditOnSelectionChange = false;
            }
            e.Handled = true;
        }
        else if (eb is ImageElement)
        {
            Vm.SelectElement(eb);
            // Images are replaced instead of edited inline. The element is selected first because
            // the replacement acts on the selected image.
            await ReplaceSelectedImageAsync();
            e.Handled = true;
        }
        else if (IsContentEditableElement(eb))
        {
            _suppressCloseInlineEditOnSelectionChange = true;
            try
            {
                Vm.SelectElement(eb);
                BeginInlineEdit(ctl, contentElement: eb);
            }
            finally
            {
                _suppressCloseInlineEditOnSelectionChange = false;
            }
            e.Handled = true;
        }
    }

    /// <summary>iOS：触摸按下可编辑文本框或双击画布元素时预先 prime IME。</summary>
    private void OnIosImePrimePressed(object? sender, PointerPressedEventArgs e)
    {
        // Only non-mouse pointers prime the IME.
        if (!IosImeKeyboard.IsAvailable) return;
        if (e.Pointer.Type == PointerType.Mouse) return;
        if (e.Source is not Visual source) return;
        // Matches a press on an editable, enabled TextBox or anywhere inside one.
        var tb = source as TextBox ?? source.FindAncestorOfType<TextBox>();
        if (tb is { IsReadOnly: false, IsEnabled: true })
        {
            IosImeKeyboard.TryPrime();
            return;
        }
        // On the canvas, priming is considered only from the second click of a multi-click.
        if (e.ClickCount < 2) return;
        if (!IsInsideCanvas(source)) return;

        // The element found may be null. ShouldPrimeImeForCanvasDoubleTap decides with it and the
        // preview-mode flag.
        if (ShouldPrimeImeForCanvasDoubleTap(FindCanvasDoubleTapElement(source), Vm?.IsPreviewMode == true))
            IosImeKeyboard.TryPrime();
    }

    /// <summary>沿可视树向上找元素容器绑定的元素。</summary>
    private static ElementBase? FindCanvasDoubleTapElement(Visual source)
    {
        // Walks upward from the hit visual. A container whose DataContext is not an element is
        // passed over and the walk continues.
        for (Visual? v = source; v is not null; v = v.GetVisualParent())
        {
            if (v is not Control c || !c.Classes.Contains(ElementContainerClass)) continue;
            if (c.DataContext is ElementBase eb) return eb;
        }
        return null;
    }

    private bool IsInsideCanvas(Visual v)
    {
        if (_canvasScroll is null) return false;
        for (Visual? p = v; p is not null; p = p.GetVisualParent())
            if (ReferenceEquals(p, _canvasScroll)) return true;
        return false;
    }

    /// <summary>表格右键菜单。</summary>
    private ContextMenu BuildTableContextMenu()
    {
        // Each item runs its command on whichever view model is current at click time.
        var merge = new MenuItem { Header = Loc.T("Msg:MiscMergeCells") };
        merge.Click += (_, _) => Vm?.MergeCellsCommand.Execute(null);
        var split = new MenuItem { Header = Loc.T("Msg:MiscSplitCells") };
        split.Click += (_, _) => Vm?.SplitCellsCommand.Execute(null);
        var selectAll = new MenuItem { Header = Loc.T("Msg:MiscSelectAllCells") };
        selectAll.Click += (_, _) => Vm?.SelectAllCellsCommand.Execute(null);
        var clear = new MenuItem { Header = Loc.T("Msg:MiscClearSelectedCellText") };
        clear.Click += (_, _) => ClearSelectedCells();

        var menu = new ContextMenu
        {
            Items =
            {
                merge,
                split,
                new Separator(),
                selectAll,
                clear,
            }
        };
        // Enablement is refreshed each time the menu opens, because the cell selection changes
        // after the menu is built.
        menu.Opening += (_, _) =>
        {
            merge.IsEnabled = Vm?.CanMergeCells ?? false;
            split.IsEnabled = Vm?.CanSplitCells ?? false;
            clear.IsEnabled = Vm?.HasCellSelection ?? false;
        };
        return menu;
    }

    /// <summary>清空选中单元格的文本（可撤销）。</summary>
    private void ClearSelectedCells()
    {
        var table = Vm?.SelectedTable;
        // Vm is non-null here, since table came from it.
        if (table is null || Vm!.SelectedCells.Count == 0) return;
        // Cell snapshots taken before and after the change are given to the undo stack as one
        // TableCellsCommand. The loop iterates over a copy of the selection.
        var before = table.CaptureCells();
        foreach (var c in Vm.SelectedCells.ToList())
            c.Text = string.Empty;
        var after = table.CaptureCells();
        Vm.UndoStack.Execute(new TableCellsCommand(table, before, after));
        Vm.StatusText = Loc.T("Msg:MiscSelectedCellTextCleared");
    }

    // -------- inline edit --------

    /// <summary>
    /// 悬浮高亮层：优先找带 hover-layer 样式类的子控件，否则取第一个 Border 子控件。
    /// </summary>
    private static Control? HoverLayer(Control container)
        => container.GetVisualDescendants().OfType<Control>()
            .FirstOrDefault(c => c.Classes.Contains("hover-layer"))
           ?? container.FindDescendantOfType<Border>();

    /// <summary>鼠标悬浮 ⇒ 显示轮廓高亮。</summary>
    private void OnElementPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is not Control ctl || ctl.DataContext is not ElementBase eb) return;
        // In preview or placing mode only the cursor changes. Locked, selected or edited elements
        // get no glow.
        if (Vm?.IsPreviewMode == true) { ctl.Cursor = CursorDefault; return; }
        if (Vm?.IsPlacing == true) { ctl.Cursor = CursorCross; return; }
        if (eb.IsLocked || eb.IsSelected || IsElementEditing(eb)) return;
        SetHoverGlow(ctl, true);
    }

    /// <summary>鼠标离开 ⇒ 取消轮廓高亮。</summary>
    private void OnElementPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is not Control ctl) return;
        // The glow is cleared on every exit, whatever the mode.
        SetHoverGlow(ctl, false);
    }

    /// <summary>
    /// 元素按下：右键表格 ⇒ 准备单元格菜单；左键 ⇒ 选中、句柄拖拽、
    /// 表格选格或开始拖动选中元素。
    /// </summary>
    private void OnElementPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Vm is null || sender is not Control ctl) return;
        if (ctl.DataContext is not ElementBase eb) return;

        if (_paper is null) return;
        if (Vm.IsPlacing) return;

        // 双指缩放进行中不处理按下。
        if (_pinching) return;

        if (Vm.IsPreviewMode) return;

        // The button state is read relative to the pressed container.
        var props = e.GetCurrentPoint(ctl).Properties;

        // 右键：表格上 ⇒ 准备单元格右键菜单
        if (props.IsRightButtonPressed)
        {
            // A right-click on an unlocked table closes inline editing and prepares the menu for
            // the hit cell. Other right-clicks fall through and stop at the left-button check.
            if (ctl.DataContext is TableElement rtable && !rtable.IsLocked)
            {
                CloseInlineEdit();
                var (rr, rc) = HitTestCell(rtable, ToTableLocal(rtable,
                    e.GetPosition(_paper)));
                Vm.PrepareTableCellContextMenu(rtable, rr, rc);
                return;
            }
        }

        if (!props.IsLeftButtonPressed) return;

        if (Vm.IsQuickPaletteOpen)
            Vm.QuickPanel = MainViewModel.QuickPanelKind.None;

        // The active inline target is the edited element or the table owning the edited cell. A
        // press on that same element keeps the edit open.
        var activeInline = _editingElement ?? _editingCell?.Owner;
        if (activeInline is null || !ReferenceEquals(activeInline, eb))
            CloseInlineEdit();
        SetHoverGlow(ctl, false);

        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool elementAlreadySelected = Vm!.SelectedElements.Contains(eb);
        // A touch without Ctrl starts a long-press timer from the position relative to this view.
        // Other pointers cancel it.
        if (e.Pointer.Type == PointerType.Touch && !ctrl)
            BeginLongPress(ctl, e.GetPosition(this));
        else
            CancelLongPress();

        var pPaper = e.GetPosition(_paper);

        // Locked elements can be selected but never dragged or resized.
        if (eb.IsLocked)
        {
            Vm.SelectElement(eb, ctrl);
            e.Handled = true;
            return;
        }

        // 句柄入口：只有此前已选中的元素才测句柄。
        if (elementAlreadySelected && !ctrl)
        {
            // HandleAt returns a handle direction, or null when the point is on no handle. "ROT"
            // means rotation and the rest mean resize.
            string? dir = HandleAt(eb, pPaper);
            if (dir is not null)
            {
                BeginHandleDrag(ctl, eb, dir, pPaper, e);
                return;
            }
            // 按在已选中元素的范围上 = 拖整体。
            _pendingCollapseTo = eb;
        }
        else
        {
            // A press on an unselected element, or any Ctrl press, selects through SelectElement
            // with the Ctrl flag, and nothing collapses on release.
            Vm.SelectElement(eb, ctrl);
            _pendingCollapseTo = null;
        }

        // A press inside a table, away from its 6-pixel border and without Ctrl, selects cells
        // instead of dragging the table. Shift extends the cell selection.
        if (eb is TableElement table && !ctrl && !IsOnTableBorder(table, ToTableLocal(table, pPaper)))
        {
            var (row, col) = HitTestCell(table, ToTableLocal(table, pPaper));
            Vm.SelectElement(table);
            _pendingCollapseTo = null;               // 按在格内 ⇒ 选格，不拖整体
            Vm.SelectCells(table, row, col, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            // These fields record a pending cell click. _dragStart is in view coordinates, not
            // paper coordinates.
            _cellPendingTable = table;
            _cellPendingContainer = ctl;
            _isCellPendingClick = true;
            _dragStart = e.GetPosition(this);
            SuspendCanvasScrollGesture();  // 挂起 ScrollViewer 的滚动手势
            // Capturing the pointer keeps later moves and the release routed to this container.
            e.Pointer.Capture(ctl);
            e.Handled = true;
            return;
        }
        else if (eb is TableElement && !ctrl)
            Vm.ClearCellSelection();

        // The drag start is stored both in view coordinates and in paper coordinates.
        _dragStart = e.GetPosition(this);
        _dragStartPaper = pPaper;
        _isDragging = true;
        Vm?.SetRulerPeek(true);
        HideAlignGuides();
        // Start positions are recorded only for unlocked selected elements, so locked ones are
        // left out of the move.
        _origins.Clear();
        foreach (var el in Vm!.SelectedElements)
            if (!el.IsLocked)
                _origins[el] = (el.X, el.Y);
        SuspendCanvasScrollGesture();  // 拖动元素时挂起 ScrollViewer 的滚动手势
        e.Pointer.Capture(ctl);
        e.Handled = true;
    }

    /// <summary>句柄拖拽起点：记录元素原始几何与拖拽方向。</summary>
    private void BeginHandleDrag(Control c, ElementBase el, string dir,
        Point pPaper, PointerPressedEventArgs e)
    {
        _handleEl = el;
        _handleDir = dir;
        _isThicknessDrag = false;
        HideAlignGuides();
        _handleStart = pPaper;   // 纸张坐标
        _origX = el.X;
        _origY = el.Y;
        _origW = el.Width;
        _origH = el.Height;
        _origRotation = el.Rotation;
        // The font size is recorded only for text elements. Other elements store 0.
        _origFontSize = (el as TextElement)?.FontSize ?? 0;
        // "ROT" starts a rotation. Every other direction starts a resize.
        if (dir == "ROT") _isRotating = true;
        else
        {
            _isResizing = true;
            // For a line, the L and R handles move one endpoint while the opposite end stays
            // fixed: dragging L anchors at PaperEndPoint, and dragging R anchors at StartPoint.
            if (el is LineElement le && (dir == "L" || dir == "R"))
            {
                // 线段端点拖：固定另一端不动（纸张坐标）
                _isEndpointDrag = true;
                _endpointIsStart = dir == "L";
                _lineAnchor = _endpointIsStart ? le.PaperEndPoint : le.StartPoint;
            }
            // 线段上 / 下句柄 = 调线宽
            if (el is LineElement && (dir == "T" || dir == "B"))
                _isThicknessDrag = true;
        }
        // As with an element drag, ruler peek is shown and the scroll gesture is suspended before
        // the pointer is captured.
        Vm?.SetRulerPeek(true);
        SuspendCanvasScrollGesture();  // 句柄拖拽时挂起 ScrollViewer 的滚动手势
        e.Pointer.Capture(c);
        e.Handled = true;
    }
}
