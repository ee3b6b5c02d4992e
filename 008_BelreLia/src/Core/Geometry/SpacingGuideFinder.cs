using System;
using System.Collections.Generic;
using BelreLia.Models;
using Avalonia;

namespace BelreLia.Core.Geometry;

/// <summary>
/// Adjacent-spacing guide, Figma-style: while dragging, guides show the moving element's
/// gap to its *nearest* neighbour on each side — horizontally and vertically independently.
/// </summary>
/// <param name="IsHorizontal">true for a left/right guide (a horizontal gap); false for top/bottom.</param>
/// <param name="From">Gap start along the gap's own axis, in paper coordinates.</param>
/// <param name="To">Gap end.</param>
/// <param name="At">Position across the gap where the guide is drawn: the middle of the
/// band the two elements share.</param>
/// <param name="Distance">The gap length itself, paper units — what the guide labels.</param>
public readonly record struct SpacingGuide(bool IsHorizontal, double From, double To, double At, double Distance);

/// <summary>
/// Finds <see cref="SpacingGuide"/>s for a moved element against its neighbours. Distances
/// are measured against each neighbour's visual bounds (see <see cref="ElementAlignSnap.VisualAabb"/>).
/// </summary>
public static class SpacingGuideFinder
{
    /// <summary>
    /// A candidate has to be within this distance or it produces no guide at all — a far
    /// neighbour's "spacing" is never the one someone dragging toward a nearby element is
    /// aiming at. 4 cm at 96 DPI.
    /// </summary>
    public const double MaxGapPx = 151.18110236220474;

    /// <summary>
    /// Tolerance for deciding two ranges still "overlap" — i.e. the moving element still
    /// shares some extent with that neighbour across the gap's direction.
    /// </summary>
    private const double MinOverlapPx = 0.5;

    public static IReadOnlyList<SpacingGuide> Find(
        ElementBounds moving, IEnumerable<ElementBase> others)
    {
        SpacingGuide? left = null;   // neighbour entirely left of the moving element
        SpacingGuide? right = null;  // entirely right
        SpacingGuide? above = null;  // entirely above
        SpacingGuide? below = null;  // entirely below

        foreach (ElementBase other in others)
        {
            // Hidden elements produce no guides.
            if (other is null || !other.Visible) continue;
            ElementBounds b = ElementAlignSnap.VisualAabb(other);

            // Vertical overlap (how much the two share the same y-band) decides whether a
            // candidate on the left/right is actually "adjacent to" the moving element or
            // diagonally offset above/below.
            double overlapY = Math.Min(moving.Y + moving.Height, b.Y + b.Height) - Math.Max(moving.Y, b.Y);
            // The shared band's middle is where the guide is drawn. Moving y 0..40 against
            // neighbour y 20..60 gives overlap 20 and at = 30.
            if (overlapY > MinOverlapPx)
            {
                double at = (Math.Max(moving.Y, b.Y) + overlapY / 2); // mid of the shared y-band
                double gap = moving.X - (b.X + b.Width);
                // Touching or overlapping elements give a gap of 0.01 or less and are skipped.
                // This also drops the moving element itself if it appears in others. Strict <
                // keeps the earlier neighbour when two are equally near.
                if (gap > 0.01 && gap <= MaxGapPx && (left is null || gap < left.Value.Distance))
                    left = new SpacingGuide(true, b.X + b.Width, moving.X, at, gap);

                gap = b.X - (moving.X + moving.Width);
                if (gap > 0.01 && gap <= MaxGapPx && (right is null || gap < right.Value.Distance))
                    right = new SpacingGuide(true, moving.X + moving.Width, b.X, at, gap);
            }

            // Tested independently of the horizontal pass; a neighbour sharing both bands overlaps
            // the moving element, so all its gaps are rejected.
            double overlapX = Math.Min(moving.X + moving.Width, b.X + b.Width) - Math.Max(moving.X, b.X);
            if (overlapX > MinOverlapPx)
            {
                double at = (Math.Max(moving.X, b.X) + overlapX / 2);
                double gap = moving.Y - (b.Y + b.Height);
                if (gap > 0.01 && gap <= MaxGapPx && (above is null || gap < above.Value.Distance))
                    above = new SpacingGuide(false, b.Y + b.Height, moving.Y, at, gap);

                gap = b.Y - (moving.Y + moving.Height);
                if (gap > 0.01 && gap <= MaxGapPx && (below is null || gap < below.Value.Distance))
                    below = new SpacingGuide(false, moving.Y + moving.Height, b.Y, at, gap);
            }
        }

        // At most one guide per side, in the order left, right, above, below.
        var result = new List<SpacingGuide>(4);
        if (left is not null) result.Add(left.Value);
        if (right is not null) result.Add(right.Value);
        if (above is not null) result.Add(above.Value);
        if (below is not null) result.Add(below.Value);
        return result;
    }
}
