using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BelreLia.Controls;

/// <summary>
/// Draws a single-path glyph — held as raw path data — filled with its Fill
/// brush, scaled into its own bounds.
/// </summary>
public sealed class GlyphIcon : Control
{
    /// <summary>
    /// The box the path data is drawn in. The control scales it to whatever box
    /// it is given.
    /// </summary>
    public const double SourceBox = 24;

    public static readonly StyledProperty<string?> PathDataProperty =
        AvaloniaProperty.Register<GlyphIcon, string?>(nameof(PathData));

    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<GlyphIcon, IBrush?>(nameof(Fill));

    static GlyphIcon()
    {
        // Changing the glyph or its fill must repaint.
        AffectsRender<GlyphIcon>(PathDataProperty, FillProperty);
    }

    public string? PathData
    {
        get => GetValue(PathDataProperty);
        set => SetValue(PathDataProperty, value);
    }

    public IBrush? Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    // The parsed geometry, cached so the path string is parsed once and not on
    // every paint. Keyed to the string it was parsed from, so swapping PathData to
    // change the glyph invalidates it.
    private Geometry? _geometry;
    private string? _parsedFrom;

    public override void Render(DrawingContext context)
    {
        var fill = Fill;
        // The glyph is only ever filled, never stroked, so with no fill there is nothing to draw.
        if (fill is null)
        {
            return;
        }

        var geometry = GeometryOf(PathData);
        if (geometry is null)
        {
            return;
        }

        // Scale uniformly by the smaller side of the box.
        var side = Math.Min(Bounds.Width, Bounds.Height);
        if (side <= 0)
        {
            return;
        }

        using (context.PushTransform(Matrix.CreateScale(side / SourceBox, side / SourceBox)))
        {
            context.DrawGeometry(fill, null, geometry);
        }
    }

    private Geometry? GeometryOf(string? data)
    {
        // Null, empty or whitespace data draws nothing and leaves the cache untouched.
        if (string.IsNullOrWhiteSpace(data))
        {
            return null;
        }

        // The cache is reused only for an identical string. Any other text is parsed again.
        if (_geometry is not null && _parsedFrom == data)
        {
            return _geometry;
        }

        // Wrap the parsed path in a GeometryGroup with a non-zero fill rule.
        _geometry = new GeometryGroup
        {
            FillRule = FillRule.NonZero,
            Children = { Geometry.Parse(data) },
        };
        _parsedFrom = data;
        return _geometry;
    }
}
