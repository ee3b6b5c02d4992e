/*
 * Turns shape parameters into SVG path-data strings. Every coordinate passes through N, which uses
 * the invariant culture so the decimal separator is always a dot, and it keeps at most two
 * decimals. Several builders delegate to others: Triangle goes through Poly, Equilateral through
 * Triangle, Dot through Circle and Bar through Line. Poly and Open share one validation step and
 * return an empty string for too few or odd-count coordinates.
 */
using System.Globalization;

namespace BelreLia.Core.Icons;

/// <summary>
/// 几何路径构造辅助（纯函数）。每个符号保留可读的语义调用（Rect / Circle / Poly / Open …），
/// 输出 SVG 风格的路径字符串。坐标统一为 viewBox 0-50 的设计格坐标，数值按不变区域性最多保留两位小数。
/// </summary>
public static class IconPath
{
    /// <summary>
    /// Trailing zeros are dropped, so 5.0 gives "5", 3.10 gives "3.1" and 1.234 gives "1.23".
    /// </summary>
    private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>矩形 (X,Y,W,H)。</summary>
    public static string Rect(double x, double y, double w, double h) =>
        $"M{N(x)},{N(y)} H{N(x + w)} V{N(y + h)} H{N(x)} Z";

    /// <summary>圆角矩形 (X,Y,W,H,R) —— 四角为半径 R 的圆弧，与矩形同外包。</summary>
    public static string RoundRect(double x, double y, double w, double h, double r)
    {
        // The path starts just past the top-left corner and runs clockwise. Each corner is an arc
        // with sweep flag 1, and r is used as given for all four corners.
        var right = x + w;
        var bottom = y + h;
        return $"M{N(x + r)},{N(y)} H{N(right - r)} A{N(r)},{N(r)} 0 0 1 {N(right)},{N(y + r)} " +
               $"V{N(bottom - r)} A{N(r)},{N(r)} 0 0 1 {N(right - r)},{N(bottom)} " +
               $"H{N(x + r)} A{N(r)},{N(r)} 0 0 1 {N(x)},{N(bottom - r)} " +
               $"V{N(y + r)} A{N(r)},{N(r)} 0 0 1 {N(x + r)},{N(y)} Z";
    }

    /// <summary>圆心 (CX,CY) 半径 R。</summary>
    public static string Circle(double cx, double cy, double r) =>
        $"M{N(cx - r)},{N(cy)} A{N(r)},{N(r)} 0 1 0 {N(cx + r)},{N(cy)} " +
        $"A{N(r)},{N(r)} 0 1 0 {N(cx - r)},{N(cy)}";

    /// <summary>椭圆：圆心 (CX,CY)，半轴 RX / RY。</summary>
    public static string Ellipse(double cx, double cy, double rx, double ry) =>
        $"M{N(cx - rx)},{N(cy)} A{N(rx)},{N(ry)} 0 1 0 {N(cx + rx)},{N(cy)} " +
        $"A{N(rx)},{N(ry)} 0 1 0 {N(cx - rx)},{N(cy)}";

    /// <summary>单条线段。</summary>
    public static string Line(double x1, double y1, double x2, double y2) =>
        $"M{N(x1)},{N(y1)} L{N(x2)},{N(y2)}";

    /// <summary>闭合多边形：(x1,y1, x2,y2, …) 交替坐标。</summary>
    public static string Poly(params double[] xy)
    {
        // At least two points (four numbers) and an even count are required. For example,
        // Poly(0,0,10,0,10,10) yields "M0,0 L10,0 L10,10 Z".
        if (xy.Length < 4 || xy.Length % 2 != 0) return string.Empty;
        // Range(1, n-1) emits an L command for points 1 through n-1 after the initial M for point
        // 0.
        return "M" + N(xy[0]) + "," + N(xy[1]) +
               string.Concat(Enumerable.Range(1, xy.Length / 2 - 1)
                   .Select(k => " L" + N(xy[k * 2]) + "," + N(xy[k * 2 + 1]))) + " Z";
    }

    /// <summary>开放折线：(x1,y1, x2,y2, …) 交替坐标，不闭合。</summary>
    public static string Open(params double[] xy)
    {
        // Uses the same rule and output as Poly but without the closing Z, so the last point is
        // not joined back to the first.
        if (xy.Length < 4 || xy.Length % 2 != 0) return string.Empty;
        return "M" + N(xy[0]) + "," + N(xy[1]) +
               string.Concat(Enumerable.Range(1, xy.Length / 2 - 1)
                   .Select(k => " L" + N(xy[k * 2]) + "," + N(xy[k * 2 + 1])));
    }

    /// <summary>三角形：顶点 (ax,ay)；左点 (lx,ly)；右点 (rx,ry)。</summary>
    public static string Triangle(double apexX, double apexY, double leftX, double leftY, double rightX, double rightY) =>
        Poly(apexX, apexY, rightX, rightY, leftX, leftY);

    /// <summary>等边三角形（顶点朝上）。R 为中心到顶点的距离。</summary>
    public static string Equilateral(double cx, double cy, double r)
    {
        // 0.8660254 is about sin 60°. With r = 10 at (25,25), the apex is (25,15), the right
        // vertex (33.66,30) and the left vertex (16.34,30).
        var ax = cx;
        var ay = cy - r;
        var bx = cx + r * 0.8660254;
        var by = cy + r * 0.5;
        var cxx = cx - r * 0.8660254;
        var cyy = by;
        return Triangle(ax, ay, cxx, cyy, bx, by);
    }

    /// <summary>圆弧：起点 (x1,y1) → 终点 (x2,y2)，半径 R。
    /// sweep：顺时针（true） / 逆时针（false）。large：弧长 &gt; 180°（true）。</summary>
    public static string Arc(double x1, double y1, double x2, double y2, double r, bool sweep = true, bool large = false) =>
        $"M{N(x1)},{N(y1)} A{N(r)},{N(r)} 0 {(large ? 1 : 0)} {(sweep ? 1 : 0)} {N(x2)},{N(y2)}";

    /// <summary>小圆点（半径 R）—— 常见于电极/附件标记。</summary>
    public static string Dot(double cx, double cy, double r) => Circle(cx, cy, r);

    /// <summary>线段的别名，用于电极/附件的短棒。</summary>
    public static string Bar(double x1, double y1, double x2, double y2) => Line(x1, y1, x2, y2);

    /// <summary>正弦波（描边）：从 (x1,y) 到 (x2,y)，幅度上下 amp。
    /// 输出一条绕 y 上下穿越的描边线，不是闭合填充区。
    /// 每个波形 2 段 Q 曲线，交替朝上和朝下。</summary>
    public static string Wave(double x1, double x2, double y, double amp, int waves = 2)
    {
        // Each half-wave spans seg. For 0 to 40 with waves = 2 there are 4 segments of 10, with
        // control x values at 5, 15, 25 and 35.
        var seg = (x2 - x1) / (waves * 2);
        var p = "M" + N(x1) + "," + N(y);
        var cur = x1;
        bool up = true;
        for (int i = 0; i < waves * 2; i++)
        {
            var nx = cur + seg;
            var ctrl = up ? y - amp : y + amp;
            // The control point sits at the segment midpoint, alternating between y-amp and y+amp.
            // A quadratic curve reaches only halfway to its control point, so each crest lies
            // amp/2 from y.
            p += $" Q{N(cur + seg / 2)},{N(ctrl)} {N(nx)},{N(y)}";
            cur = nx;
            up = !up;
        }
        return p;
    }
}
