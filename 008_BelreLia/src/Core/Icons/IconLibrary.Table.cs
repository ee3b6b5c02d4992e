namespace BelreLia.Core.Icons;

/// <summary>
/// 内置符号表。每个符号由 <see cref="IconLayer"/> 图层按顺序叠成，坐标一律为 viewBox 0-50 的设计格
/// （与 <see cref="IconPath"/> 相同），由 <see cref="IconGeometry"/> 放大到 100 单位的绘制框。
/// 图形均为自绘的简单几何（线、圆、矩形、多边形、文字徽章），不是任何图标集的路径数据。
/// 文本徽章总是显式给出位置与字号：<see cref="IconLayer.Label"/> 的默认值 (50,50)/28 在 0-50 设计格里
/// 落在右下角且过大。
/// </summary>
public static partial class IconLibrary
{
    // Shared measures in design-grid units. Solid bars are drawn as polygons of this half-width,
    // so a cross is about as heavy as the default stroke (2 grid units).
    private const double CrossHalf = 1.6;
    private const double DotR = 2.4;

    /// <summary>
    /// The table in palette order. Ids read "category.subject.variant"; ids are stored in saved
    /// label files, so an id once shipped must never be renamed or reused for another picture.
    /// </summary>
    private static IconSymbol[] CreateSymbols() =>
    [
        // ── 洗涤护理 ──
        Sym("laundry.wash.30", IconCategory.Laundry, "水洗 30℃", "水温不超过 30 ℃",
            [..Tub(), IconLayer.Label("30", 14, 25, 29.5)]),
        Sym("laundry.wash.40", IconCategory.Laundry, "水洗 40℃", "水温不超过 40 ℃",
            [..Tub(), IconLayer.Label("40", 14, 25, 29.5)]),
        Sym("laundry.wash.60", IconCategory.Laundry, "水洗 60℃", "水温不超过 60 ℃",
            [..Tub(), IconLayer.Label("60", 14, 25, 29.5)]),
        Sym("laundry.wash.no", IconCategory.Laundry, "不可水洗", null,
            [..Tub(), IconLayer.Solid(Cross(25, 26, 20))]),
        Sym("laundry.bleach.cl", IconCategory.Laundry, "可用含氯漂白剂", null,
            [BleachTriangle(), IconLayer.Label("Cl", 12, 25, 29.5)]),
        Sym("laundry.bleach.no", IconCategory.Laundry, "不可漂白", null,
            [BleachTriangle(), IconLayer.Solid(Cross(25, 26, 18))]),
        Sym("laundry.tumble.low", IconCategory.Laundry, "低温翻转干燥", "排气温度不超过 60 ℃",
            [..TumbleFrame(), IconLayer.Solid(IconPath.Dot(25, 25, DotR))]),
        Sym("laundry.tumble.normal", IconCategory.Laundry, "常温翻转干燥", "排气温度不超过 80 ℃",
            [..TumbleFrame(), IconLayer.Solid(IconPath.Dot(20.5, 25, DotR)), IconLayer.Solid(IconPath.Dot(29.5, 25, DotR))]),
        Sym("laundry.tumble.no", IconCategory.Laundry, "不可翻转干燥", null,
            [..TumbleFrame(), IconLayer.Solid(Cross(25, 25, 24))]),
        Sym("laundry.iron.low", IconCategory.Laundry, "低温熨烫", "底板温度不超过 110 ℃",
            [..Iron(), ..IronDots(1)]),
        Sym("laundry.iron.medium", IconCategory.Laundry, "中温熨烫", "底板温度不超过 150 ℃",
            [..Iron(), ..IronDots(2)]),
        Sym("laundry.iron.high", IconCategory.Laundry, "高温熨烫", "底板温度不超过 200 ℃",
            [..Iron(), ..IronDots(3)]),
        Sym("laundry.iron.no", IconCategory.Laundry, "不可熨烫", null,
            [..Iron(), IconLayer.Solid(Cross(25, 26, 22))]),
        Sym("laundry.dryclean.p", IconCategory.Laundry, "可干洗", "四氯乙烯或烃类溶剂",
            [IconLayer.Line(IconPath.Circle(25, 25, 18)), IconLayer.Label("P", 20, 25, 25)]),
        Sym("laundry.dryclean.no", IconCategory.Laundry, "不可干洗", null,
            [IconLayer.Line(IconPath.Circle(25, 25, 18)), IconLayer.Solid(Cross(25, 25, 24))]),

        // ── 安全标志 ──
        Sym("safety.warning.general", IconCategory.Safety, "注意危险", "一般警告",
        [
            WarningTriangle(),
            // The exclamation mark: a bar narrowing downwards, then a dot with a clear gap above.
            IconLayer.Solid(IconPath.Poly(23, 17, 27, 17, 26.1, 31, 23.9, 31)),
            IconLayer.Solid(IconPath.Dot(25, 35.2, 2.1)),
        ]),
        Sym("safety.warning.electric", IconCategory.Safety, "当心触电", null,
        [
            WarningTriangle(),
            // A zigzag bolt from the top right down to a point near the base; seven corners, no
            // edge crosses another, so it fills as one solid shape.
            IconLayer.Solid(IconPath.Poly(27, 19, 21, 30, 25.5, 30, 22.5, 38, 30, 26, 26, 26, 29.5, 19)),
        ]),
        Sym("safety.prohibited", IconCategory.Safety, "禁止", "圆环加斜杠，可叠加其它图标使用",
        [
            IconLayer.Line(IconPath.Circle(25, 25, 19)),
            // The slash runs from top left to bottom right and ends on the ring (19·√½ ≈ 13.4).
            IconLayer.Solid(ThickBar(11.6, 11.6, 38.4, 38.4, 1.8)),
        ]),
        Sym("safety.info", IconCategory.Safety, "信息提示", null,
            [IconLayer.Line(IconPath.Circle(25, 25, 19)), IconLayer.Label("i", 24, 25, 25)]),

        // ── 包装储运 ──
        Sym("handling.up", IconCategory.Handling, "向上", "此面朝上",
        [
            IconLayer.Line(IconPath.Line(8, 42, 42, 42)),
            IconLayer.Solid(UpArrow(17)),
            IconLayer.Solid(UpArrow(33)),
        ]),
        Sym("handling.fragile", IconCategory.Handling, "易碎物品", "小心轻放",
        [
            // The bowl: a flat rim with straight sides, closed by a half circle underneath.
            IconLayer.Line(IconPath.Open(14, 14, 14, 8, 36, 8, 36, 14)),
            IconLayer.Line(IconPath.Arc(36, 14, 14, 14, 11)),
            // A crack running down from the rim.
            IconLayer.Line(IconPath.Open(22, 8, 26, 13, 23, 16, 27, 20)),
            // The stem stops where the foot starts, so the two solid parts touch without overlapping.
            IconLayer.Solid(IconPath.Rect(23.8, 25, 2.4, 12)),
            IconLayer.Solid(IconPath.Rect(16, 37, 18, 3)),
        ]),
        Sym("handling.keep.dry", IconCategory.Handling, "怕雨", "保持干燥",
        [
            // The canopy is the upper half of a circle of radius 16 centred at (25,28), drawn
            // clockwise from left to right, over a straight rim.
            IconLayer.Line(IconPath.Arc(9, 28, 41, 28, 16)),
            IconLayer.Line(IconPath.Line(9, 28, 41, 28)),
            // The shaft, ending in a hook that curls to the left.
            IconLayer.Line(IconPath.Line(25, 28, 25, 41)),
            IconLayer.Line(IconPath.Arc(25, 41, 19, 41, 3)),
            IconLayer.Solid(IconPath.Ellipse(12, 8, 1.6, 2.4)),
            IconLayer.Solid(IconPath.Ellipse(25, 5, 1.6, 2.4)),
            IconLayer.Solid(IconPath.Ellipse(38, 8, 1.6, 2.4)),
        ]),
        Sym("handling.no.stack", IconCategory.Handling, "禁止堆码", null,
        [
            IconLayer.Line(IconPath.Rect(10, 26, 30, 16)),
            IconLayer.Line(IconPath.Rect(15, 8, 20, 14)),
            IconLayer.Solid(Cross(25, 15, 12, 1.4)),
        ]),

        // ── 电气符号 ──
        Sym("electric.ground", IconCategory.Electrical, "接地", null,
        [
            IconLayer.Line(IconPath.Line(25, 6, 25, 24)),
            IconLayer.Solid(IconPath.Rect(9, 24, 32, 3)),
            IconLayer.Solid(IconPath.Rect(15, 31, 20, 3)),
            IconLayer.Solid(IconPath.Rect(21, 38, 8, 3)),
        ]),
        Sym("electric.ac", IconCategory.Electrical, "交流电", null,
        [
            // One full wave; each crest sits amp/2 = 8 from the axis.
            IconLayer.Line(IconPath.Wave(7, 43, 20, 16, 1)),
            IconLayer.Label("AC", 10, 25, 40),
        ]),
        Sym("electric.dc", IconCategory.Electrical, "直流电", null,
        [
            IconLayer.Line(IconPath.Line(7, 20, 43, 20)),
            IconLayer.Solid(IconPath.Rect(7, 28, 9, 3)),
            IconLayer.Solid(IconPath.Rect(20.5, 28, 9, 3)),
            IconLayer.Solid(IconPath.Rect(34, 28, 9, 3)),
        ]),
        Sym("electric.battery", IconCategory.Electrical, "电池", "右端为正极",
        [
            IconLayer.Line(IconPath.RoundRect(6, 14, 34, 22, 3)),
            // The terminal starts one grid unit right of the body, past the half-width of the
            // default stroke, so the outline and the solid nub do not merge into a blot.
            IconLayer.Solid(IconPath.Rect(41, 20, 4, 10)),
            IconLayer.Solid(Plus(31, 25, 5.5, 1.3)),
            IconLayer.Solid(IconPath.Rect(11, 23.7, 11, 2.6)),
        ]),
    ];

