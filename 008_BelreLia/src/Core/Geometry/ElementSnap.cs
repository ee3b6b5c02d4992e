using System;
using System.Collections.Generic;
using BelreLia.Models;
using Avalonia;

namespace BelreLia.Core.Geometry;

/// <summary>
/// Point snapping for element dragging — docks a moved element's anchor onto
/// nearby geometry points. Pure point math.
/// </summary>
public static class ElementSnap
{
    /// <summary>
    /// Snap radius in screen pixels. The radius is kept constant on screen by
    /// dividing by the current zoom when comparing paper coordinates.
    /// </summary>
    public const double SnapRadiusScreen = 8.0;

    /// <summary>
    /// Returns the closest snap target for <paramref name="p"/> in paper space, or null when
    /// nothing is within range. <paramref name="exclude"/> is skipped so a dragged element never snaps to its
    /// own pre-move geometry. For every *other* element it considers:
    /// <list type="bullet">
    /// <item>each line's endpoints and the point on the line segment nearest <paramref name="p"/>, and</item>
    /// <item>for other shapes, the corners of the rotated outline and the point on each
    /// of its edges nearest <paramref name="p"/>.</item>
    /// </list>
    /// <paramref name="zoom"/> is the canvas zoom — pass 1 when p is already screen-comparable.
    /// </summary>
    public static Point? FindSnapPoint(
        Point p, ElementBase? exclude, IEnumerable<ElementBase> elements, double zoom)
    {
        // Zoom is floored at 0.01 to avoid dividing by zero. The radius is in paper units: at zoom
        // 2 it is 4.
        double threshold = SnapRadiusScreen / Math.Max(zoom, 0.01);
        // Starting the best distance at the threshold means only candidates strictly inside the
        // radius are kept.
        double bestD2 = threshold * threshold;
        Point bestPoint = default;

        foreach (var e in elements)
        {
            if (e is null || ReferenceEquals(e, exclude)) continue;

            // Lines dock by their own endpoints and segment rather than by a bounding box.
            if (e is LineElement line)
            {
                Point a = line.StartPoint;
                Point b = line.PaperEndPoint;
                Consider(p, a, ref bestD2, ref bestPoint);
                Consider(p, b, ref bestD2, ref bestPoint);
                // Consider keeps a candidate only on a strictly smaller distance, so on a tie the
                // endpoint tested first stays.
                Consider(p, ProjectOnSegment(p, a, b), ref bestD2, ref bestPoint);
                continue;
            }

            // Every other shape docks by its *rotated* outline: each corner and the
            // nearest point on each of the four edges.
            Point[] corners = RotatedCorners(e);
            for (int i = 0; i < 4; i++)
            {
                Point a = corners[i];
                // & 3 wraps index 3 to 0, closing the outline from BL back to TL.
                Point b = corners[(i + 1) & 3];
                Consider(p, a, ref bestD2, ref bestPoint);
                Consider(p, ProjectOnSegment(p, a, b), ref bestD2, ref bestPoint);
            }
        }

        // The best distance only drops below the threshold once a candidate was accepted, so this
        // separates found from not found.
        return bestD2 < threshold * threshold ? bestPoint : null;
    }

    private static void Consider(Point p, Point candidate, ref double best, ref Point bestPoint)
    {
        double dx = candidate.X - p.X;
        double dy = candidate.Y - p.Y;
        double d2 = dx * dx + dy * dy;
        if (d2 < best)
        {
            best = d2;
            bestPoint = candidate;
        }
    }

    /// <summary>
    /// The point on segment ab nearest p.
    /// </summary>
    private static Point ProjectOnSegment(Point p, Point a, Point b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        // A zero-length segment has no direction; its start point is the answer and the division
        // below is avoided.
        if (len2 < 1e-9) return a;

        // t is the position along ab, clamped to the segment. a = (0, 0), b = (10, 0), p = (15, 3)
        // gives t = 1.5, clamped to 1, so the result is (10, 0).
        double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
        t = Math.Clamp(t, 0, 1);
        return new Point(a.X + dx * t, a.Y + dy * t);
    }

    /// <summary>
    /// The four corners of <paramref name="el"/>'s bounds *after* rotation about its
    /// center, in paper space, in the order top-left, top-right, bottom-right, bottom-left.
    /// </summary>
    private static Point[] RotatedCorners(ElementBase el)
    {
        double cx = el.X + el.Width / 2;
        double cy = el.Y + el.Height / 2;
        // Positive rotation is clockwise in y-down space, the same formula as
        // ElementGeometry.RotateVector.
        double r = el.Rotation * Math.PI / 180;
        double cos = Math.Cos(r);
        double sin = Math.Sin(r);
        double hw = el.Width / 2;
        double hh = el.Height / 2;
        // TL, TR, BR, BL
        return new[]
        {
            new Point(cx + cos * (-hw) - sin * (-hh), cy + sin * (-hw) + cos * (-hh)),
            new Point(cx + cos * ( hw) - sin * (-hh), cy + sin * ( hw) + cos * (-hh)),
            new Point(cx + cos * ( hw) - sin * ( hh), cy + sin * ( hw) + cos * ( hh)),
            new Point(cx + cos * (-hw) - sin * ( hh), cy + sin * (-hw) + cos * ( hh)),
        };
    }
}
