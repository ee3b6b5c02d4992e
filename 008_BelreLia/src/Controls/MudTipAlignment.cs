/*
 * Aims a tooltip's arrow at its owning control. Pointer handlers on a root also receive handled
 * events. A move over a control with a tip schedules Apply after a delay, while any press, or a
 * move with a mouse button held, closes the tip Apply last recorded. Apply compares the screen
 * bounds of tip and owner, shows one of four named arrow paths and offsets it toward the owner's
 * centre. Exceptions in these handlers are caught and discarded.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Diagnostics;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace BelreLia.Controls;

/// <summary>
/// Avalonia ToolTip 不会按弹出位置切换箭头方向。
/// 这里在指针移动时读取目标控件与 tip 的屏幕位置，显示对应方向的箭头并对准目标控件中心。
/// </summary>
public static class MudTipAlignment
{
    private const string ArrowTopName = "PART_ArrowTop";
    private const string ArrowBottomName = "PART_ArrowBottom";
    private const string ArrowLeftName = "PART_ArrowLeft";
    private const string ArrowRightName = "PART_ArrowRight";
    /// <summary>
    /// Each move queues its own one-shot timer; if the tip still has no width when Apply runs,
    /// nothing changes.
    /// </summary>
    private static readonly TimeSpan ApplyDelay = TimeSpan.FromMilliseconds(460);

    private const double ArrowHalfWidth = 6;
    private const double ArrowHalfHeight = 6;
    private const double ArrowEdgeMargin = 4;

    /// <summary>
    /// Shared by all roots passed to Attach; CloseTip closes this owner's tip and clears it.
    /// </summary>
    private static Control? _openTipOwner;

    public static void Attach(Interactive root)
    {
        root.AddHandler(
            InputElement.PointerMovedEvent,
            OnPointerMoved,
            handledEventsToo: true,
            routes: RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // 点击/滑动的按下阶段立即关掉 tip。
        root.AddHandler(
            InputElement.PointerPressedEvent,
            OnPointerPressed,
            handledEventsToo: true,
            routes: RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try { CloseTip(); } catch { }
    }

    private static void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        try
        {
            // 按住拖动中（左/右/中键 pressed）的时候直接关掉 tip，不再调整箭头。
            if (e.Source is Visual src && IsButtonPressed(e, src))
            {
                CloseTip();
                return;
            }

            var owner = FindTipOwner(e.Source as Visual);
            if (owner == null) return;

            DispatcherTimer.RunOnce(() => { try { Apply(owner); } catch { } }, ApplyDelay);
        }
        catch
        {
            // 任何装饰器异常 (比如坐标转换抛错) 都不能影响主界面。
        }
    }

    private static void CloseTip()
    {
        if (_openTipOwner == null) return;
        ToolTip.SetIsOpen(_openTipOwner, false);
        _openTipOwner = null;
    }

    /// <summary>任何鼠标按键处于按下（按住拖动）状态，对应的手势正在滚动/拖拽中。</summary>
    private static bool IsButtonPressed(PointerEventArgs e, Visual relativeTo)
    {
        var props = e.GetCurrentPoint(relativeTo).Properties;
        return props.IsLeftButtonPressed || props.IsRightButtonPressed || props.IsMiddleButtonPressed;
    }

    private static Control? FindTipOwner(Visual? source)
    {
        // Climbs from the source itself, so the innermost control with a tip is used.
        for (var current = source; current != null; current = current.GetVisualParent())
        {
            if (current is Control control && ToolTip.GetTip(control) != null)
                return control;
        }

        return null;
    }

    private static void Apply(Control owner)
    {
        if (owner.GetValue(ToolTipDiagnostics.ToolTipProperty) is not Avalonia.Controls.ToolTip tip)
            return;

        // Recorded before the layout checks, so a later press still closes this tip.
        _openTipOwner = owner;

        var top = TopLevel.GetTopLevel(owner);
        if (top == null) return;

        var decoratorWidth = tip.Bounds.Width;
        var decoratorHeight = tip.Bounds.Height;
        if (decoratorWidth <= 0) return;

        // Dividing screen positions by the render scaling, or by 1 when the scaling is not
        // positive, yields Bounds units.
        var scale = top.RenderScaling <= 0 ? 1 : top.RenderScaling;
        var decoratorLeft = tip.PointToScreen(new Point()).X / scale;
        var decoratorTop = tip.PointToScreen(new Point()).Y / scale;
        var ownerLeft = owner.PointToScreen(new Point()).X / scale;
        var ownerTop = owner.PointToScreen(new Point()).Y / scale;
        var ownerRight = owner.PointToScreen(new Point(owner.Bounds.Width, 0)).X / scale;
        var ownerTopCenterX = owner.PointToScreen(new Point(owner.Bounds.Width / 2, 0)).X / scale;
        var ownerRightCenterY = owner.PointToScreen(new Point(0, owner.Bounds.Height / 2)).Y / scale;

        // Horizontal overlap puts the tip above or below, choosing the bottom arrow when the tip's
        // top is higher than the owner's. Otherwise the left arrow is used when the tip's centre
        // is right of the owner's, and the right arrow in the other cases.
        var hasBestSide = decoratorLeft < ownerRight && decoratorLeft + decoratorWidth > ownerLeft;
        var isCentered = !hasBestSide && decoratorLeft + decoratorWidth / 2 > ownerTopCenterX;
        var isLeftAligned = !hasBestSide && !isCentered;
        var isTip = decoratorTop < ownerTop;

        // Example: tip left 100, width 200, owner centre 150 gives 44, inside 4..184, centring the
        // 12-wide arrow on 150; a centre at 95 gives -11, clamped to 4. Math.Max keeps the upper
        // bound at least 4 for tips narrower than 16, since Clamp throws when max is below min.
        var tipArrowsX = Math.Clamp(
            ownerTopCenterX - decoratorLeft - ArrowHalfWidth,
            ArrowEdgeMargin,
            Math.Max(ArrowEdgeMargin, decoratorWidth - ArrowEdgeMargin - ArrowHalfWidth * 2));
        var tipArrowsY = Math.Clamp(
            ownerRightCenterY - decoratorTop - ArrowHalfHeight,
            ArrowEdgeMargin,
            Math.Max(ArrowEdgeMargin, decoratorHeight - ArrowEdgeMargin - ArrowHalfHeight * 2));

        // Exactly one of the four visibility flags is true.
        foreach (var arrow in tip.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>())
        {
            switch (arrow.Name)
            {
                case ArrowTopName:
                    arrow.IsVisible = hasBestSide && !isTip;
                    arrow.Margin = new Thickness(tipArrowsX, 0, 0, -1);
                    break;

                case ArrowBottomName:
                    arrow.IsVisible = hasBestSide && isTip;
                    arrow.Margin = new Thickness(tipArrowsX, -1, 0, 0);
                    break;

                case ArrowLeftName:
                    arrow.IsVisible = isCentered;
                    arrow.Margin = new Thickness(0, tipArrowsY, 0, 0);
                    break;

                case ArrowRightName:
                    arrow.IsVisible = isLeftAligned;
                    arrow.Margin = new Thickness(0, tipArrowsY, 0, 0);
                    break;
            }
        }
    }
}
