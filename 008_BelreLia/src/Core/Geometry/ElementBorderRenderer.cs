using System;
using BelreLia.Models;
using Avalonia;
using Avalonia.Media;

namespace BelreLia.Core.Geometry;

/// <summary>
/// Draws an <see cref="ElementBorder"/> around a rectangular content area.
/// </summary>
public static class ElementBorderRenderer
{
    /// <summary>
    /// Draws <paramref name="border"/> around a content rectangle of
    /// <paramref name="width"/> × <paramref name="height"/> (in the context's coordinate
    /// space; <paramref name="scale"/> converts the border's screen-pixel dimensions into
    /// it). The context is expected to already be translated to that rectangle's origin.
    /// </summary>
    public static void Draw(DrawingContext ctx, ElementBorder border, double width, double height, double scale = 1)
    {
        if (border is null) return;
        if (scale <= 0) return;

        bool ellipse = border.Type == ElementBorderType.Ellipse;
        // 边框外扩：把矩形各边再撑出去 MarginPx，再乘 scale。
        Thickness m = border.MarginPx;
        var box = new Rect(-m.Left * scale, -m.Top * scale,
            (width + m.Left + m.Right) * scale, (height + m.Top + m.Bottom) * scale);
        // A negative margin can shrink the box to zero or below; nothing is drawn then.
        if (box.Width <= 0 || box.Height <= 0) return;
        // 圆角半径同样按 scale 放大。
        (double tl, double tr, double br, double bl) radii = border.CornerRadii;
        (double tl, double tr, double br, double bl) r = (
            radii.tl * scale, radii.tr * scale, radii.br * scale, radii.bl * scale);

        IBrush? fill = border.FillBrush;
        if (fill is not null)
        {
            if (ellipse) ctx.DrawEllipse(fill, null, box.Center, box.Width / 2, box.Height / 2);
            else ctx.DrawGeometry(fill, null, BuildGeometry(box, r));
        }

        // No visible line: nothing more to draw.
        if (border.ThicknessMaxPx <= 0 || border.LineBrush is null) return;

        // Each band is pushed out by half its own line width, so its inner edge lands
        // on the box edge and the line never covers the content.
        if (!border.ThicknessIsUniform)
        {
            DrawPerSide(ctx, border, box, scale);
            return;
        }
        // In the uniform case all four sides equal ThicknessTop, so it stands in for every side.
        double maxTop = border.ThicknessTop * scale;
        double[] widths = border.CompoundWidths;
        double[] gaps = border.CompoundGaps;
        double offset = 0;
        for (int i = 0; i < widths.Length; i++)
        {
            // Compound widths and gaps are fractions of the side thickness. For example, 4 px at
            // scale 2 gives maxTop 8. Widths {0.25, 0.25} with gap {0.5} then give two 2-unit
            // bands, the first outset by 1 and the second by 2 + 4 + 1 = 7.
            double w = widths[i] * maxTop;
            var band = border.CreatePen(w);
            // A band with no pen is skipped but still takes up its space, because the offset
            // advances outside this branch.
            if (band is not null)
            {
                double outset = offset + w / 2;
                Rect r2 = box.Inflate(outset);
                if (r2.Width > 0 && r2.Height > 0)
                {
                    if (ellipse) ctx.DrawEllipse(null, band, r2.Center, r2.Width / 2, r2.Height / 2);
                    else ctx.DrawGeometry(null, band, BuildGeometry(r2, r));
                }
            }
            // Only a band followed by a gap moves the offset on, so the last band adds nothing
            // after itself.
            if (i < gaps.Length) offset += w + gaps[i] * maxTop;
        }
    }