    private static IconSymbol Sym(string id, IconCategory category, string name, string? note, IconLayer[] layers) =>
        new(id, category, name, layers, note);

    // ── Shared parts ──

    /// <summary>
    /// The wash tub: slanted sides and a flat bottom, open at the top, with a wavy water line
    /// near the rim. The inside between y 17 and 40 is left for a temperature label.
    /// </summary>
    private static IconLayer[] Tub() =>
    [
        IconLayer.Line(IconPath.Open(5, 12, 10, 40, 40, 40, 45, 12)),
        // At y 17 the sides are about 0.9 in from their top ends, so the wave spans 6 to 44.
        IconLayer.Line(IconPath.Wave(6, 44, 17, 4, 3)),
    ];

    /// <summary>The bleach triangle: apex (25,9), base at y 38.25, about 34 wide.</summary>
    private static IconLayer BleachTriangle() => IconLayer.Line(IconPath.Equilateral(25, 28.5, 19.5));

    /// <summary>The warning triangle: apex (25,6), base at y 40.5, nearly the full grid wide.</summary>
    private static IconLayer WarningTriangle() => IconLayer.Line(IconPath.Equilateral(25, 29, 23));

    /// <summary>The tumble dryer: a square drum housing with a round door.</summary>
    private static IconLayer[] TumbleFrame() =>
    [
        IconLayer.Line(IconPath.Rect(6, 6, 38, 38)),
        IconLayer.Line(IconPath.Circle(25, 25, 15)),
    ];

