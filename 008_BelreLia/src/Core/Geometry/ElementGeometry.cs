using System;
using BelreLia.Models;
using Avalonia;

namespace BelreLia.Core.Geometry;

/// <summary>
/// An element's bounding box in paper space.
/// </summary>
/// <param name="X">Left edge.</param>
/// <param name="Y">Top edge.</param>
/// <param name="Width">Width.</param>
/// <param name="Height">Height.</param>
public readonly record struct ElementBounds(double X, double Y, double Width, double Height);

/// <summary>
/// Pure transform math for an element's handles — moving, resizing and rotating — in
/// paper space. No painting, no hosting widget.
///
/// Handles live on the rotated box, so every helper converts between the axis-aligned
/// <see cref="ElementBounds"/> and the rotated one explicitly.
/// </summary>
public static class ElementGeometry
{
    /// <summary>
    /// Rotates a paper-space vector by <paramref name="degrees"/>.
    /// </summary>
    public static (double X, double Y) RotateVector(double x, double y, double degrees)
    {
        // In y-down space a positive angle turns clockwise on screen: (1, 0) at 90° becomes (0,
        // 1).
        double r = degrees * Math.PI / 180;
        double cos = Math.Cos(r);
        double sin = Math.Sin(r);
        return (x * cos - y * sin, x * sin + y * cos);
    }

    /// <summary>
    /// Maps a paper-space point into the element's *local* space — the axis-aligned
    /// coordinate system its un-rotated bounds describe, with (0,0) at the bounds'
    /// top-left. Everything handle-shaped is computed there, where a point either is or
    /// isn't on an edge, with no rotation to reason about.
    /// </summary>
    public static (double X, double Y) ToLocal(ElementBounds b, double rotation, double px, double py)
    {
        double cx = b.X + b.Width / 2;
        double cy = b.Y + b.Height / 2;
        (double rx, double ry) = RotateVector(px - cx, py - cy, -rotation);
        // For example, bounds (10, 10, 100, 50) at any rotation map the center (60, 35) to local
        // (50, 25).
        return (rx + b.Width / 2, ry + b.Height / 2);
    }

    /// <summary>
    /// "TL" / "T" / … / "ROT" / null, for the cursor to sit on the matching handle.
    /// <paramref name="outset"/> grows the box the handles are placed around, per side.
    /// </summary>
    public static string? HitTestHandle(
        ElementBounds b, double rotation, double px, double py, double grab,
        double rotateHandleOffset, bool horizontalOnly = false, Thickness outset = default)
    {
        (double lx, double ly) = ToLocal(b, rotation, px, py);
        double w = b.Width;
        double h = b.Height;
        // Outsets push the handles outward, so the left and top sit at negative local coordinates.
        double l = -outset.Left;
        double t = -outset.Top;
        double r = w + outset.Right;
        double bm = h + outset.Bottom;

        // Corner handles only when the element is not limited to horizontal resizing.
        if (!horizontalOnly)
        {
            // First match wins: corners are tested before edge midpoints, so on a box small enough
            // for their grab areas to overlap, the corner is returned.
            if (Near(lx, ly, l, t, grab)) return "TL";
            if (Near(lx, ly, r, t, grab)) return "TR";
            if (Near(lx, ly, l, bm, grab)) return "BL";
            if (Near(lx, ly, r, bm, grab)) return "BR";
        }
        if (Near(lx, ly, (l + r) / 2, t, grab)) return "T";
        if (Near(lx, ly, (l + r) / 2, bm, grab)) return "B";
        if (Near(lx, ly, l, (t + bm) / 2, grab)) return "L";
        if (Near(lx, ly, r, (t + bm) / 2, grab)) return "R";
        // The rotate handle sits above the top edge, with a slightly larger grab area.
        if (!horizontalOnly && Near(lx, ly, (l + r) / 2, t - rotateHandleOffset, grab + 2)) return "ROT";
        return null;
    }

    private static bool Near(double x, double y, double tx, double ty, double tol)
        => Math.Abs(x - tx) <= tol && Math.Abs(y - ty) <= tol;

