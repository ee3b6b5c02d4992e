/*
 * Snaps a dragged element's box to nearby alignment lines. Find builds a list of candidate x and y
 * positions for each axis separately: the paper edges and centre line, any guides, and the
 * outset-inflated edges and centre of each visible element in others. It then measures the
 * selected probe edges of the dragged box against every candidate. The search state for each axis
 * (best distance, delta, guide position and hit flag) lives in locals that Consider updates by
 * ref, so the closest hit inside the zoom-dependent radius wins. Bounds supplies axis-aligned
 * extents for lines, unrotated elements and rotated elements.
 */
using Avalonia;
using BelreLia.Models;

namespace BelreLia.Core.Geometry;

/// <summary>
/// 拖动（Move）时的「元素对齐吸附」。只在用户「靠近」时触发 ——
/// 偏移必须小于 <see cref="RadiusOnPaper"/> 给出的图纸距离。
/// 目标为画板四边/中线、辅助线，以及其他可见元素（含外扩间距）的边缘与中线。
/// 每个轴取最近的一个目标，结果为 <see cref="AlignSnap"/>（调用方把 Δ 加到元素上）。
/// </summary>
public static class ElementAlignSnap
{
    /// <summary>屏幕吸附半径（px）。</summary>
    public const double SnapRadiusScreen = 8;

    /// <summary>图纸吸附半径下限（mm）。</summary>
    public const double SnapRadiusMm = 2.0;

    /// <summary>
    /// 96 / 25.4 is about 3.78 px per mm, so the 2 mm floor equals about 7.56 document units.
    /// </summary>
    private const double PxPerMm = 96 / 25.4; // 96 DPI 下每毫米像素数

    /// <summary>
    /// 实际图纸半径 = 屏幕半径按缩放折算的图纸距离，与 2mm 下限两者取较大值。
    /// </summary>
    public static double RadiusOnPaper(double zoom) => Math.Max(SnapRadiusScreen / Math.Max(zoom, 0.01), SnapRadiusMm * PxPerMm);

    /// <summary>
    /// 将拖拽中的元素吸附到画板四边/中线（0、w/2、w）、传入的辅助线，
    /// 以及 <paramref name="others"/> 中可见元素（含外扩间距）的边缘与中线。
    /// <paramref name="xProbes"/> / <paramref name="yProbes"/> 选择参与比较的元素边线；
    /// 为 None 时该轴不吸附。每个轴取 |Δ| 最小且在半径内的目标。
    /// </summary>
    public static AlignSnap Find(ElementBounds bounds, SnapProbe xProbes, SnapProbe yProbes,
        IEnumerable<ElementBase> others, double paperWidth, double paperHeight,
        double zoom, IEnumerable<double>? guideXs = null, IEnumerable<double>? guideYs = null)
    {
        // At zoom 1 the radius is max(8, 7.56) = 8, and at zoom 4 it is max(2, 7.56) = 7.56. The
        // 0.01 clamp keeps a zero or negative zoom from dividing by zero.
        var radius = RadiusOnPaper(zoom);
        var hasX = false;
        var hasY = false;
        var dx = 0.0;
        var dy = 0.0;
        var gx = 0.0;
        var gy = 0.0;
        // Seeding best with the radius means a target registers only if it is strictly closer than
        // the radius. Because Consider rejects equal distances, a tie keeps the first target
        // found, and paper lines come before guides and elements.
        var bestX = radius;
        var bestY = radius;

        // With no X probes, no targets are collected and HasX stays false, so Dx and GuideX remain
        // 0.
        if (xProbes != SnapProbe.None)
        {
            foreach (var target in CollectXs(others, paperWidth, guideXs))
            {
                // Every target is tested against every selected probe. For example, a left edge at
                // 103 and a target at 100 give dx = -3 and guide 100.
                if ((xProbes & SnapProbe.Left) != 0) Consider(bounds.X, target, ref bestX, ref dx, ref gx, ref hasX);
                if ((xProbes & SnapProbe.Center) != 0) Consider(bounds.X + bounds.Width / 2, target, ref bestX, ref dx, ref gx, ref hasX);
                if ((xProbes & SnapProbe.Right) != 0) Consider(bounds.X + bounds.Width, target, ref bestX, ref dx, ref gx, ref hasX);
            }
        }

        if (yProbes != SnapProbe.None)
        {
            foreach (var target in CollectYs(others, paperHeight, guideYs))
            {
                if ((yProbes & SnapProbe.Top) != 0) Consider(bounds.Y, target, ref bestY, ref dy, ref gy, ref hasY);
                if ((yProbes & SnapProbe.Middle) != 0) Consider(bounds.Y + bounds.Height / 2, target, ref bestY, ref dy, ref gy, ref hasY);
                if ((yProbes & SnapProbe.Bottom) != 0) Consider(bounds.Y + bounds.Height, target, ref bestY, ref dy, ref gy, ref hasY);
            }
        }

        return new AlignSnap(hasX, hasY, dx, dy, gx, gy);
    }

