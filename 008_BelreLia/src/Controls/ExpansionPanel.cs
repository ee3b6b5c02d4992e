using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons.Avalonia;

namespace BelreLia.Controls;

/// <summary>
/// A ContentControl showing a header row with a rotating chevron. Expanding or
/// collapsing animates smoothly. The chevron uses Material.Icons.Avalonia and
/// rotates 180° when expanded.
/// </summary>
public class ExpansionPanel : ContentControl
{
    public static readonly StyledProperty<string> HeaderProperty =
        AvaloniaProperty.Register<ExpansionPanel, string>(nameof(Header), string.Empty);

    public static readonly StyledProperty<bool> IsExpandedProperty =
        AvaloniaProperty.Register<ExpansionPanel, bool>(nameof(IsExpanded), true);

    public static readonly StyledProperty<bool> ShowHeaderProperty =
        AvaloniaProperty.Register<ExpansionPanel, bool>(nameof(ShowHeader), true);

    /// <summary>
    /// Whether the header row is rendered.
    /// </summary>
    public bool ShowHeader
    {
        get => GetValue(ShowHeaderProperty);
        set => SetValue(ShowHeaderProperty, value);
    }

    public string Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public bool IsExpanded
    {
        get => GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    private Border? _header;
    private Border? _contentHost;
    private MaterialIcon? _chevron;
    private RotateTransform? _chevronRotation;
    private TextBlock? _title;
    private DispatcherTimer? _expandTimer;


    private const double AnimationMs = 250;

    /// <summary>
    /// Resting title colour — dark grey.
    /// </summary>
    private static readonly IBrush TitleBrush =
        new SolidColorBrush(Color.Parse("#424242"));

    /// <summary>
    /// Title colour once the panel is expanded — brand violet.
    /// </summary>
    private static readonly IBrush TitleExpandedBrush =
        new SolidColorBrush(Color.Parse("#594AE2"));

    protected override void OnApplyTemplate(global::Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // The template can be applied more than once. Unhook the old header so a single click
        // never toggles twice.
        if (_header is not null)
        {
            _header.PointerReleased -= OnHeaderPointerReleased;
        }

        _header = e.NameScope.Find<Border>("PART_Header");
        _contentHost = e.NameScope.Find<Border>("PART_ContentHost");
        _chevron = e.NameScope.Find<MaterialIcon>("PART_Chevron");
        _title = e.NameScope.Find<TextBlock>("PART_Title");
        _chevronRotation = _chevron?.RenderTransform as RotateTransform;

        if (_header is not null)
        {
            _header.PointerReleased += OnHeaderPointerReleased;
        }

        UpdateHeader();
        // Apply the initial state without animation so the panel doesn't animate when it is first
        // shown.
        ApplyExpandedState(animate: false);
    }

    private void OnHeaderPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Only a left-button release toggles. Right and middle clicks leave the state alone.
        if (e.InitialPressMouseButton == MouseButton.Left)
        {
            IsExpanded = !IsExpanded;
        }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property != IsExpandedProperty)
        {
            return;
        }

