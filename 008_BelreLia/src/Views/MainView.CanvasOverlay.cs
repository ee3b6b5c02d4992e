/*
 * Handles two pointer-driven jobs of the main view: reordering rows of the element list by
 * dragging, and keeping the canvas selection overlay and rulers in step with zoom and mouse
 * position. A list drag starts on pointer move once the pointer is 4 units from where it was
 * pressed. It then moves the element in the view model's collection live, shows a drop line and a
 * floating ghost, and dims the dragged row. On release, or when the button is found up, it hands
 * the pre-drag order to the view model. Canvas moves record the mouse position and call
 * UpdateCanvasOverlay, which runs ApplyOverlayStroke now and again at background priority before
 * moving the ruler origins and indicators. ApplyOverlayStroke counter-scales overlay parts by
 * 1/zoom around each element's drawn box, and most setters compare before writing so repeated
 * passes cause no needless invalidation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using BelreLia.ViewModels;
using BelreLia.Models;
using BelreLia.Controls;

namespace BelreLia.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>按住 ListBox 行不放拖动即可调整顺序。</summary>
        private void OnElementListPointerMoved(object? sender, PointerEventArgs e)
        {
            // Nothing happens unless _listDragElement holds the row being dragged and both the
            // view model and the list are present.
            if (_listDragElement == null || Vm == null || _elementList == null) return;
            if (!e.GetCurrentPoint(_elementList).Properties.IsLeftButtonPressed) { EndListDrag(); return; }   // 兜底：松手却没收到释放事件
            var p = e.GetPosition(_elementList);
            // Before the drag starts, moves of less than 4 units from _listDragStartY are ignored:
            // with a start of 100, a pointer at 103 stays a click and a pointer at 104 starts the
            // drag.
            if (!_listDragging) { if (Math.Abs(p.Y - _listDragStartY) < 4) return;   // 轻微抖动视为点击、不拖
                // The order is copied once, when the drag begins, so the view model receives the
                // order from before the whole drag however many Moves follow.
                _listDragging = true; _listDragBeforeOrder = Vm.Elements.ToList();
                // Capturing the pointer keeps move and release events coming to the list even
                // after the pointer leaves it.
                _elementList.Cursor = CursorHand; e.Pointer.Capture(_elementList); }
            // 只有下标真的变化时才移动，避免重复 Move 触发多余刷新
            var target = ListIndexAt(p.Y);
            // The current index is looked up on every move because earlier Moves have already
            // shifted the element; the target >= 0 test covers an empty list, where ListIndexAt
            // returns -1.
            var cur = Vm.Elements.IndexOf(_listDragElement);
            if (target >= 0 && cur >= 0 && cur != target) Vm.Elements.Move(cur, target);
            UpdateDropLine(p.Y);
            UpdateDragGhost(p.Y);
            DimDraggedRow();            // 被拖那一行半透明，幽灵浮层在鼠标处
        }

        /// <summary>
        /// Binds the ghost to the dragged element, sets its text from ElementDisplayName and shows
        /// it only while a drag is active; without the ghost control it just logs and returns.
        /// </summary>
        private void UpdateDragGhost(double pointerY)
        {
            if (_elementDragGhost == null) { Console.WriteLine("[Ghost] 控件未找到"); return; }
            if (!_listDragging || _listDragElement == null) { _elementDragGhost.IsVisible = false; return; }
            _elementDragGhost.DataContext = _listDragElement;
            if (_elementDragGhostText != null) _elementDragGhostText.Text = MainViewModel.ElementDisplayName(_listDragElement);
            // 让幽灵大致跟着指针：上边缘落在指针上方一点，不挡住指针
            var top = Math.Max(0, pointerY - 14);
            Console.WriteLine($"[Ghost] y={pointerY:0.#} top={top:0.#} h={_elementDragGhost.Bounds.Height:0.#} host={_elementListHost?.Bounds.Height:0.#}");
            // The ghost's top is the pointer minus 14, clamped at 0: a pointer at 60 gives a top
            // margin of 46, and a pointer at 10 gives 0.
            _elementDragGhost.Margin = new Avalonia.Thickness(0, top, 0, 0);
            _elementDragGhost.IsVisible = true;
        }

        /// <summary>被拖的那一行半透明，看起来像被抬起来了。</summary>
        private void DimDraggedRow()
        {
            // Only realized rows have containers, so the others are skipped. Rows not holding the
            // dragged element are set back to 1, so a container that now shows another item does
            // not stay dimmed.
            if (_elementList == null) return;
            for (int i = 0; i < _elementList.ItemCount; i++)
            {
                var c = _elementList.ContainerFromIndex(i);
                if (c != null) c.Opacity = c.DataContext == _listDragElement ? 0.5 : 1;
            }
        }

        private void ClearRowDim()     // 拖动结束后复位所有行的透明度
        {
            if (_elementList == null) return;
            for (int i = 0; i < _elementList.ItemCount; i++)
                if (_elementList.ContainerFromIndex(i) is Control c) c.Opacity = 1;
        }

        /// <summary>释放：解除捕获并结束拖动，拖前顺序交给 ViewModel 提交，便于撤销。</summary>
        private void OnElementListPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_listDragging) e.Pointer.Capture(null);    // 显式解除捕获，别让下一次点击被吞掉
            EndListDrag();
        }

        private void EndListDrag()
        {
            // Only a real drag commits, so a press that never passed the 4-unit threshold changes
            // nothing. The fields are cleared right after, so a second call from the move fallback
            // or the release commits nothing more.
            if (_listDragging && _listDragBeforeOrder != null) Vm?.CommitElementReorder(_listDragBeforeOrder);
            _listDragElement = null; _listDragBeforeOrder = null; _listDragging = false;
            if (_elementList != null) _elementList.Cursor = Cursor.Default;
            if (_elementDropLine != null) _elementDropLine.IsVisible = false;
            if (_elementDragGhost != null) _elementDragGhost.IsVisible = false;
            ClearRowDim();
        }

        /// <summary>把落点指示线画在 pointerY 下方（或上方，当 pointerY 落在某行上半时）对应的行边缘。</summary>
        private void UpdateDropLine(double pointerY)
        {
            if (_elementDropLine == null || _elementListHost == null || _elementList == null) return;
            if (!_listDragging) { _elementDropLine.IsVisible = false; return; }
            // 先找出指针落在哪一行，按上半/下半决定线画在上边还是下边。
            double? lineY = null;
            // Rows are walked in order. If the pointer is above a row's middle, the line goes at
            // that row's top and the loop stops; otherwise it goes at the row's bottom for now.
            // With rows of height 30 at 0 and 30, a pointer at 40 gives 30 and a pointer at 50
            // gives 60.
            var count = _elementList.ItemCount;
            for (int i = 0; i < count; i++)
            {
                var c = _elementList.ContainerFromIndex(i);
                if (c == null) continue;
                var rowTop = c.TranslatePoint(new Avalonia.Point(0, 0), _elementListHost);
                if (rowTop == null) continue;
                var top = rowTop.Value.Y;
                if (pointerY < top + c.Bounds.Height / 2) { lineY = top; break; }
                lineY = top + c.Bounds.Height;
            }
            // With no realized row to measure, the line is hidden.
            if (lineY is not double yForLine) { _elementDropLine.IsVisible = false; return; }
            // The line sits half a unit above the chosen edge, clamped so a line at the very top
            // stays at 0.
            _elementDropLine.Margin = new Avalonia.Thickness(0, Math.Max(0, yForLine - 0.5), 0, 0);
            _elementDropLine.IsVisible = true;
        }

        // ---- 列表（ListBox）命中：走列表自身的坐标空间 ----
        private ElementBase? ElementAt(Avalonia.Point p)
        {
            // Hit-tests in list coordinates, then walks up visual parents to the enclosing
            // ListBoxItem. Returns null when the point is on no row or the row's DataContext is
            // not an ElementBase.
            if (_elementList == null) return null;
            var hit = _elementList.InputHitTest(p) as Visual;
            while (hit != null && hit is not ListBoxItem) hit = hit.GetVisualParent();
            return (hit as ListBoxItem)?.DataContext as ElementBase;
        }

        /// <summary>
        /// Returns the realized row whose span holds y, with the top inclusive and the bottom
        /// exclusive. Any other y maps to 0 above the list and to the last index otherwise, so
        /// dragging past the end lands last; an empty list gives -1.
        /// </summary>
        private int ListIndexAt(double y)
        {
            if (_elementList == null) return -1;
            var count = _elementList.ItemCount;
            for (int i = 0; i < count; i++)
            {
                var c = _elementList.ContainerFromIndex(i);
                if (c == null) continue;
                var top = c.TranslatePoint(new Avalonia.Point(0, 0), _elementList);
                if (top != null && y >= top.Value.Y && y < top.Value.Y + c.Bounds.Height) return i;
            }
            return y < 0 ? 0 : count - 1;
        }

        private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
        {
            // Recorded in _canvasScroll coordinates, the same space in which UpdateCanvasOverlay
            // measures the paper offset for the rulers.
            _lastMouse = e.GetPosition(_canvasScroll);
            UpdateCanvasOverlay(_lastMouse);
        }
        private void OnCanvasPointerExited(object? sender, PointerEventArgs e)
        {
            // A null position makes UpdateCanvasOverlay hide both ruler indicators.
            _lastMouse = null;
            UpdateCanvasOverlay(null);
        }

        /// <summary>依次返回非空的叠层根。</summary>
        private static IEnumerable<ItemsControl> EnumerateOverlayRoots(params ItemsControl?[] roots)
        {
            foreach (var r in roots) if (r != null) yield return r;
        }

        /// <summary>让选框叠层在任意缩放下保持屏幕恒定的线宽与尺寸：
        /// 虚框、手柄、桥接棒、圆钮与线形用 1/z 反向缩放并按元素的绘制框定位；
        /// 类名胶囊与删除钮自行设置缩放变换与 Canvas 坐标。</summary>
        private void ApplyOverlayStroke()
        {
            if (Vm == null) return;
            var overlay1 = this.FindControl<ItemsControl>("SelectionOverlay");
            var overlay2 = this.FindControl<ItemsControl>("SelectionDeleteOverlay");
            if (overlay1 == null && overlay2 == null) return;
            // 叠层关闭布局舍入，避免细线被舍入吃掉一个像素
            if (overlay1 != null && overlay1.UseLayoutRounding) overlay1.UseLayoutRounding = false;
            if (overlay2 != null && overlay2.UseLayoutRounding) overlay2.UseLayoutRounding = false;
            // Zoom is clamped to 0.01, so inv is at most 100 and never divides by zero.
            double z = Math.Max(Vm.ZoomLevel, 0.01);
            // With drawScale fixed at 1, every Sel* setting is used as-is in screen units.
            double drawScale = 1;
            double inv = 1.0 / z;                         // 屏幕值 → 画布值
            // Frame width and handle size are rounded to whole units and kept at least 1.
            double lineThickness = Math.Max(1.0, Math.Round(SelFrameWidth * drawScale));
            double handleSize = Math.Max(1.0, Math.Round(SelHandleSize * drawScale));
            double hoverGap = SelFrameGap * drawScale;
            double ringThickness = SelRingWidth * drawScale;
            double knobDip = SelKnobSize * drawScale;
            CompensateHoverGlow(z, drawScale);
            foreach (var root in EnumerateOverlayRoots(overlay1, overlay2))
                foreach (Visual v in root.GetVisualDescendants())
                {
                    if (v is not Control c) continue;
                    if (root == overlay2 && !c.Classes.Contains("sel-delete")) continue;   // 删除叠层只处理删除钮
                    bool isFrame = c.Classes.Contains("sel-frame");
                    bool isHandle = c.Classes.Contains("sel-handle");
                    bool isKnob = c.Classes.Contains("sel-knob");
                    bool isStem = c.Classes.Contains("sel-stem");
                    bool isBadge = c.Classes.Contains("sel-badge");
                    bool isDel = c.Classes.Contains("sel-delete");
                    bool isShape = v is Shape;
                    // Only controls carrying one of these classes, or any Shape, are touched.
                    if (!(isFrame || isHandle || isKnob || isStem || isBadge || isDel || isShape)) continue;
                    // Badge and delete button set their own transforms below. Everything else gets
                    // the 1/z scale, so its Width and Height act as screen units, while margins
                    // stay in canvas units and are multiplied by inv below.
                    if (!isBadge && !isDel) UseScreenUnits(c, inv);
                    var el = c.DataContext as ElementBase;
                    // Without an element DataContext, both the outset and the box stay zero.
                    var pad = el?.SelectionFrameOutset ?? default;
                    Rect box = el != null ? DrawnBoxOf(el) : default;
                    // For example, a 100×50 box at zoom 2 is 200×100 on screen.
                    double cw = box.Width * z, ch = box.Height * z;   // 绘制框的屏幕尺寸
                    // L and T are in canvas units; a line at Y=40 with thickness 6 has a box top
                    // of 37, so T is -3.
                    double L = el == null ? 0 : box.X - el.X, T = el == null ? 0 : box.Y - el.Y;   // 绘制框相对元素原点的偏移
                    // Each side's screen margin is the element's outset scaled by zoom plus
                    // hoverGap.
                    double m0 = pad.Left * z + hoverGap, m1 = pad.Top * z + hoverGap;
                    double m2 = pad.Right * z + hoverGap, m3 = pad.Bottom * z + hoverGap;
                    double t = lineThickness / 2;        // 线的半厚（屏幕）
                    if (isFrame && c is Border fb)
                    {
                        if (RenderOptions.GetEdgeMode(fb) != EdgeMode.Aliased) RenderOptions.SetEdgeMode(fb, EdgeMode.Aliased);
                        // 虚框包住绘制框与外扩边距，线整条落在元素之外
                        SetSize(fb, cw + m0 + m2 + 2 * lineThickness, ch + m1 + m3 + 2 * lineThickness);
                        var want = new Avalonia.Thickness(lineThickness);
                        if (fb.BorderThickness != want) fb.BorderThickness = want;
                        // The frame is moved out by its margin plus the line width, converted to
                        // canvas units: with m0 = 4 and a line of 1 at zoom 2, it starts 2.5
                        // canvas units left of the box. Its width is then cw plus both margins
                        // plus two line widths, e.g. 200 + 8 + 2 = 210.
                        SetMargin(fb, new Avalonia.Thickness(L - (m0 + lineThickness) * inv,
                                                            T - (m1 + lineThickness) * inv, 0, 0));
                        continue;
                    }
                    if (isHandle && c is Border hb)
                    {
                        // 手柄中心落在虚框线的中线上
                        double cl = c.Classes.Contains("h-l") ? -(m0 + t) : c.Classes.Contains("h-r") ? cw + m2 + t : cw / 2;
                        double ct = c.Classes.Contains("v-t") ? -(m1 + t) : c.Classes.Contains("v-b") ? ch + m3 + t : ch / 2;
                        SetSize(hb, handleSize, handleSize);
                        // Handles get square corners and knobs get round ones; both take
                        // ringThickness as border.
                        RoundBorder(hb, handleSize, ringThickness, true);
                        SetMargin(hb, new Avalonia.Thickness(L + (cl - handleSize / 2) * inv,
                                                            T + (ct - handleSize / 2) * inv, 0, 0));
                        continue;
                    }
                    if (isStem && c is Border sb)
                    {
                        // 桥接棒：从虚框上沿向上伸出
                        double stemLen = SelStemLength * drawScale;
                        // The stem is one line wide, centred on the box, and ends at the frame's
                        // outer top edge.
                        SetSize(sb, lineThickness, stemLen);
                        SetMargin(sb, new Avalonia.Thickness(
                            L + (cw - lineThickness) / 2 * inv,
                            T - (m1 + lineThickness + stemLen) * inv, 0, 0));
                        continue;
                    }
                    if (isKnob && c is Border kb)
                    {
                        // 圆钮：位于桥接棒顶端
                        double gap = 20 * drawScale;
                        // The knob is centred on the box with its bottom 20 screen units above the
                        // frame's outer top edge.
                        SetSize(kb, knobDip, knobDip);
                        RoundBorder(kb, knobDip, ringThickness, false);
                        SetMargin(kb, new Avalonia.Thickness(
                            L + (cw - knobDip) / 2 * inv,
                            T - (m1 + lineThickness + gap + knobDip) * inv, 0, 0));
                        continue;
                    }
                    if (isBadge && c is Border bgb)
                    {
                        // 类名胶囊：水平居中于绘制框，放在虚框下沿之下，用变换保持屏幕大小
                        double badgeWidth = bgb.Bounds.Width;
                        // Bounds.Width is the layout width before the 1/z scale, so it is
                        // multiplied by inv to centre the badge in canvas units.
                        double desiredLeft = L + (box.Width - badgeWidth * inv) / 2;
                        double currentLeft = Avalonia.Controls.Canvas.GetLeft(bgb);
                        if (double.IsNaN(currentLeft) || Math.Abs(currentLeft - desiredLeft) > 0.01)
                            Avalonia.Controls.Canvas.SetLeft(bgb, desiredLeft);
                        // Top is pinned to 0 because the vertical position comes from the
                        // TranslateTransform instead.
                        if (Avalonia.Controls.Canvas.GetTop(bgb) != 0)
                            Avalonia.Controls.Canvas.SetTop(bgb, 0);
                        // Line elements get 9 extra screen units of gap below their frame.
                        double badgeGap = SelBadgeGap * drawScale + (el is LineElement ? 9 * drawScale : 0);
                        // In a TransformGroup the translation follows the scale, so offsetY is in
                        // canvas units and is not shrunk by it. It places the badge below the
                        // frame's bottom line plus the gap.
                        double offsetY = T + box.Height + (m3 + lineThickness) * inv + badgeGap * inv;
                        // The group is rebuilt only when the scale's ScaleX or the translation's Y
                        // differ by more than 1e-9.
                        bool upToDate = bgb.RenderTransform is TransformGroup group && group.Children.Count == 2
                            && group.Children[0] is ScaleTransform gst && !(Math.Abs(gst.ScaleX - inv) > 1e-9)
                            && group.Children[1] is TranslateTransform gtt && !(Math.Abs(gtt.Y - offsetY) > 1e-9);
                        if (!upToDate)
                        {
                            var newGroup = new TransformGroup();
                            newGroup.Children.Add(new ScaleTransform(inv, inv));
                            newGroup.Children.Add(new TranslateTransform(0, offsetY));
                            bgb.RenderTransform = newGroup;
                        }
                        var origin = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative);
                        if (bgb.RenderTransformOrigin != origin) bgb.RenderTransformOrigin = origin;
                        continue;
                    }
                    if (isDel)
                    {
                        // 删除钮：以 1/z 缩回屏幕尺寸，放在虚框右上角之外
                        // 只在变化时才写入，同值 Set 也会触发失效
                        if (!(c.RenderTransform is ScaleTransform cst) || Math.Abs(cst.ScaleX - inv) > 1e-9)
                            c.RenderTransform = new ScaleTransform(inv, inv);
                        var tp = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative);
                        if (c.RenderTransformOrigin != tp) c.RenderTransformOrigin = tp;
                        // Both coordinates are built from the box, the margin, the line width and
                        // hoverGap (plus 24 upward for Y), then multiplied by inv before being
                        // written to Canvas.Left and Canvas.Top.
                        double logicalX = L + cw + m2 + lineThickness + hoverGap;
                        double logicalY = T - (m1 + lineThickness + hoverGap + 24);
                        double currentX = Avalonia.Controls.Canvas.GetLeft(c);
                        if (double.IsNaN(currentX) || Math.Abs(currentX - logicalX * inv) > 0.01)
                            Avalonia.Controls.Canvas.SetLeft(c, logicalX * inv);
                        double currentY = Avalonia.Controls.Canvas.GetTop(c);
                        if (double.IsNaN(currentY) || Math.Abs(currentY - logicalY * inv) > 0.01)
                            Avalonia.Controls.Canvas.SetTop(c, logicalY * inv);
                    }
                    else if (isShape)
                    {
                        // Other shapes inherit the 1/z scale, so a stroke of ringThickness shows
                        // at that width on screen.
                        if (c is Shape s) s.StrokeThickness = ringThickness;
                    }
                }
        }

        /// <summary>元素实际绘制的框（文档坐标）：线条取中心线两侧各半个线厚；
        /// 其余元素在容器已实现且实测框与建议值相差不超过 2 时取实测框，否则用建议值。</summary>
        private Avalonia.Rect DrawnBoxOf(ElementBase el)
        {
            // A line's box is centred on its Y: Y=40 with thickness 6 spans 37 to 43.
            if (el is LineElement line)
                return new Avalonia.Rect(line.X, line.Y - line.Thickness / 2, line.Width, line.Thickness);
            var suggested = new Rect(el.X, el.Y, el.Width, el.Height);
            if (_elementItems == null) return suggested;
            // ContainerFromItem gives null for an item with no realized container, which falls
            // back to the model's values.
            var container = _elementItems.ContainerFromItem(el);                // 已实现的容器（可见范围内的行）
            if (container == null) return suggested;
            var root = container.Parent as Avalonia.Visual;
            if (root == null) return suggested;
            var b = container.Bounds;
            // Container bounds are relative to its parent, so the top-left is translated through
            // the parent into _elementItems space.
            var translated = root.TranslatePoint(b.TopLeft, _elementItems);
            if (translated is not Avalonia.Point tl) return suggested;
            var measured = new Avalonia.Rect(tl, b.Size);
            // 元素刚放进容器时尺寸可能仍是临时测量 ——
            // 与建议值差太远则暂用建议值，等尺寸稳定后再切实测框。
            if (Math.Abs(measured.X - suggested.X) > 2
                || Math.Abs(measured.Y - suggested.Y) > 2
                || Math.Abs(measured.Width - suggested.Width) > 2
                || Math.Abs(measured.Height - suggested.Height) > 2)
                return suggested;
            // Within a tolerance of 2 the measured box wins: a measured X of 101.5 against 100 is
            // kept, while 103 falls back.
            return measured;
        }

        /// <summary>虚元素通用：以 1/z 的 ScaleTransform 抵消画布缩放，并左上对齐。</summary>
        private static void UseScreenUnits(Avalonia.Controls.Control c, double inv)
        {
            // Both axes are checked; the top-left origin makes the scale leave the margin-given
            // position in place.
            if (c.RenderTransform is not ScaleTransform cst || Math.Abs(cst.ScaleX - inv) > 1e-9 || Math.Abs(cst.ScaleY - inv) > 1e-9)
                c.RenderTransform = new ScaleTransform(inv, inv);
            c.RenderTransformOrigin = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative);
            if (c.HorizontalAlignment != Avalonia.Layout.HorizontalAlignment.Left) c.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            if (c.VerticalAlignment != Avalonia.Layout.VerticalAlignment.Top) c.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        }

        /// <summary>
        /// NaN means the size is unset, so it is always written; otherwise it changes only when it
        /// differs by more than 0.01.
        /// </summary>
        private static void SetSize(Avalonia.Controls.Control c, double w, double h)
        {
            if (double.IsNaN(c.Width) || Math.Abs(c.Width - w) > 0.01) c.Width = w;
            if (double.IsNaN(c.Height) || Math.Abs(c.Height - h) > 0.01) c.Height = h;
        }

        /// <summary>圆角与边框厚度都先比较再写：同值 Set 也会触发样式失效。</summary>
        private static void RoundBorder(Avalonia.Controls.Border b, double size, double ring, bool square)
        {
            // square gives radius 0; otherwise half the size makes a circle.
            var want = new Avalonia.CornerRadius(square ? 0 : size / 2);
            if (b.CornerRadius != want) b.CornerRadius = want;
            var th = new Avalonia.Thickness(ring);
            if (b.BorderThickness != th) b.BorderThickness = th;
        }

        /// <summary>手柄中心相对框线的偏移（画布单位）：半个线厚按缩放换算。</summary>
        private static double HandleCenterOffset(ElementBase el, double z, double drawScale)
        {
            // With drawScale 1 the line thickness is 1, so at zoom 2 the result is 0.5 / 2 = 0.25
            // canvas units.
            double lineThickness = Math.Max(1.0, Math.Round(1.0 * drawScale));
            return (0 * drawScale + lineThickness / 2) / z;
        }

        /// <summary>按当前缩放刷新画布里所有悬停光层：处于悬停状态的重设阴影，其余清除阴影。</summary>
        private void CompensateHoverGlow(double z, double drawScale)
        {
            // Walks every descendant of the canvas host on each call. Only bordered glow layers
            // are touched, and those without elem-hover lose their shadow.
            if (_canvasHost == null) return;
            foreach (Visual c in _canvasHost.GetVisualDescendants())
                if (c is Border b && (b.Classes.Contains("line-glow") || b.Classes.Contains("hover-layer")))
                {
                    if (b.Classes.Contains("elem-hover"))
                        ApplyHoverGlow(b, HoverSpread(b.Classes.Contains("line-glow"), z, drawScale));
                    else
                        b.ClearValue(Border.BoxShadowProperty);
                }
        }

        /// <summary>悬停发光的屏幕厚度：线条 4.5、其他元素 4。</summary>
        private static double HoverSpread(bool line, double z, double drawScale)
            => (line ? LineGlowWidth : HoverGlowWidth) * drawScale / z;

        private static void ApplyHoverGlow(Border b, double spread)
        {
            // Zero offset and zero blur leave only the spread, a solid ring of HoverGlowColor.
            var want = new BoxShadows(new BoxShadow { OffsetX = 0, OffsetY = 0, Blur = 0, Spread = spread, Color = HoverGlowColor });
            if (!b.BoxShadow.Equals(want)) b.BoxShadow = want;
        }

        /// <summary>悬停发光开关：给元素容器的光层加上或去掉 .elem-hover 并设置阴影。</summary>
        private void SetHoverGlow(Avalonia.Controls.Control container, bool on)
        {
            if (HoverLayer(container) is not Border b) return;
            if (!on) { b.Classes.Remove("elem-hover"); b.ClearValue(Border.BoxShadowProperty); return; }
            b.Classes.Add("elem-hover");
            // Uses drawScale 1 and the same zoom clamp as ApplyOverlayStroke, so a glow set here
            // matches the one the next pass computes.
            var z = Math.Max(Vm?.ZoomLevel ?? 1, 0.01);
            ApplyHoverGlow(b, HoverSpread(b.Classes.Contains("line-glow"), z, 1));
        }

        /// <summary>
        /// Returns the first container of ElementContainerClass whose DataContext is this exact
        /// instance, compared by reference, or null when none exists.
        /// </summary>
        private Avalonia.Controls.Control? FindElementContainer(ElementBase el)
        {
            if (_canvasHost == null) return null;
            foreach (Visual v in _canvasHost.GetVisualDescendants())
                if (v is Avalonia.Controls.Control cc && cc.Classes.Contains(ElementContainerClass) && ReferenceEquals(cc.DataContext, el))
                    return cc;
            return null;
        }

        /// <summary>
        /// Skips the write when the current value is finite and within 0.1 of the target; an unset
        /// NaN is always written.
        /// </summary>
        private static void SetOverlayCoordinate(Avalonia.Controls.Control overlay, double value, bool horizontal)
        {
            double current = horizontal ? Avalonia.Controls.Canvas.GetLeft(overlay) : Avalonia.Controls.Canvas.GetTop(overlay);
            if (double.IsFinite(current) && Math.Abs(current - value) <= 0.1) return;
            if (horizontal) Avalonia.Controls.Canvas.SetLeft(overlay, value);
            else Avalonia.Controls.Canvas.SetTop(overlay, value);
        }

        private static void SetMargin(Avalonia.Controls.Control c, Avalonia.Thickness margin)
        {
            if (c.Margin != margin) c.Margin = margin;
        }

        private void UpdateCanvasOverlay(Avalonia.Point? mouse)
        {
            // The second run is posted at background priority so it runs once more after
            // higher-priority work such as layout, when Bounds reflect the latest changes.
            ApplyOverlayStroke(); Avalonia.Threading.Dispatcher.UIThread.Post(ApplyOverlayStroke, Avalonia.Threading.DispatcherPriority.Background);
            if (_canvasScroll == null || _paper == null) return;
            // 标尺原点跟随纸张在滚动视口中的位置
            var rootOffset = _paper.TranslatePoint(new Avalonia.Point(0, 0), _canvasScroll);
            if (!rootOffset.HasValue) return;
            double newOffsetX = rootOffset.Value.X;
            double newOffsetY = rootOffset.Value.Y;
            if (_rulerH != null) _rulerH.Offset = newOffsetX;
            if (_rulerV != null) _rulerV.Offset = newOffsetY;
            if (!mouse.HasValue) { HideGuides(); return; }
            Point m = mouse.Value;
            // Indicator positions are in the same viewport coordinates as the offsets set above.
            if (_rulerH != null) _rulerH.IndicatorPosition = m.X;
            if (_rulerV != null) _rulerV.IndicatorPosition = m.Y;
        }

        private void HideGuides()
        {
            if (_rulerH != null) _rulerH.IndicatorPosition = -1;
            if (_rulerV != null) _rulerV.IndicatorPosition = -1;
        }

    }
}