    private static System.Collections.Generic.List<double> CollectXs(
        IEnumerable<ElementBase> others,
        double paperWidth,
        IEnumerable<double>? guideXs)
    {
        // 画板左边（0）· 中线（width/2）· 右边。
        var xs = new System.Collections.Generic.List<double> { 0, paperWidth / 2, paperWidth };
        // Guides are appended after the three paper lines, so at equal distance the paper lines
        // take precedence.
        if (guideXs != null) xs.AddRange(guideXs);

        foreach (var el in others)
        {
            if (el is null || !el.Visible) continue;
            // Each element contributes its outset-inflated left, centre and right edges, so the
            // dragged box aligns to the margin around it rather than to its raw edge.
            var (l, _, r, _) = Bounds(el, el.SnapOutset);
            xs.Add(l);
            xs.Add((l + r) / 2);
            xs.Add(r);
        }

        return xs;
    }

    private static System.Collections.Generic.List<double> CollectYs(
        IEnumerable<ElementBase> others,
        double paperHeight,
        IEnumerable<double>? guideYs)
    {
        // 画板上边（0）· 中线（height/2）· 下边。
        var ys = new System.Collections.Generic.List<double> { 0, paperHeight / 2, paperHeight };
        if (guideYs != null) ys.AddRange(guideYs);

        foreach (var el in others)
        {
            // Null or hidden elements contribute no Y targets, the same as on the X axis.
            if (el is null || !el.Visible) continue;
            var (_, t, _, b) = Bounds(el, el.SnapOutset);
            ys.Add(t);
            ys.Add((t + b) / 2);
            ys.Add(b);
        }

        return ys;
    }

    private static void Consider(double probe, double target, ref double best, ref double delta, ref double guide, ref bool has)
    {
        // The sign of d is kept so that the caller can add Dx or Dy directly to move the probe
        // onto the target.
        var d = target - probe;
        var ad = Math.Abs(d);
        // An equal distance is rejected, so the earlier target keeps its place.
        if (ad >= best) return;
        best = ad;
        delta = d;
        guide = target;
        has = true;
    }

    /// <summary>
    /// 元素的视觉包围盒（文档坐标）—— 线取两端点，旋转元素取旋转后四角的外包，
    /// 否则取 X/Y/W/H；四周再按 <see cref="ElementBase.SnapOutset"/> 外扩。
    /// </summary>
    public static ElementBounds VisualAabb(ElementBase el)
    {
        // Converts the left/top/right/bottom result into X, Y, width and height.
        var (l, t, r, b) = Bounds(el, el.SnapOutset);
        return new ElementBounds(l, t, r - l, b - t);
    }

