/*
 * Runs the pointer side of canvas editing: hover cursors, table cell range selection, resizing,
 * line thickness and endpoint drags, rotation, group dragging with snap guides and edge
 * auto-scroll, marquee selection, and inline text editing setup. The gesture flags and the
 * `_orig*` and `_origins` snapshots are set up when a gesture starts. Each move recomputes
 * geometry from those snapshots. On release the flags are cleared, and an undo command is pushed
 * only if something actually changed. Inline editing first marks the view model and element as
 * editing, then finds and wires the TextBox in a callback posted at Loaded priority, once its
 * template exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input.Platform;
using BelreLia.Models;
using BelreLia.Core.Geometry;
using BelreLia.Commands;
using Avalonia.Media.Imaging;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// The order of the checks below is the precedence of gestures: placement, preview, long-press
    /// slop, cell click or range drag, hover cursor, resize, rotate, and finally element drag. Each
    /// branch returns, so only one of them acts per move.
    /// </summary>
    private void OnElementPointerMoved(object? sender, PointerEventArgs e)
    {
        if (Vm == null) return;
        if (sender is not Control ctrl || ctrl.DataContext is not ElementBase el)
            return;
        if (_paper == null) return;

        // 放置模式下光标变十字，并抢在通用光标逻辑之前返回。
        if (Vm.IsPlacing)
        {
            ctrl.Cursor = CursorCross;
            return;
        }

        // 预览打印模式：任何画布区域都不变光标，仅保留默认箭头；同时跳过一切指针交互逻辑。
        if (Vm.IsPreviewMode)
        {
            ctrl.Cursor = CursorDefault;
            return;
        }

        // 长按面板预览：手指允许轻微抖动（12 单位）；一旦超出则取消长按。
        if (_longPressContainer != null)
        {
            var lp = e.GetPosition(this);
            double ldx = lp.X - _longPressScreen.X, ldy = lp.Y - _longPressScreen.Y;
            // Squared distances are compared so no square root is needed. With a slop of 12, a
            // move of (8, 9) gives 145 ≤ 144? No, 145 > 144, so the long press is cancelled.
            if (ldx * ldx + ldy * ldy > LongPressSlop * LongPressSlop) CancelLongPress();
        }

        // 单元格按住左键点击（可能拖动范围选择）：落下后移动距离够大 → 进入框选。
        // 以屏幕距离阈值（4 单位）判定，低于阈值仍视作点击，不产生误选中。
        if (_isCellPendingClick)
        {
            var sp = e.GetPosition(this);
            double dx = sp.X - _dragStart.X, dy = sp.Y - _dragStart.Y;
            // 16 is the square of the 4-unit threshold. Below it the event is marked handled, so a
            // small jitter neither reaches the hover or drag code nor starts a range selection.
            if (dx * dx + dy * dy < 16) { e.Handled = true; return; }
            _isCellPendingClick = false;
            _isCellDragSelecting = true;
        }
        // Once range selection has begun, every move re-hits the cell under the pointer and passes
        // it to `SelectCells`. Dragging back over earlier cells therefore updates the range as
        // well.
        if (_isCellDragSelecting && _cellPendingTable is { } cPend)
        {
            // Pointer coordinates are in paper space and must be mapped into the table's local
            // frame before cell hit-testing, so a rotated or offset table still resolves the right
            // row and column.
            var cl = ToTableLocal(cPend, e.GetPosition(_paper));
            var (row, col) = HitTestCell(cPend, cl);
            Vm.SelectCells(cPend, row, col, true);
            e.Handled = true;
            return;
        }

        // ===== 悬停光标（非拖拽/缩放/旋转时） =====
        if (!_isDragging && !_isResizing && !_isRotating)
        {
            if (el.IsLocked)
            {
                ctrl.Cursor = CursorDefault;
                return;
            }
            var pos = e.GetPosition(_paper);
            // Only selected elements offer resize or rotate handles. Unselected elements fall
            // straight to the move or edit cursor chosen from the pointer position.
            string? h = Vm.SelectedElements.Contains(el) ? HandleAt(el, pos) : null;
            ctrl.Cursor = h != null ? DirToCursor(el, h) : ElementCursor(el, pos);
            return;
        }

        // Within a resize, a thickness drag takes priority over an endpoint drag, and both apply
        // only when the grabbed element is a line. Any other case uses the generic bounds resize.
        if (_isResizing && _handleEl != null)
        {
            var p = e.GetPosition(_paper);
            if (_isThicknessDrag &&
                _handleEl is LineElement tLine)
            {
                ApplyThicknessDrag(tLine, p);
            }
            else if (_isEndpointDrag &&
                _handleEl is LineElement ep)
            {
                ApplyEndpointDrag(ep, p, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            }
            else
            {
                // Shift 锁定等比缩放。
                bool proportional = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                ApplyResize(_handleEl, p, proportional);
            }
            e.Handled = true;
            return;
        }

        if (_isRotating && _handleEl != null)
        {
            ApplyRotate(_handleEl, e.GetPosition(_paper),
                e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            e.Handled = true;
            return;
        }

        // 拖拽
        var pPaper = e.GetPosition(_paper);
        // The delta is always measured from the gesture's starting paper point, and the positions
        // are rebuilt from the stored origins. Repeated moves therefore never accumulate rounding
        // drift.
        double rawDx = pPaper.X - _dragStartPaper.X;
        double rawDy = pPaper.Y - _dragStartPaper.Y;

        // The union box of all dragged elements at their original positions is needed so snapping
        // treats the whole group as one rectangle. It stays all zeros when nothing is being
        // dragged.
        double minX = 0, minY = 0, maxRight = 0, maxBottom = 0;
        bool hasOrigins = _origins.Count > 0;
        if (hasOrigins)
        {
            (minX, minY, maxRight, maxBottom) = OriginsBounds();
        }

        if (hasOrigins && Vm.IsSnapEnabled)
        {
            // The group box, shifted by the raw delta, is probed against snap targets built from
            // the dragged set, the page size, the zoom and the manual guides. If raw dx is 7.6 and
            // `snap.Dx` is -0.6, the group lands at an offset of exactly 7.0.
            var snap = ElementAlignSnap.Find(
                new ElementBounds(minX + rawDx, minY + rawDy, maxRight - minX, maxBottom - minY),
                SnapProbe.AllX, SnapProbe.AllY,
                SnapTargets(_origins.Keys), Vm.PageWidthPx, Vm.PageHeightPx, Vm.ZoomLevel,
                ManualGuideCoordinates(true), ManualGuideCoordinates(false));
            rawDx += snap.Dx;
            rawDy += snap.Dy;
            ShowAlignGuides(snap);
        }
        else HideAlignGuides();

        // Every dragged element gets the same corrected delta added to its own origin, so the
        // elements keep their relative layout.
        foreach (var kv in _origins)
        {
            kv.Key.X = kv.Value.X + rawDx;
            kv.Key.Y = kv.Value.Y + rawDy;
        }
        // Spacing guides are computed from the post-snap box, so they show the positions the
        // elements actually took.
        if (hasOrigins && Vm.IsSnapEnabled)
            ShowSpacingGuides(new ElementBounds(minX + rawDx, minY + rawDy, maxRight - minX, maxBottom - minY), _origins.Keys);
        else HideSpacingGuides();
        // The viewport-relative pointer position drives auto-scroll. A drag held near an edge
        // keeps scrolling on each move event.
        AutoScrollCanvas(e.GetPosition(_canvasScroll));
        e.Handled = true;
    }

    /// <summary>拖拽/缩放时指针进入视口边缘带则自动卷动：按指针进入边缘带的深度线性加速。
    /// 指针在可视视口内的坐标作入参（边缘带 30 单位，最大速度 30 单位/步）。</summary>
    private void AutoScrollCanvas(Point viewport)
    {
        if (_canvasScroll == null) return;
        var vp = _canvasScroll.Viewport;
        if (vp.Width <= 0 || vp.Height <= 0) return;
        const double edge = 30;
        double dx = 0, dy = 0;
        // The formula reduces to -(edge - X), so speed grows linearly with depth into the band. At
        // X = 10 the offset changes by -20, and at X = 0 by -30. A pointer beyond the edge
        // (negative X) scrolls faster still.
        if (viewport.X < edge) dx = -edge * (edge - viewport.X) / edge;
        else if (viewport.X > vp.Width - edge) dx = edge * (viewport.X - (vp.Width - edge)) / edge;
        if (viewport.Y < edge) dy = -edge * (edge - viewport.Y) / edge;
        else if (viewport.Y > vp.Height - edge) dy = edge * (viewport.Y - (vp.Height - edge)) / edge;
        if (dx == 0 && dy == 0) return;
        var o = _canvasScroll.Offset;
        double maxX = Math.Max(0, _canvasScroll.Extent.Width - vp.Width);
        double maxY = Math.Max(0, _canvasScroll.Extent.Height - vp.Height);
        // The new offset is clamped to [0, extent - viewport]. When the content is smaller than
        // the viewport, `maxX` is 0 and there is no horizontal scroll.
        double nx = Math.Clamp(o.X + dx, 0, maxX), ny = Math.Clamp(o.Y + dy, 0, maxY);
        // Changes under 0.01 are skipped, so pinning at a scroll limit does not keep reassigning
        // the same offset.
        if (Math.Abs(nx - o.X) > 0.01 || Math.Abs(ny - o.Y) > 0.01)
            _canvasScroll.Offset = new Vector(nx, ny);
    }

    /// <summary>
    /// Shared cleanup runs first for every release: ruler peek, long press and scroll gesture.
    /// After that, exactly one of the cell, resize, rotate or drag endings runs, in the same
    /// precedence as the move handler.
    /// </summary>
    private void OnElementPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (Vm == null) return;
        // 手势结束时收起标尺预览
        Vm.SetRulerPeek(false);
        CancelLongPress();
        ResumeCanvasScrollGesture();   // 指针手势结束后恢复画布滚动手势
        // 单元格手势结束：清除待定点击/范围选状态，保持当前选中
        if (_isCellPendingClick || _isCellDragSelecting)
        {
            _isCellPendingClick = false;
            _isCellDragSelecting = false;
            _cellPendingContainer = null;
            _cellPendingTable = null;
            if (sender is Control) e.Pointer.Capture(null);
            e.Handled = true;
            return;
        }
        // 画布级手势：缩放/旋转/拖拽的释放须响应指针在画布外的松手，否则拖动会一直粘连
        if (_isResizing && _handleEl != null)
        {
            var el = _handleEl;
            // The mode flags are copied into locals before being cleared, so the branching below
            // still knows which kind of resize just ended.
            bool endpoint = _isEndpointDrag, thickness = _isThicknessDrag;
            _isResizing = false; _isEndpointDrag = false; _isThicknessDrag = false;
            _handleEl = null;
            HideSnapMarker();
            HideAlignGuides();
            if (thickness && el is LineElement tLine)
                Vm.StatusText = $"线条粗细：{tLine.Thickness:0.#}";
            else if (endpoint && el is LineElement eline)
            {
                // A line endpoint drag can change X, Y, Width and Rotation, so any of these moving
                // more than 0.01 records an undo entry. A click on the handle with no motion
                // records nothing.
                if (Math.Abs(eline.X - _origX) > 0.01 || Math.Abs(eline.Y - _origY) > 0.01
                    || Math.Abs(eline.Width - _origW) > 0.01 || Math.Abs(eline.Rotation - _origRotation) > 0.01)
                    Vm.UndoStack.Execute(new LineEndpointsCommand(eline,
                        _origX, _origY, _origW, _origRotation, eline.X, eline.Y, eline.Width, eline.Rotation));
                Vm.StatusText = "线条：" + Vm.LineInfoText;
            }
            else if (Changed(el))
            {
                // Text elements also record their old and new font size, because `ApplyResize`
                // scales the font with width. Non-text elements pass 0 for the new size.
                Vm.UndoStack.Execute(new BoundsElementCommand(el,
                    _origX, _origY, _origW, _origH, el.X, el.Y, el.Width, el.Height,
                    _origFontSize, (el as TextElement)?.FontSize ?? 0));
                Vm.StatusText = $"尺寸：{el.Width:0.#} × {el.Height:0.#}";
            }
            Vm.NotifyElementGeometryChanged();
            if (sender is Control) e.Pointer.Capture(null);
            e.Handled = true;
            return;
        }
        if (_isRotating && _handleEl != null)
        {
            var el = _handleEl;
            _isRotating = false; _handleEl = null;
            // A rotate with no angle change is not pushed to the undo stack, but geometry
            // listeners are still notified.
            if (Math.Abs(el.Rotation - _origRotation) > 0.01)
                Vm.UndoStack.Execute(new RotationCommand(el, _origRotation, el.Rotation));
            Vm.NotifyElementGeometryChanged();
            if (sender is Control) e.Pointer.Capture(null);
            e.Handled = true;
            return;
        }
        // A release with no active drag returns without marking the event handled, leaving it to
        // other handlers.
        if (!_isDragging) return;
        _isDragging = false;
        var pPaper = e.GetPosition(this);
        double rawDx = pPaper.X - _dragStart.X, rawDy = pPaper.Y - _dragStart.Y;
        // The movement test uses view coordinates and the same 4-unit threshold (16 squared). This
        // decides whether the gesture was a click, independent of zoom.
        bool hasMovement = rawDx * rawDx + rawDy * rawDy >= 16;
        // The origins are handed to the view model before `_origins` is cleared, since they hold
        // the pre-drag positions the commit needs.
        Vm.CommitDrag(_origins);
        Vm.NotifyElementGeometryChanged();
        HideAlignGuides();
        _origins.Clear();

        // 单击（未拖动）的多选 → 收敛为单选该元素
        if (!hasMovement && _pendingCollapseTo != null)
        {
            Vm.SelectElement(_pendingCollapseTo);
        }
        _pendingCollapseTo = null;

        if (sender is Control) e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// Uses the same 0.01 tolerance as the other release checks, so floating-point noise from a
    /// zero-distance resize does not create an undo entry.
    /// </summary>
    private bool Changed(ElementBase el)
    {
        return Math.Abs(el.X - _origX) > 0.01 || Math.Abs(el.Y - _origY) > 0.01 ||
               Math.Abs(el.Width - _origW) > 0.01 || Math.Abs(el.Height - _origH) > 0.01;
    }

    /// <summary>
    /// Tables with an active cell selection return no handle, so presses there reach cell selection
    /// instead of starting a resize.
    /// </summary>
    private string? HandleAt(ElementBase el, Point pPaper)
    {
        // 表格单元格选区激活时不提供缩放手柄
        if (el is TableElement tbl && tbl.IsCellSelectionActive)
            return null;
        return HitTestHandle(el, pPaper);
    }

    private string? HitTestHandle(ElementBase el, Point pPaper)
    {
        // The zoom is floored at 0.01 to avoid division by zero. Grab sizes below are screen-space
        // values divided by zoom, so handles stay the same size on screen at any zoom.
        double zoom = Math.Max(Vm?.ZoomLevel ?? 1.0, 0.01);
        double gripScale = GripScale;
        double gripPx = 1.0;
        double gripStroke = Math.Max(1, Math.Round(SelFrameWidth * gripPx));
        // This is half the difference between the rounded handle size and the frame stroke. For
        // example, a handle of 8 and a stroke of 1 give 3.5, the amount a handle extends past the
        // stroke on each side.
        double gripExpand = Math.Max(0, (Math.Max(1, Math.Round(SelHandleSize * gripPx)) - gripStroke) / 2);

        // 手柄中心从选框边沿外移；命中测试围绕外移后的绘制位置进行。
        double gripOff = HandleCenterOffset(el, zoom, gripPx);
        var thick = el.SelectionFrameOutset;
        var gripOutset = new Thickness(thick.Left + gripOff, thick.Top + gripOff, thick.Right + gripOff, thick.Bottom + gripOff);
        var box = DrawnBoxOf(el);
        var raw = ElementGeometry.HitTestHandle(new ElementBounds(box.X, box.Y, box.Width, box.Height),
            el.Rotation, pPaper.X, pPaper.Y,
            HandleGrab * gripScale / zoom, gripExpand / zoom + RotateHandleOffset * gripPx / zoom,
            el.HorizontalResizeOnly, gripOutset);
        // 线条的上/下手柄仅在指针位于对应一侧时命中
        if ((raw == "T" || raw == "B") && el is LineElement lineResize)
        {
            double r = lineResize.Rotation * Math.PI / 180;
            // This is the signed distance of the pointer from the line's axis in the line's
            // rotated frame. The axis passes through (X + Width/2, Y) at the line's rotation
            // angle.
            double dy = -(pPaper.X - (lineResize.X + lineResize.Width / 2)) * Math.Sin(r) + (pPaper.Y - lineResize.Y) * Math.Cos(r);
            // "T" only counts when the pointer is on the negative side of the axis, and "B" only
            // on the positive side. This keeps the two overlapping handles of a thin line from
            // grabbing the wrong edge.
            if (raw == "T" ? dy >= 0 : dy <= 0) return null;
        }
        return raw;
    }

    /// <summary>线条上/下边沿拖拽调整粗细：指针到线条中轴的垂直距离 ×2 得粗细，
    /// 以 0.5 为单位吸附（远离零取整），钳到 [0.5, 40]。</summary>
    private void ApplyThicknessDrag(LineElement line, Point pPaper)
    {
        double cx = line.X + line.Width / 2;   // 线条水平中心
        double r = line.Rotation * Math.PI / 180;
        double perp = Math.Abs(-(pPaper.X - cx) * Math.Sin(r) + (pPaper.Y - line.Y) * Math.Cos(r));   // 指针到中轴的距离
        // For example, a perpendicular distance of 3.3 gives a raw thickness of 6.6. Then 6.6 /
        // 0.5 = 13.2 rounds to 13, giving 6.5.
        double snapped = Math.Round(perp * 2 / 0.5, MidpointRounding.AwayFromZero) * 0.5;
        line.Thickness = Math.Clamp(snapped, 0.5, 40);
    }

    /// <summary>
    /// Diagonal pairs share a cursor because opposite corners resize along the same axis. Any
    /// unrecognised direction string falls back to the move cursor.
    /// </summary>
    private static Cursor DirToCursor(string dir) => dir switch
    {
        "TL" or "BR" => CursorTL,
        "TR" or "BL" => CursorTR,
        "B" or "T" => CursorNS,
        "L" or "R" => CursorWE,
        "ROT" => CursorRotate,
        _ => CursorMove,
    };

    /// <summary>线条的左右端点手柄使用十字光标，其余按方向取光标。</summary>
    private static Cursor DirToCursor(ElementBase el, string dir) =>
        (el is LineElement && dir is "L" or "R") ? CursorCross : DirToCursor(dir);

    /// <summary>按指针所在位置给出悬停光标：表格边框为移动，表格内部为编辑；
    /// 文本类元素边缘区为移动，其余为编辑；非文本类元素一律为移动。</summary>
    private static Cursor ElementCursor(ElementBase el, Point pPaper)
    {
        if (el is TableElement tablePointer)
            return IsOnTableBorder(tablePointer, ToTableLocal(tablePointer, pPaper))
                ? CursorMove
                : CursorIBeam;
        if (el is not TextElement) return CursorMove;
        // 元素内距边缘 6 单位以内视为移动区，其余为文本编辑区
        var (lx, ly) = ElementGeometry.ToLocal(new ElementBounds(el.X, el.Y, el.Width, el.Height),
            el.Rotation, pPaper.X, pPaper.Y);
        // A pointer outside the element's local box is not "inside", so it also gets the I-beam
        // rather than the move cursor.
        bool inside = lx >= 0 && ly >= 0 && lx <= el.Width && ly <= el.Height;
        bool onEdge = inside && (lx <= 6 || ly <= 6
                      || el.Width - lx <= 6 || el.Height - ly <= 6);
        return onEdge ? CursorMove : CursorIBeam;
    }

    /// <summary>拖拽线条端点：端点几何交由 <see cref="LineElement.MoveEndpoint" /> 处理。
    /// 按住修饰键时按 15° 吸附方向，否则吸附到对齐点。</summary>
    private void ApplyEndpointDrag(LineElement line, Point pPaper, bool snapAngle)
    {
        if (snapAngle)
        {
            // 相对固定端按 15° 吸附方向，保持长度
            double wdx = pPaper.X - _lineAnchor.X, wdy = pPaper.Y - _lineAnchor.Y;   // _lineAnchor = 固定端
            double dist = Math.Sqrt(wdx * wdx + wdy * wdy);
            // The angle is rounded to a multiple of 15° while the anchor-to-pointer distance is
            // kept. A pointer at 37° gives 37 / 15 ≈ 2.47, which rounds to 2, so the endpoint goes
            // to 30°.
            double angRad = Math.Round(Math.Atan2(wdy, wdx) * 180 / Math.PI / 15) * 15 * Math.PI / 180;
            pPaper = new Point(_lineAnchor.X + dist * Math.Cos(angRad),
                               _lineAnchor.Y + dist * Math.Sin(angRad));
        }
        else
        {
            pPaper = SnapLinePoint(pPaper, line);
        }
        line.MoveEndpoint(_endpointIsStart, pPaper);
        Vm?.NotifyElementGeometryChanged();
    }

    private void ApplyResize(ElementBase el, Point pPaper, bool proportional)
    {
        // The resize is computed from the bounds at gesture start and the total pointer offset
        // since the handle was grabbed, not incrementally. Repeated moves are therefore exact. The
        // element's horizontal-only flag is forwarded so those elements keep their height.
        var r = ElementGeometry.Resize(
            new ElementBounds(_origX, _origY, _origW, _origH), _origRotation,
            _handleDir, pPaper.X - _handleStart.X, pPaper.Y - _handleStart.Y,
            4, proportional,
            el.HorizontalResizeOnly);
        // 未旋转且非等比缩放时吸附到对齐目标
        if (!proportional && Math.Abs(_origRotation) < 0.01)
            r = SnapResizeResult(r, el);
        // The four bounds properties are written from a single result, so position and size stay
        // consistent for the chosen handle.
        el.Width = r.Width;
        el.Height = r.Height;
        el.X = r.X;
        el.Y = r.Y;
        // 文本类同步字号，使字符随宽度缩放
        if (el is TextElement te && _origFontSize > 0 && _origW > 0)
            te.FontSize = Math.Max(1, _origFontSize * r.Width / _origW);
    }

    private void ApplyRotate(ElementBase el, Point pPaper, bool shiftSnap)
    {
        double angle = ElementGeometry.Rotate(
            new ElementBounds(_origX, _origY, _origW, _origH), _origRotation,
            _handleStart.X, _handleStart.Y, pPaper.X, pPaper.Y);
        double step = shiftSnap ? 15 : 1;
        // The angle is rounded to the step and then wrapped with % 360, so the result stays in
        // (-360, 360). An angle of 52 with Shift becomes 45, and an unsnapped 367.4 becomes 7.
        el.Rotation = Math.Round(angle / step) * step % 360;
        Vm?.NotifyElementGeometryChanged();
    }

    /// <summary>画布宿主的指针按下：参考线与选中元素的手柄优先，否则进入待框选。</summary>
    private void OnCanvasHostPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Vm == null || _paper == null || _canvasHost == null) return;
        // 预览打印模式：整体禁用所有指针交互（手势/框选/手柄均不可触发）。
        if (Vm.IsPreviewMode) return;
        // Presses already handled by an element's own handler stop here, so only presses that
        // reach the host start handle drags or marquees.
        if (e.Handled) return;
        // 捏合缩放中不处理
        if (_pinching) return;
        // 仅左键启动框选（缩放/旋转/拖拽已在各元素上处理）
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // Presses inside the active edit box are left to the TextBox, so clicking to place the
        // caret does not end editing.
        if (e.Source is Visual pressedVisual && IsInsideEditingBox(pressedVisual)) return;

        // Pending name edits are committed and any inline edit is closed before anything else, so
        // a click on empty canvas always ends editing first.
        CommitPendingNameEdits();
        CloseInlineEdit();   // 点击画布空白 → 结束编辑
        var pPaper = e.GetPosition(_paper);
        // 参考线优先于选中元素的控制点
        var guide = HitManualGuide(pPaper);
        if (guide != null)
        {
            BeginManualGuideDrag(guide, pPaper, e);
            return;
        }
        // Selected elements are scanned from the end of the list, so when handles overlap, the
        // element later in the selection wins. Locked and hidden elements never expose handles.
        foreach (var item in Enumerable.Reverse(Vm.SelectedElements))
        {
            if (item.IsLocked || !item.Visible) continue;
            var handle = HandleAt(item, pPaper);
            if (handle != null)
            {
                // If no container is found for the element, the canvas host is used as the drag's
                // container instead.
                var mainContainer = FindElementContainer(item) ?? _canvasHost!;
                BeginHandleDrag(mainContainer, item, handle, pPaper, e);
                e.Handled = true;
                return;
            }
        }

        // 不论是否命中元素都进入「待框选」；具体是清空、单击选中还是框选在 move/release 中判定
        _marqueePending = true;
        _marqueeDragging = false;
        _marqueeAdditive = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        // Ctrl keeps a copy of the current selection as the base. A copy is used because
        // `SetSelection` during the drag replaces the live selection that the base is combined
        // with.
        _marqueeBase = _marqueeAdditive ? Vm.SelectedElements.ToList() : new List<ElementBase>();
        _marqueeStartPaper = e.GetPosition(_paper);
        _marqueeStartScreen = e.GetPosition(this);
        // Capturing on the host keeps move and release events coming while the pointer leaves the
        // canvas mid-marquee.
        e.Pointer.Capture(_canvasHost);
        e.Handled = true;
    }

    private void OnCanvasHostPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_marqueePending || Vm == null || _paper == null) return;
        // If the left button is no longer down, a release was missed (for example after capture
        // loss). The marquee state is reset instead of continuing a stale drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // 兼容捕获丢失后的残留状态
            EndMarquee();
            e.Pointer.Capture(null);
            return;
        }

        if (!_marqueeDragging)
        {
            // 屏幕距离阈值（4 单位）后才进入框选，避免单击误画矩形
            var ps = e.GetPosition(this);
            double mdx = ps.X - _marqueeStartScreen.X, mdy = ps.Y - _marqueeStartScreen.Y;
            // The same 4-unit screen threshold (16 squared) as element clicks, so a plain click
            // never draws a rectangle.
            if (mdx * mdx + mdy * mdy < 16) return;
            _marqueeDragging = true;
        }

        var rect = MarqueeRect(_marqueeStartPaper, e.GetPosition(_paper));
        ShowMarquee(rect);
        // The selection is rebuilt from the base plus the current hits on every move, so shrinking
        // the rectangle deselects elements it no longer touches.
        Vm.SetSelection(_marqueeBase.Concat(Vm.SelectableElements.Where(el => MarqueeHits(el, rect))));
        e.Handled = true;
    }

    private void OnCanvasHostPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        ResumeCanvasScrollGesture();   // 指针手势结束后恢复画布滚动手势
        if (!_marqueePending || Vm == null) return;
        bool wasDrag = _marqueeDragging;
        // The count is read before `EndMarquee` clears the state. It reflects the selection
        // produced by the last move of the drag.
        int count = Vm.SelectedElements.Count;
        bool additive = _marqueeAdditive;

        EndMarquee();
        e.Pointer.Capture(null);

        // A click without a drag clears the selection only when Ctrl was not held. A Ctrl-click on
        // empty canvas leaves the selection unchanged.
        if (!wasDrag)
        {
            if (!additive) Vm.ClearSelection();   // 空白处单击（无框选）
            // 元素上的单击由元素自身处理；Ctrl+空白单击无操作
        }
        else if (count > 0)
        {
            Vm.StatusText = $"已选中 {count} 个元素";
        }
        e.Handled = true;
    }

    /// <summary>
    /// Resets all marquee flags and the base list, so the next press starts clean. The release
    /// handler and the stale-button path in the move handler both rely on this.
    /// </summary>
    private void EndMarquee()
    {
        _marqueePending = false;
        _marqueeDragging = false;
        _marqueeAdditive = false;
        _marqueeBase = new List<ElementBase>();
        if (_marquee != null) _marquee.IsVisible = false;
    }

    /// <summary>
    /// Normalises two corners into a rectangle with non-negative size. Dragging from (50, 40) to
    /// (10, 60) gives x 10, y 40, width 40, height 20.
    /// </summary>
    private static Rect MarqueeRect(Point a, Point b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    /// <summary>与框选矩形相交即命中；线条按内容上下外扩参与命中</summary>
    private static bool MarqueeHits(ElementBase el, Rect rect)
    {
        // Lines are expanded by their content offset both above and below Y, so a marquee touching
        // only a line's drawn stroke still selects it. Negative sizes are treated as 0.
        double topContentReach = el is LineElement line ? line.ContentTopOffset : 0;
        var body = new Rect(el.X, el.Y - topContentReach, Math.Max(el.Width, 0),
            Math.Max(el.Height, 0) + topContentReach * 2);
        return rect.Intersects(body);
    }

    private void ShowMarquee(Rect rect)
    {
        if (_marquee == null) return;
        // 框线粗细与虚线间隔随缩放反比调整，使屏幕上保持恒定
        double zoom = Math.Max(Vm?.ZoomLevel ?? 1.0, 0.01);
        // The stroke is rebuilt only when the zoom changes. At zoom 2 the thickness is 0.5 and the
        // dashes are 2 and 1.5, which appear on screen as 1, 4 and 3.
        if (Math.Abs(_marqueeZoom - zoom) > 0.0001)
        {
            _marqueeZoom = zoom;
            _marquee.StrokeThickness = 1 / zoom;
            _marquee.StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4 / zoom, 3 / zoom };
        }
        Canvas.SetLeft(_marquee, rect.X);
        Canvas.SetTop(_marquee, rect.Y);
        _marquee.Width = rect.Width;
        _marquee.Height = rect.Height;
        _marquee.IsVisible = true;
    }

    private void BeginInlineEdit(Control container, ElementBase? contentElement = null, TableCell? cell = null)
    {
        // Needs at least one target. If both are given, the element takes precedence for the
        // original text and the edit mode, and the cell is only stored.
        if (contentElement == null && cell == null) return;

        // 开新编辑前先关闭任何残留的编辑状态（切换编辑目标）
        CloseInlineEdit();
        SetHoverGlow(container, false);
        _editingElement = contentElement;
        _editingCell = cell;
        _editingOriginal = contentElement != null ? EditableContentOf(contentElement) : cell!.Text;
        if (Vm != null) Vm.IsCanvasInlineEditing = true;
        // 编辑期间隐藏选区层，显示编辑层
        if (_selectionOverlay != null) _selectionOverlay.IsVisible = false;
        if (_elementEditOverlayLayer != null) _elementEditOverlayLayer.IsVisible = true;
        // The timestamp and focus-restore counter are reset for each new edit session, so values
        // from a previous session never carry over.
        _inlineEditCreatedAt = Environment.TickCount;
        _inlineEditFocusRestores = 0;
        if (contentElement != null)
        {
            // 通知视图模型开始编辑元素内容
            Vm?.BeginContentEdit(contentElement);
            SetElementEditing(contentElement, true);
        }
        else
        {
            Vm?.BeginCellEdit(cell!);
            cell!.IsEditing = true;
        }

        // 编辑框在 Loaded 后才生成模板、可在视觉树中查到
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            object? target = (object?)_editingElement ?? _editingCell;
            var boxes = container.GetVisualDescendants().OfType<TextBox>().ToList();
            // The box whose DataContext is the element or cell being edited is preferred. If none
            // matches, the first TextBox under the container is used.
            var tb = boxes.FirstOrDefault(x => x.DataContext == target)
                     ?? boxes.FirstOrDefault();     // 找不到匹配的 DataContext 时退回首个文本框
            if (tb == null) return;
            _editingBox = tb;
            tb.Focus();
            tb.SelectAll();
            // Removing before adding keeps a single subscription even when the same box is wired
            // twice. This works because the lazily cached handler is always the same delegate
            // instance. Passing true makes it fire even for events the TextBox already handled.
            tb.RemoveHandler(InputElement.KeyUpEvent, InlineSelectionHandler);
            tb.AddHandler(InputElement.KeyUpEvent, InlineSelectionHandler, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            tb.RemoveHandler(InputElement.PointerReleasedEvent, InlinePointerHandler);
            tb.AddHandler(InputElement.PointerReleasedEvent, InlinePointerHandler, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            AttachInlineKeyHandler(tb);
            HookInlineSuggest(tb);
            if (_editingElement is TextElement te)   // 编辑框宽度随编辑文本确定
                te.SetEditorWidthBasis(tb.Text);
            ReportInlineSelection(tb);
            EnsureInlineEditBoxVisible();
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>选区/光标变化报告器：单实例懒缓存，便于重复移除与添加。</summary>
    private EventHandler<KeyEventArgs> InlineSelectionHandler => _inlineSelectionHandler ??=
        (sender, _) => { if (sender is TextBox inv) ReportInlineSelection(inv); };

    /// <summary>
    /// Cached like the key handler, so the remove-then-add pair in `BeginInlineEdit` finds the same
    /// delegate.
    /// </summary>
    private EventHandler<PointerReleasedEventArgs> InlinePointerHandler => _inlinePointerHandler ??=
        (sender, _) => { if (sender is TextBox inv) ReportInlineSelection(inv); };

    private void ReportInlineSelection(TextBox tb)
    {
        // Only cell editing reports a character selection. The length passed is `SelectionEnd`
        // minus `SelectionStart`.
        if (_editingCell == null || Vm == null) return;
        Vm.SetCellCharSelection(tb.SelectionStart, tb.SelectionEnd - tb.SelectionStart);
    }
}