    /// <summary>
    /// Draws a border whose four sides differ in width as four line segments, each side
    /// with its own stack of parallel bands. Stroke only; the fill is drawn by the caller.
    /// </summary>
    private static void DrawPerSide(DrawingContext ctx, ElementBorder border, Rect box, double scale)
    {
        // Straight segments only: corner radii are not used on this path. Each segment runs past
        // the box corners by half the adjacent side's thickness, so neighbouring sides meet
        // instead of leaving a notch.
        double top = border.ThicknessTop * scale;
        double bottom = border.ThicknessBottom * scale;
        double left = border.ThicknessLeft * scale;
        double right = border.ThicknessRight * scale;

        // Each segment pushed out by half its band width so its inner edge lands on the
        // box edge (see Draw).
        DrawSide(top, (unit, outset) => (new Point(box.X - left / 2, box.Y - outset),
            new Point(box.Right + right / 2, box.Y - outset)));
        DrawSide(right, (unit, outset) => (new Point(box.Right + outset, box.Y - top / 2),
            new Point(box.Right + outset, box.Bottom + bottom / 2)));
        DrawSide(bottom, (unit, outset) => (new Point(box.X - left / 2, box.Bottom + outset),
            new Point(box.Right + right / 2, box.Bottom + outset)));
        DrawSide(left, (unit, outset) => (new Point(box.X - outset, box.Y - top / 2),
            new Point(box.X - outset, box.Bottom + bottom / 2)));

        void DrawSide(double sideWidth, Func<double, double, (Point a, Point b)> line)
        {
            // A zero side draws nothing, and its neighbours then stop exactly at the box corner.
            if (sideWidth <= 0) return;
            double[] widths = border.CompoundWidths;
            double[] gaps = border.CompoundGaps;
            double offset = 0;
            for (int i = 0; i < widths.Length; i++)
            {
                double w = widths[i] * sideWidth;
                var band = border.CreatePen(w);
                if (band is not null)
                {
                    double outset = offset + w / 2;
                    (Point a, Point b) seg = line(w, outset);
                    ctx.DrawLine(band, seg.a, seg.b);
                }
                if (i < gaps.Length) offset += w + gaps[i] * sideWidth;
            }
        }
    }

    /// <summary>
    /// 构建圆角矩形几何：StreamGeometry + ArcTo，每处半径都夹紧到 [0, 短边/2]。
    /// 顺时针方向，IsStroked=true / IsFilled=true。
    /// </summary>
    private static Avalonia.Media.Geometry BuildGeometry(Rect r, (double tl, double tr, double br, double bl) radii)
    {
        // Radii are capped at half the short side. On a 40 × 20 box a radius of 15 becomes 10, and
        // with tl and bl both 10 the left edge has no straight part left.
        double max = Math.Min(r.Width, r.Height) / 2;
        double tl = Math.Clamp(radii.tl, 0, max), tr = Math.Clamp(radii.tr, 0, max);
        double br = Math.Clamp(radii.br, 0, max), bl = Math.Clamp(radii.bl, 0, max);

        var geo = new StreamGeometry();
        using (StreamGeometryContext sc = geo.Open())
        {
            sc.BeginFigure(new Point(r.X + tl, r.Y), isFilled: true);
            sc.LineTo(new Point(r.Right - tr, r.Y), isStroked: true);
            // A zero radius skips the arc and leaves the sharp corner made by the LineTo.
            if (tr > 0) sc.ArcTo(new Point(r.Right, r.Y + tr), new Size(tr, tr), 0, false, SweepDirection.Clockwise, isStroked: true);
            sc.LineTo(new Point(r.Right, r.Bottom - br), isStroked: true);
            if (br > 0) sc.ArcTo(new Point(r.Right - br, r.Bottom), new Size(br, br), 0, false, SweepDirection.Clockwise, isStroked: true);
            sc.LineTo(new Point(r.X + bl, r.Bottom), isStroked: true);
            if (bl > 0) sc.ArcTo(new Point(r.X, r.Bottom - bl), new Size(bl, bl), 0, false, SweepDirection.Clockwise, isStroked: true);
            sc.LineTo(new Point(r.X, r.Y + tl), isStroked: true);
            if (tl > 0) sc.ArcTo(new Point(r.X + tl, r.Y), new Size(tl, tl), 0, false, SweepDirection.Clockwise, isStroked: true);
            // Closing the figure joins the last arc back to the start point on the top edge.
            sc.EndFigure(true);
        }
        return geo;
    }
}