    /// <summary>
    /// 将包围盒按 <paramref name="outset"/> 的四边分别向外扩展。
    /// </summary>
    public static ElementBounds Inflate(ElementBounds bounds, Avalonia.Thickness outset) =>
        new(bounds.X - outset.Left, bounds.Y - outset.Top,
            bounds.Width + outset.Left + outset.Right, bounds.Height + outset.Top + outset.Bottom);

    private static (double L, double T, double R, double B) Bounds(ElementBase el) =>
        Bounds(el, default);

    private static (double L, double T, double R, double B) Bounds(ElementBase el, Avalonia.Thickness outset)
    {
        // For a line, the box spans StartPoint and PaperEndPoint in whichever order they lie.
        if (el is LineElement line)
        {
            var start = line.StartPoint;
            var end = line.PaperEndPoint;
            return (Math.Min(start.X, end.X) - outset.Left, Math.Min(start.Y, end.Y) - outset.Top,
                Math.Max(start.X, end.X) + outset.Right, Math.Max(start.Y, end.Y) + outset.Bottom);
        }

        // A rotation below 0.01 degrees is treated as none, which skips the trigonometry.
        if (Math.Abs(el.Rotation) < 0.01)
            return (el.X - outset.Left, el.Y - outset.Top, el.X + el.Width + outset.Right, el.Y + el.Height + outset.Bottom);

        // Rotation is about the unrotated box's centre, with the angle in degrees converted to
        // radians.
        var cx = el.X + el.Width / 2;
        var cy = el.Y + el.Height / 2;
        var th = el.Rotation * Math.PI / 180;
        var cos = Math.Cos(th);
        var sin = Math.Sin(th);
        // Each side gets its own half-extent, because the outset can differ on left and right and
        // on top and bottom.
        var hw = el.Width / 2 + outset.Left;
        var hr = el.Width / 2 + outset.Right;
        var ht = el.Height / 2 + outset.Top;
        var hb = el.Height / 2 + outset.Bottom;
        double l = double.PositiveInfinity, t = double.PositiveInfinity,
            r = double.NegativeInfinity, b = double.NegativeInfinity;
        for (var i = 0; i < 4; i++)
        {
            // The corners go in order: i=0 is (-hw,-ht), 1 is (hr,-ht), 2 is (hr,hb) and 3 is
            // (-hw,hb).
            var sx = i == 0 || i == 3 ? -hw : hr;
            var sy = i < 2 ? -ht : hb;
            // Standard 2D rotation of a corner offset. For a 100x50 box at 90°, the corner
            // (-50,-25) maps to (25,-50) from the centre, so the box becomes 50 wide and 100 tall.
            var x = cx + cos * sx - sin * sy;
            var y = cy + sin * sx + cos * sy;
            if (x < l) l = x;
            if (x > r) r = x;
            if (y < t) t = y;
            if (y > b) b = y;
        }

        return (l, t, r, b);
    }
}

/// <summary>
/// 拖动时的吸附结果：要应用到被移动元素上的 Δx/Δy，以及用于显示的辅助线位置。
/// </summary>
public readonly record struct AlignSnap(bool HasX, bool HasY, double Dx, double Dy, double GuideX, double GuideY)
{
    /// <summary>无吸附（未命中任何目标）。</summary>
    public static readonly AlignSnap None = new(false, false, 0, 0, 0, 0);
}

/// <summary>拖动元素参与吸附比较的边线：X 轴取左/中/右，Y 轴取上/中/下，可组合。</summary>
[Flags]
public enum SnapProbe
{
    None = 0,
    Left = 1,
    Center = 2,
    Right = 4,
    Top = 8,
    Middle = 16,
    Bottom = 32,
    /// <summary>
    /// AllX is 1|2|4 = 7 and AllY is 8|16|32 = 56. The two axes use separate bits, and Find masks
    /// each axis only with its own flags.
    /// </summary>
    AllX = Left | Center | Right,
    AllY = Top | Middle | Bottom,
}
