using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelreLia.ViewModels;

namespace BelreLia.Views;

/// <summary>
/// 画布视口的指针输入：标尺拖出参考线、放置新元素、滚轮与双指缩放、长按，以及窗口级的按下 / 抬起。
/// </summary>
public partial class MainView : UserControl
{
    // ── 视口（隧道阶段，先于元素与画布宿主） ──

    private void OnCanvasViewportPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Vm is not { } vm || _paper is null || _canvasViewport is null) return;
        if (vm.IsPreviewMode || _pinching) return;
        var props = e.GetCurrentPoint(_canvasViewport).Properties;
        if (vm.IsPlacing)
        {
            // Right click leaves placement mode; a left press on the canvas places the element.
            if (props.IsRightButtonPressed)
            {
                vm.CancelPlacementCommand.Execute(null);
                e.Handled = true;
                return;
            }
            if (props.IsLeftButtonPressed && IsOnCanvasHost(e.Source))
            {
                _placePending = true;
                _placeDragging = false;
                _placeStartPaper = e.GetPosition(_paper);
                _placeStartScreen = e.GetPosition(this);
                _ghostZoom = 0;
                e.Pointer.Capture(_canvasViewport);
                e.Handled = true;
            }
            return;
        }
        if (props.IsLeftButtonPressed && RulerOrientationAt(e) is { } orientation && vm.ActiveTemplate is { } tpl)
        {
            // Dragging out of a ruler creates a guide at the pointer.
            var p = e.GetPosition(_paper);
            var guide = new DesignerGuide { Orientation = orientation };
            guide.PositionPx = orientation == GuideOrientation.Vertical ? p.X : p.Y;
            tpl.Guides.Add(guide);
            _isCreatingGuide = true;
            _selectedGuide = guide;
            StartGuideDrag(guide, 0, e);
        }
    }

    private void OnCanvasViewportPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_paper is null) return;
        if (_placePending)
        {
            var s = e.GetPosition(this);
            double dx = s.X - _placeStartScreen.X, dy = s.Y - _placeStartScreen.Y;
            if (!_placeDragging && dx * dx + dy * dy < DragThreshold * DragThreshold) return;
            _placeDragging = true;
            ShowPlacementGhost(_placeStartPaper, e.GetPosition(_paper));
            e.Handled = true;
            return;
        }
        if (_isGuideDragging && _dragGuide is { } guide)
        {
            var s = e.GetPosition(this);
            if (!_guideDragMoved && Math.Abs(s.X - _guideDragStartScreen.X) + Math.Abs(s.Y - _guideDragStartScreen.Y) < DragThreshold)
                return;
            _guideDragMoved = true;
            var p = e.GetPosition(_paper);
            guide.PositionPx = (_dragGuideOrientation == GuideOrientation.Vertical ? p.X : p.Y) - _guideDragOffset;
            // Dropping a guide back onto a ruler removes it.
            _guideOverRuler = RulerOrientationAt(e) is not null;
            e.Handled = true;
        }
    }

    private void OnCanvasViewportPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (Vm is not { } vm || _paper is null) return;
        if (_placePending)
        {
            _placePending = false;
            e.Pointer.Capture(null);
            HidePlacementGhost();
            var end = e.GetPosition(_paper);
            if (!_placeDragging)
                vm.PlaceAt(_placeStartPaper.X, _placeStartPaper.Y);
            else if (vm.IsLineToolActive)
                vm.PlaceLine(_placeStartPaper, end);
            else
            {
                var r = MarqueeRect(_placeStartPaper, end);
                vm.PlaceIn(r.X, r.Y, Math.Max(r.Width, MinElementSize), Math.Max(r.Height, MinElementSize));
            }
            _placeDragging = false;
            e.Handled = true;
            return;
        }
        if (_isGuideDragging)
        {
            var guide = _dragGuide;
            bool remove = _guideOverRuler || (_isCreatingGuide && !_guideDragMoved);
            EndGuideDrag();
            e.Pointer.Capture(null);
            if (guide is not null && remove)
                vm.ActiveTemplate?.Guides.Remove(guide);
            e.Handled = true;
        }
    }

    private void OnGuidePointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        EndGuideDrag();
        if (_placePending)
        {
            _placePending = false;
            _placeDragging = false;
            HidePlacementGhost();
        }
    }

    private bool IsOnCanvasHost(object? source)
        => _canvasHost is not null && source is Visual v
           && (ReferenceEquals(v, _canvasHost) || _canvasHost.IsVisualAncestorOf(v));

    /// <summary>指针落在哪条标尺上：上方标尺拖出水平线，左侧标尺拖出竖直线。</summary>
    private GuideOrientation? RulerOrientationAt(PointerEventArgs e)
    {
        if (IsOverRuler(_rulerH, e)) return GuideOrientation.Horizontal;
        if (IsOverRuler(_rulerV, e)) return GuideOrientation.Vertical;
        return null;
    }

    private static bool IsOverRuler(Control? ruler, PointerEventArgs e)
    {
        if (ruler is not { IsEffectivelyVisible: true }) return false;
        var p = e.GetPosition(ruler);
        return p.X >= 0 && p.Y >= 0 && p.X < ruler.Bounds.Width && p.Y < ruler.Bounds.Height;
    }

    /// <summary>按在纸张坐标 pPaper 附近（4 屏幕像素内）的参考线。</summary>
    private DesignerGuide? HitManualGuide(Point pPaper)
    {
        if (Vm is not { ActiveTemplate: { } tpl } vm) return null;
        double tolerance = 4 / Math.Max(vm.ZoomLevel, 0.01);
        return tpl.Guides
            .Select(g => (Guide: g, Distance: Math.Abs((g.Orientation == GuideOrientation.Vertical ? pPaper.X : pPaper.Y) - g.PositionPx)))
            .Where(x => x.Distance <= tolerance)
            .OrderBy(x => x.Distance)
            .Select(x => x.Guide)
            .FirstOrDefault();
    }

    private void BeginManualGuideDrag(DesignerGuide guide, Point pPaper, PointerPressedEventArgs e)
    {
        _isCreatingGuide = false;
        _selectedGuide = guide;
        RenderManualGuides();
        double at = guide.Orientation == GuideOrientation.Vertical ? pPaper.X : pPaper.Y;
        StartGuideDrag(guide, at - guide.PositionPx, e);
    }

    private void StartGuideDrag(DesignerGuide guide, double offset, PointerPressedEventArgs e)
    {
        _dragGuide = guide;
        _dragGuideOrientation = guide.Orientation;
        _isGuideDragging = true;
        _guideDragMoved = false;
        _guideOverRuler = false;
        _guideDragOffset = offset;
        _guideOriginalMm = guide.PositionMm;
        _guideDragStartScreen = e.GetPosition(this);
        // Captured by the viewport, so the moves keep coming through its tunnel handlers.
        e.Pointer.Capture(_canvasViewport);
        e.Handled = true;
    }

    private void EndGuideDrag()
    {
        _isGuideDragging = false;
        _isCreatingGuide = false;
        _dragGuide = null;
        _guideOverRuler = false;
    }

    /// <summary>参考线在纸张坐标里的位置（vertical = 竖直线的 X）。</summary>
    private System.Collections.Generic.IEnumerable<double> ManualGuideCoordinates(bool vertical)
    {
        var want = vertical ? GuideOrientation.Vertical : GuideOrientation.Horizontal;
        return Vm?.ActiveTemplate?.Guides.Where(g => g.Orientation == want).Select(g => g.PositionPx).ToList()
               ?? Enumerable.Empty<double>();
    }

    // ── 放置预览 ──

    private void ShowPlacementGhost(Point start, Point end)
    {
        if (_ghostLayer is null || Vm is not { } vm) return;
        double zoom = Math.Max(vm.ZoomLevel, 0.01);
        if (Math.Abs(_ghostZoom - zoom) > 0.0001)
        {
            _ghostZoom = zoom;
            if (_ghost is not null) _ghost.StrokeThickness = 1 / zoom;
            if (_ghostLine is not null) _ghostLine.StrokeThickness = 1 / zoom;
            if (_ghostLabelHost is not null) _ghostLabelHost.RenderTransform = new ScaleTransform(1 / zoom, 1 / zoom);
        }
        _ghostLayer.IsVisible = true;
        var r = MarqueeRect(start, end);
        bool line = vm.IsLineToolActive;
        if (_ghost is not null)
        {
            _ghost.IsVisible = !line;
            Canvas.SetLeft(_ghost, r.X);
            Canvas.SetTop(_ghost, r.Y);
            _ghost.Width = r.Width;
            _ghost.Height = r.Height;
        }
        if (_ghostLine is not null)
        {
            _ghostLine.IsVisible = line;
            _ghostLine.StartPoint = start;
            _ghostLine.EndPoint = end;
        }
        if (_ghostLabelHost is not null)
        {
            Canvas.SetLeft(_ghostLabelHost, end.X + 4 / zoom);
            Canvas.SetTop(_ghostLabelHost, end.Y + 4 / zoom);
        }
        if (_ghostLabel is not null)
            _ghostLabel.Text = $"{r.Width * 0.26458333333333334:0.#} × {r.Height * 0.26458333333333334:0.#}";
    }

    private void HidePlacementGhost()
    {
        if (_ghostLayer is not null) _ghostLayer.IsVisible = false;
    }

    // ── 缩放 ──

    /// <summary>Ctrl + 滚轮（触控板捏合同样带 Ctrl）以指针为中心缩放；普通滚轮照常滚动。</summary>
    private void OnCanvasPointerWheel(object? sender, PointerWheelEventArgs e)
    {
        if (Vm is not { } vm || _canvasScroll is null) return;
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.Delta.Y == 0) return;
        double factor = e.Delta.Y > 0 ? 1.1 : 1 / 1.1;
        ApplyZoomAtomic(vm.ZoomLevel * factor, e.GetPosition(_canvasScroll), force: false);
        vm.StatusText = "缩放：" + vm.ZoomDisplay;
        e.Handled = true;
    }

    /// <summary>
    /// 提交缩放并让视口点 anchor 下的内容留在原处。force 为 false 时缩放未变则不动。
    /// </summary>
    private void ApplyZoomAtomic(double z, Point anchor, bool force)
    {
        if (Vm is not { } vm || _canvasScroll is null) return;
        z = Math.Clamp(z, 0.1, 8.0);
        if (!force && Math.Abs(z - vm.ZoomLevel) < 1e-6) return;
        var content = ViewportToContent(anchor, vm.ZoomLevel);
        _applyingZoomCommit = true;
        vm.ZoomLevel = z;
        _applyingZoomCommit = false;
        _lastAppliedZoom = vm.ZoomLevel;
        _userZoomed = true;
        ScrollContentPointTo(content, anchor, vm.ZoomLevel);
        UpdateCanvasOverlay(_lastMouse);
    }

    /// <summary>布局跟上新缩放后，把内容点 content 滚到视口点 viewportPoint。</summary>
    private void ScrollContentPointTo(Point content, Point viewportPoint, double zoom)
    {
        if (_canvasScroll is not { } sc) return;
        SyncCanvasContentSize();
        sc.UpdateLayout();
        sc.Offset = new Vector(
            Math.Max(0, content.X * zoom - viewportPoint.X),
            Math.Max(0, content.Y * zoom - viewportPoint.Y));
    }

    /// <summary>捏合预览：在 LayoutTransformControl 上以 anchorLocal 为中心缩放 k 倍（k = 1 清除）。</summary>
    private void ApplyPreviewTransform(double k, Point anchorLocal)
    {
        if (_canvasLtc is null) return;
        _canvasLtc.RenderTransform = Math.Abs(k - 1) < 1e-6
            ? null
            : new MatrixTransform(new Matrix(k, 0, 0, k, anchorLocal.X * (1 - k), anchorLocal.Y * (1 - k)));
    }

    /// <summary>内容在该缩放下是否只有视口那么大（页面加边距放得下）。</summary>
    private static bool IsViewportSizedContent(double contentPx, double viewportPx, double zoom)
        => contentPx * Math.Max(zoom, 0.01) <= viewportPx + 0.5;

    /// <summary>用户缩放过后窗口尺寸变化：稍候重新居中（只执行最后一次请求）。</summary>
    private void ScheduleSizeRecenter()
    {
        int token = ++_sizeRecenterToken;
        DispatcherTimer.RunOnce(() =>
        {
            if (token != _sizeRecenterToken) return;
            _pendingCenter = true;
            _centerAttempts = 0;
            ApplyPendingCenter();
        }, TimeSpan.FromMilliseconds(120));
    }

    // ── 触屏：双指捏合 ──

    private void OnCanvasTouchPressed(object? sender, PointerPressedEventArgs e)
    {
        // Handles and hit bands grow for fingers (GripScale).
        _touchMode = e.Pointer.Type == PointerType.Touch;
        if (e.Pointer.Type != PointerType.Touch || _canvasScroll is null || Vm is not { } vm) return;
        long now = Environment.TickCount64;
        // Touches whose release never arrived are dropped.
        foreach (var stale in _touchPressedAt.Where(kv => now - kv.Value > TouchStaleMs).Select(kv => kv.Key).ToList())
        {
            _touchPoints.Remove(stale);
            _touchPressedAt.Remove(stale);
        }
        _touchPoints[e.Pointer.Id] = e.GetPosition(_canvasScroll);
        _touchPressedAt[e.Pointer.Id] = now;
        if (_pinching || _touchPoints.Count != 2) return;

        // The second finger turns a drag into a pinch: the element goes back where it was.
        CancelLongPress();
        if (_isDragging)
        {
            foreach (var kv in _origins) { kv.Key.X = kv.Value.X; kv.Key.Y = kv.Value.Y; }
            _origins.Clear();
            _isDragging = false;
            HideAlignGuides();
        }
        var pts = _touchPoints.Values.ToArray();
        _pinching = true;
        _pinchBaseZoom = vm.ZoomLevel;
        _pinchBaseDistance = Math.Max(1, TouchDistance(pts[0], pts[1]));
        _pinchCurrentDistance = _pinchBaseDistance;
        _pinchCenterViewport = new Point((pts[0].X + pts[1].X) / 2, (pts[0].Y + pts[1].Y) / 2);
        var off = _canvasScroll.Offset;
        _pinchAnchorLocal = new Point(off.X + _pinchCenterViewport.X, off.Y + _pinchCenterViewport.Y);
        _pinchPreviewScale = 1;
        _pinchPreviewActive = false;
        _pinchRebasing = false;
        _pinchLastMoveAt = now;
        SuspendCanvasScrollGesture();
        StartPinchPauseWatch();
        e.Handled = true;
    }

    private void OnCanvasTouchMoved(object? sender, PointerEventArgs e)
    {
        if (e.Pointer.Type != PointerType.Touch || _canvasScroll is null) return;
        if (!_touchPoints.ContainsKey(e.Pointer.Id)) return;
        _touchPoints[e.Pointer.Id] = e.GetPosition(_canvasScroll);
        if (!_pinching || _touchPoints.Count < 2) return;
        e.Handled = true;
        if (_pinchRebasing) return;
        var pts = _touchPoints.Values.ToArray();
        _pinchCurrentDistance = TouchDistance(pts[0], pts[1]);
        _pinchLastMoveAt = Environment.TickCount64;
        double zoom = Math.Clamp(_pinchBaseZoom * _pinchCurrentDistance / Math.Max(_pinchBaseDistance, 1), 0.1, 8.0);
        _pinchPreviewScale = zoom / Math.Max(_pinchBaseZoom, 0.01);
        ApplyPinchPreview(_pinchPreviewScale);
    }

    private void OnCanvasTouchReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.Pointer.Type != PointerType.Touch) return;
        _touchPoints.Remove(e.Pointer.Id);
        _touchPressedAt.Remove(e.Pointer.Id);
        if (!_pinching) return;
        e.Handled = true;
        if (_touchPoints.Count < 2) EndPinch();
    }

    private void OnCanvasPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        _touchPoints.Remove(e.Pointer.Id);
        _touchPressedAt.Remove(e.Pointer.Id);
        if (_pinching && _touchPoints.Count < 2) EndPinch();
    }

    // ── 长按（触屏）：打开元素属性浮层 ──

    private void BeginLongPress(Control container, Point screen)
    {
        CancelLongPress();
        _longPressContainer = container;
        _longPressScreen = screen;
        if (_longPressTimer is null)
        {
            _longPressTimer = new DispatcherTimer { Interval = LongPressDuration };
            _longPressTimer.Tick += (_, _) =>
            {
                var target = _longPressContainer;
                CancelLongPress();
                if (target is null || Vm is not { } vm) return;
                vm.QuickPanel = MainViewModel.QuickPanelKind.ElementProps;
                SyncQuickPanelPlacement(target);
            };
        }
        _longPressTimer.Start();
    }

    private void CancelLongPress()
    {
        _longPressTimer?.Stop();
        _longPressContainer = null;
    }

    // ── 元素列表：按下记录拖动排序的起点 ──

    private void OnElementListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_elementList is null || !e.GetCurrentPoint(_elementList).Properties.IsLeftButtonPressed) return;
        // Text selection in the rename box is not a drag.
        if (e.Source is Visual v && v.FindAncestorOfType<TextBox>(true) is not null) return;
        var p = e.GetPosition(_elementList);
        _listDragElement = ElementAt(p);
        _listDragStartY = p.Y;
        _listDragging = false;
    }

    // ── 窗口级（整个主界面，隧道阶段） ──

    /// <summary>按在改名框以外的地方提交进行中的改名。</summary>
    private void OnAppBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is Visual v && v.FindAncestorOfType<TextBox>(true) is not null) return;
        CommitPendingNameEdits();
    }

    /// <summary>在空白处抬起：画布拿回键盘焦点并收起软键盘。按下时已隐去的源（双击页签名换成了改名框）不算空白处。</summary>
    private void OnAppBarPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.Source is Visual { IsEffectivelyVisible: true } v && !IsPaneInteractiveHit(v, this))
            OnBareAreaPointerPressed();
    }

    /// <summary>按在浮层之外关闭快捷浮层。</summary>
    private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Vm is not { } vm || vm.QuickPanel == MainViewModel.QuickPanelKind.None) return;
        if (e.Source is Visual v && !IsInsideQuickPanel(v))
            CloseQuickPanel();
    }

    private void OnWindowPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_longPressContainer is null) return;
        var p = e.GetPosition(this);
        double dx = p.X - _longPressScreen.X, dy = p.Y - _longPressScreen.Y;
        if (dx * dx + dy * dy > LongPressSlop * LongPressSlop) CancelLongPress();
    }

    private void OnWindowPointerReleased(object? sender, PointerReleasedEventArgs e) => CancelLongPress();
}