    /// <summary>
    /// Resizes <paramref name="b"/> by dragging its <paramref name="dir"/> handle by
    /// (<paramref name="dx"/>, <paramref name="dy"/>) in paper space; the delta is
    /// turned into the *local*, unrotated frame first.
    /// <paramref name="proportional"/> keeps the original aspect ratio.
    /// The element's rotation is left alone.
    /// </summary>
    public static ElementBounds Resize(
        ElementBounds b, double rotation, string dir, double dx, double dy,
        double minSize, bool proportional = false, bool horizontalOnly = false)
    {
        (double ldx, double ldy) = RotateVector(dx, dy, -rotation);
        double newWidth = b.Width;
        double newHeight = b.Height;
        // Left and top handles grow the box when dragged outward, i.e. by a negative delta: ldx =
        // -10 adds 10 to the width.
        if (dir.Contains('L')) newWidth = b.Width - ldx;
        if (dir.Contains('R')) newWidth = b.Width + ldx;
        if (dir.Contains('T')) newHeight = b.Height - ldy;
        if (dir.Contains('B')) newHeight = b.Height + ldy;
        if (proportional)
        {
            (newWidth, newHeight) = ApplyAspectRatio(b, dir, newWidth, newHeight, minSize);
        }
        newWidth = Math.Max(minSize, newWidth);
        // horizontalOnly keeps the original height regardless of the vertical drag or the aspect
        // ratio.
        newHeight = horizontalOnly ? b.Height : Math.Max(minSize, newHeight);

        // Keep the anchor opposite the dragged handle fixed in paper space: find where
        // it sits on the rotated old box, then place the new box's center so the same
        // anchor on the new box lands there.
        double ax = dir.Contains('L') ? b.Width : dir.Contains('R') ? 0 : b.Width / 2;
        double ay = dir.Contains('T') ? b.Height : dir.Contains('B') ? 0 : b.Height / 2;
        double nax = dir.Contains('L') ? newWidth : dir.Contains('R') ? 0 : newWidth / 2;
        double nay = dir.Contains('T') ? newHeight : dir.Contains('B') ? 0 : newHeight / 2;
        double cx = b.X + b.Width / 2;
        double cy = b.Y + b.Height / 2;
        (double oax, double oay) = RotateVector(ax - b.Width / 2, ay - b.Height / 2, rotation);
        double origAnchorX = cx + oax;
        double origAnchorY = cy + oay;
        (double nox, double noy) = RotateVector(nax - newWidth / 2, nay - newHeight / 2, rotation);
        // Example at rotation 0: b = (0, 0, 100, 50) dragged "BR" by (10, 10) gives 110 × 60. The
        // anchor stays at (0, 0), the new center is (55, 30), and the result is (0, 0, 110, 60).
        double newCenterX = origAnchorX - nox;
        double newCenterY = origAnchorY - noy;
        // No rounding here, so the drag keeps its sub-pixel precision.
        return new ElementBounds(
            newCenterX - newWidth / 2, newCenterY - newHeight / 2, newWidth, newHeight);
    }

    /// <summary>
    /// Scales (nw, nh) to keep the original aspect ratio. For two-axis handles
    /// (corners) the axis with the largest relative change wins; for single-axis
    /// handles (edges) the other axis is derived. Both are floored at
    /// <paramref name="minSize"/> relative to the original dimensions.
    /// </summary>
    private static (double W, double H) ApplyAspectRatio(
        ElementBounds b, string dir, double nw, double nh, double minSize)
    {
        // With a zero or negative side there is no ratio to keep, so the sizes pass through
        // unchanged.
        if (b.Width <= 0 || b.Height <= 0) return (nw, nh);

        bool affectsX = dir.Contains('L') || dir.Contains('R');
        bool affectsY = dir.Contains('T') || dir.Contains('B');

        double factor;
        if (affectsX && affectsY)
        {
            // Corner drag: keep whichever axis produced the bigger relative change.
            double scaleX = nw / b.Width;
            double scaleY = nh / b.Height;
            // On a tie the horizontal scale wins.
            factor = Math.Abs(scaleX - 1) >= Math.Abs(scaleY - 1) ? scaleX : scaleY;
        }
        else if (affectsX)
        {
            factor = nw / b.Width;
        }
        else
        {
            factor = nh / b.Height;
        }

        // The larger ratio is taken so that the shorter side reaches minSize. For 100 × 20 with
        // minSize 10 the floor is 0.5, giving 50 × 10.
        double floor = Math.Max(minSize / b.Width, minSize / b.Height);
        factor = Math.Max(factor, floor);
        return (b.Width * factor, b.Height * factor);
    }

    /// <summary>
    /// The rotation the element should take while its rotate handle is dragged from
    /// (<paramref name="startPx"/>,<paramref name="startPy"/>) to
    /// (<paramref name="currentPx"/>,<paramref name="currentPy"/>), in degrees.
    /// </summary>
    public static double Rotate(
        ElementBounds b, double originalRotation,
        double startPx, double startPy, double currentPx, double currentPy)
    {
        double cx = b.X + b.Width / 2;
        double cy = b.Y + b.Height / 2;
        double startAngle = Math.Atan2(startPy - cy, startPx - cx);
        double curAngle = Math.Atan2(currentPy - cy, currentPx - cx);
        // Atan2 in y-down space grows clockwise, matching the sign convention of RotateVector.
        double newRotation = originalRotation + (curAngle - startAngle) * 180 / Math.PI;
        // % keeps the sign of the dividend, so a negative result is lifted into [0, 360): -30
        // becomes 330.
        newRotation %= 360;
        if (newRotation < 0) newRotation += 360;
        return newRotation;
    }
}