        UpdateHeader();
        ApplyExpandedState(animate: true);
    }

    private void UpdateHeader()
    {
        // Recolour every element that reflects the expansion state in lock-step:
        // the chevron icon, and the title (switches between the resting grey and
        // the brand-violet expanded colour).
        var stateBrush = IsExpanded ? TitleExpandedBrush : TitleBrush;

        if (_title is not null)
        {
            _title.Foreground = stateBrush;
        }

        if (_chevron is null)
        {
            return;
        }

        if (_chevronRotation is null)
        {
            // 0 = collapsed, 180 = expanded.
            _chevron.RenderTransformOrigin = RelativePoint.Center;
            _chevron.RenderTransform = _chevronRotation = new RotateTransform(IsExpanded ? 180 : 0);
        }
        else
        {
            _chevronRotation.Angle = IsExpanded ? 180 : 0;
        }

        _chevron.Foreground = stateBrush;
    }

    private void ApplyExpandedState(bool animate)
    {
        if (_contentHost is null)
        {
            return;
        }

        // Cancel any pending cap lift from an earlier expand so it can't land partway through this
        // change.
        _expandTimer?.Stop();

        if (!animate)
        {
            // Height is driven through MaxHeight; jump straight to the end state.
            SnapMaxHeight(IsExpanded ? double.PositiveInfinity : 0);
            return;
        }

        if (IsExpanded)
        {
            double natural = NaturalContentHeight();
            if (natural <= 0)
            {
                // Can't measure yet — fall back to no MaxHeight animation so
                // the panel ends up fully visible regardless.
                SnapMaxHeight(double.PositiveInfinity);
                return;
            }

            // Force the start state explicitly then assign the end state.
            // Going through an intermediate SnapMaxHeight so the engine
            // schedules a fresh transition against the new value.
            SnapMaxHeight(0);
            // This is set with transitions still attached, so the template animates from 0 up to
            // the natural height.
            _contentHost.MaxHeight = natural;

            // Once the animation has run to end, lift the cap to infinity so
            // any late-arriving content doesn't get clipped.
            StartExpandTimer();
        }
        else
        {
            // Start from the current height so the collapse animates down to 0.
            double captureHeight = _contentHost.Bounds.Height;
            // Bounds are zero before layout, so fall back to a measurement. If that is also zero,
            // the collapse simply lands at 0 with nothing to animate.
            if (captureHeight <= 0)
            {
                captureHeight = NaturalContentHeight();
            }
            // While expanded, MaxHeight is infinity, which can't be animated from. Pin it to the
            // real height first, then let it transition to 0.
            SnapMaxHeight(captureHeight);
            _contentHost.MaxHeight = 0;
        }
    }

    /// <summary>
    /// Measures the content at its natural unconstrained height so expanding can
    /// animate from 0 to that value.
    /// </summary>
    private double NaturalContentHeight()
    {
        Control? content = _contentHost?.Child;
        if (content is null)
        {
            return 0;
        }

        // Prefer the host's laid-out width, then the header's. If neither has a width yet, measure
        // unbounded so wrapping content still reports a height.
        double width = _contentHost!.Bounds.Width > 0
            ? _contentHost.Bounds.Width
            : _header?.Bounds.Width ?? 0;
        var available = new global::Avalonia.Size(width > 0 ? width : double.PositiveInfinity,
            double.PositiveInfinity);
        content.Measure(available);
        // MaxHeight caps the host's whole box, so padding and border are added. For example, a
        // child of 100 with padding 8+8 and border 1+1 gives 118.
        return content.DesiredSize.Height
               + _contentHost.Padding.Top + _contentHost.Padding.Bottom
               + _contentHost.BorderThickness.Top + _contentHost.BorderThickness.Bottom;
    }

    private void StartExpandTimer()
    {
        if (_expandTimer is null)
        {
            // The interval is 250 + 40 = 290 ms, which leaves a margin after the animation before
            // the cap is lifted.
            _expandTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(AnimationMs + 40),
            };
            _expandTimer.Tick += OnExpandTimerTick;
        }
        _expandTimer.Stop();
        _expandTimer.Start();
    }

    private void OnExpandTimerTick(object? sender, System.EventArgs e)
    {
        _expandTimer?.Stop();
        // If the panel was collapsed in the meantime, keep the cap at 0.
        if (IsExpanded)
        {
            SnapMaxHeight(double.PositiveInfinity);
        }
    }

    /// <summary>
    /// Sets <see cref="Avalonia.Layout.Layoutable.MaxHeight"/> without triggering
    /// the template's height animation. Used when we need a jump-to-value
    /// (initial layout or after an animation already completed).
    /// </summary>
    private void SnapMaxHeight(double value)
    {
        if (_contentHost is null)
        {
            return;
        }

        // Restore the same transitions afterwards so later MaxHeight assignments animate again.
        Transitions? savedTransitions = _contentHost.Transitions;
        _contentHost.Transitions = null;
        _contentHost.MaxHeight = value;
        _contentHost.Transitions = savedTransitions;
    }
}