    /// <summary>
    /// The iron, pointing left: flat sole at y 38, upright back, sloping nose, with an arched
    /// handle on top. The body between y 22 and 38 holds the temperature dots.
    /// </summary>
    private static IconLayer[] Iron() =>
    [
        IconLayer.Line(IconPath.Poly(5, 38, 45, 38, 45, 22, 20, 22)),
        IconLayer.Line(IconPath.Open(23, 22, 26, 13, 40, 13, 42, 22)),
    ];

    /// <summary>
    /// One to three dots in a row inside the iron body, centred on x 30 and spaced 8 apart:
    /// 1 → (30), 2 → (26, 34), 3 → (22, 30, 38).
    /// </summary>
    private static IconLayer[] IronDots(int count)
    {
        var first = 30 - (count - 1) * 4.0;
        return Enumerable.Range(0, count)
            .Select(i => IconLayer.Solid(IconPath.Dot(first + i * 8, 31, DotR)))
            .ToArray();
    }

    /// <summary>
    /// An upward arrow centred on x: head from y 8 to 18 (12 wide), shaft 4 wide down to y 37.
    /// </summary>
    private static string UpArrow(double x) =>
        IconPath.Poly(x, 8, x + 6, 18, x + 2, 18, x + 2, 37, x - 2, 37, x - 2, 18, x - 6, 18);

