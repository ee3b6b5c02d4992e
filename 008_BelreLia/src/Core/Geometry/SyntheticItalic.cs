using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia;
using Avalonia.Media;

namespace BelreLia.Core.Geometry;

/// <summary>
/// One rule for making a selected element look italic when its font has no real italic
/// face, shared by the canvas and the export.
/// </summary>
public static class SyntheticItalic
{
    /// <summary>The lean, when a font has no real italic cut. CSS's plain `skew` angle.</summary>
    public const double AngleDegrees = 12;

    // 按“字族|字重”缓存斜体面探测结果。
    private static readonly Dictionary<string, bool> Cache = [];
    /// <summary>
    /// Gate guards Cache, since Dictionary is not safe for concurrent use.
    /// </summary>
    private static readonly Lock Gate = new();

    /// <summary>
    /// Drops the face-probe cache: call when the font list changes (e.g. a font was just
    /// installed), so a face that now exists is re-detected instead of the stale
    /// "missing" answer.
    /// </summary>
    public static void ClearCache()
    {
        lock (Gate) Cache.Clear();
    }

    /// <summary>
    /// A horizontal shear of k = -tan(angle): in y-down space it leans the top of the
    /// glyphs to the right, the way italic type does.
    /// </summary>
    private static Matrix Shear
        => new Matrix(1, 0, -Math.Tan(AngleDegrees * Math.PI / 180), 1, 0, 0);

    /// <summary>
    /// Whether the family has a real italic face at <paramref name="weight"/>. When it
    /// does, no fake shear is applied, so an already slanted glyph is not slanted twice.
    /// </summary>
    public static bool HasRealItalicFace(string? fontFamily, FontWeight weight = FontWeight.Normal)
    {
        // A null or blank family falls back to the default family's name, so all such calls share
        // one cache entry.
        string family = string.IsNullOrWhiteSpace(fontFamily) ? FontFamily.Default.Name : fontFamily;
        // 按字族和字重缓存。
        string key = family + "|" + weight;
        // The lock is released before probing so a slow font query does not block other callers.
        // Two callers on the same key may both probe, and the later write wins.
        lock (Gate)
            if (Cache.TryGetValue(key, out bool cached)) return cached;

        bool real = Probe(family, weight);
        lock (Gate) Cache[key] = real;
        return real;
    }

    private static bool Probe(string family, FontWeight weight)
    {
        try
        {
            // 按当前请求的字重探测斜体面。
            var typeface = new Typeface(new FontFamily(family), FontStyle.Italic, weight);
            // Resolution can fall back to an upright face, so only a resolved face whose style is
            // Italic counts as real.
            return FontManager.Current.TryGetGlyphTypeface(typeface, out GlyphTypeface? resolved)
                   && resolved.Style == FontStyle.Italic;
        }
        catch
        {
            // If the platform refuses font queries, treat the face as present and don't
            // fake the slant.
            return true;
        }
    }

    /// <summary>
    /// Whether this element needs the fake shear.
    /// </summary>
    public static bool Needed(bool italic, string? fontFamily, FontWeight weight = FontWeight.Normal)
        => italic && !HasRealItalicFace(fontFamily, weight);

    /// <summary>
    /// The canvas half: an Avalonia transform applied around each element's render, or
    /// null when nothing should lean. Same weight-aware probe as <see cref="Needed"/>.
    /// </summary>
    public static MatrixTransform? CanvasTransform(bool italic, string? fontFamily, FontWeight weight = FontWeight.Normal)
        => Needed(italic, fontFamily, weight) ? new MatrixTransform(Shear) : null;

    /// <summary>
    /// The export half: the same lean as a matrix over prerendered ink, which has no
    /// element to be relative to. pivotY is where the box's vertical centre lands in the
    /// ink's own coordinates — the ink carries padding around the element, so passing the
    /// element's height as-is would pull the glyphs down by exactly that padding.
    /// </summary>
    public static Matrix ExportMatrix(double pivotY)
        => Matrix.CreateTranslation(0, -pivotY) * Shear * Matrix.CreateTranslation(0, pivotY);
}
