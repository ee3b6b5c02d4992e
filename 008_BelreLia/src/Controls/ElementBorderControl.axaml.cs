using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using BelreLia.Core.Geometry;
using BelreLia.Models;

namespace BelreLia.Controls;

/// <summary>
/// Avalonia host that draws an <see cref="ElementBorder"/> over the whole element.
/// Drawing happens in <see cref="Render"/> against the control's own bounds, so the
/// effect is anchored to the element edges.
/// </summary>
public sealed class ElementBorderControl : Control
{
    public static readonly StyledProperty<ElementBorder?> BorderProperty =
        AvaloniaProperty.Register<ElementBorderControl, ElementBorder?>(nameof(Border));

    /// <summary>The effect to draw. Null renders nothing.</summary>
    public ElementBorder? Border
    {
        get => GetValue(BorderProperty);
        set => SetValue(BorderProperty, value);
    }

    // The border currently subscribed to. Tracked so a new one can be swapped in
    // without leaking the old handler.
    private ElementBorder? _subscribed;

    static ElementBorderControl()
    {
        // Any authored change must repaint.
        AffectsRender<ElementBorderControl>(BorderProperty);
    }

    public ElementBorderControl()
    {
        // A border overlay should never intercept pointer input from the element it
        // decorates.
        IsHitTestVisible = false;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property != BorderProperty)
        {
            return;
        }

        // Detach from the previous border first. Otherwise its changes would keep repainting this
        // control and keep it referenced after it has been replaced.
        if (_subscribed is not null)
        {
            _subscribed.PropertyChanged -= OnBorderPropertyChanged;
        }

        _subscribed = Border;

        if (_subscribed is not null)
        {
            _subscribed.PropertyChanged += OnBorderPropertyChanged;
        }

        InvalidateVisual();
    }

    /// <summary>
    /// Any property change on the border repaints, whichever property it was, because the handler
    /// ignores the property name.
    /// </summary>
    private void OnBorderPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        InvalidateVisual();

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var border = Border;
        if (border is null)
        {
            return;
        }

        // Bounds are the contract: (0, 0, Width, Height), local to the control. No
        // offset, no scroll, no transform — the effect is positioned relative to
        // the whole element and nothing else.
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            // Before the first layout, or when collapsed to nothing, the size is zero, so nothing
            // is drawn.
            return;
        }

        ElementBorderRenderer.Draw(context, border, Bounds.Width, Bounds.Height, 1d);
    }
}