    // ── Solid strokes as polygons ──

    /// <summary>
    /// A "+" as one closed 12-corner outline: arms reach <paramref name="arm"/> from the centre and
    /// are 2·<paramref name="half"/> thick. One outline rather than two crossing bars, so the
    /// overlap in the middle can never cancel out under any fill rule.
    /// </summary>
    private static string Plus(double cx, double cy, double arm, double half = CrossHalf) =>
        IconPath.Poly(Outline(cx, cy, arm, half, rotate: false));

    /// <summary>
    /// An "×" — the <see cref="Plus"/> outline turned 45°. With arm 20 at (25,26) the bar ends sit
    /// about 14.1 off the centre on each axis, so the cross spans roughly 11 to 39 across.
    /// </summary>
    private static string Cross(double cx, double cy, double arm, double half = CrossHalf) =>
        IconPath.Poly(Outline(cx, cy, arm, half, rotate: true));

    private static double[] Outline(double cx, double cy, double arm, double half, bool rotate)
    {
        // The corners of a plus centred on the origin, clockwise from the top arm's left edge.
        double a = arm, h = half;
        double[] pts =
        [
            -h, -a, h, -a, h, -h, a, -h, a, h, h, h,
            h, a, -h, a, -h, h, -a, h, -a, -h, -h, -h,
        ];
        var result = new double[pts.Length];
        for (int i = 0; i < pts.Length; i += 2)
        {
            double x = pts[i], y = pts[i + 1];
            if (rotate)
            {
                // A 45° turn: (x, y) → ((x − y)/√2, (x + y)/√2).
                (x, y) = ((x - y) * Math.Sqrt(0.5), (x + y) * Math.Sqrt(0.5));
            }
            result[i] = cx + x;
            result[i + 1] = cy + y;
        }
        return result;
    }

    /// <summary>
    /// A solid bar from (x1,y1) to (x2,y2), <paramref name="half"/> to each side of the centre
    /// line, with square ends. A zero-length bar gives an empty path.
    /// </summary>
    private static string ThickBar(double x1, double y1, double x2, double y2, double half)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        var len = Math.Sqrt(dx * dx + dy * dy);
        if (len <= 0)
        {
            return string.Empty;
        }
        // The unit normal (−dy, dx)/len, scaled to the half-width.
        var nx = -dy / len * half;
        var ny = dx / len * half;
        return IconPath.Poly(x1 + nx, y1 + ny, x2 + nx, y2 + ny, x2 - nx, y2 - ny, x1 - nx, y1 - ny);
    }
}
