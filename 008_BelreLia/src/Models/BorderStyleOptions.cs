/*
 * Fixed option lists for border dash patterns, compound line kinds and line joins, each holding
 * its enum values in the order written here.
 */
namespace BelreLia.Models;

public static class BorderStyleOptions
{
    /// <summary>
    /// The dash patterns, from solid to dash-dot-dot.
    /// </summary>
    public static readonly BorderDashKind[] Dash =
    [
        BorderDashKind.Solid,
        BorderDashKind.Dash,
        BorderDashKind.Dot,
        BorderDashKind.DashDot,
        BorderDashKind.DashDotDot,
    ];

    public static readonly BorderCompoundKind[] Compound =
    [
        BorderCompoundKind.Single,
        BorderCompoundKind.Double,
        BorderCompoundKind.ThickThin,
        BorderCompoundKind.ThinThick,
        BorderCompoundKind.Triple,
    ];

    public static readonly BorderJoinKind[] Join =
    [
        BorderJoinKind.Miter,
        BorderJoinKind.Bevel,
        BorderJoinKind.Round,
    ];
}
