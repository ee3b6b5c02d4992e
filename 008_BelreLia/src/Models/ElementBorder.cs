/*
 * Holds one element's border and background settings as an observable model and turns them into
 * Avalonia brushes, pens, dash patterns and pixel extents for drawing. Margins and corner radii
 * are stored in millimetres, and side thicknesses in pixels. The *Pt properties convert points to
 * and from those pixel values. When a stored field changes, its partial change hook re-raises
 * PropertyChanged for every computed property that reads it, so bindings to derived values such as
 * OutsetPx or LineBrush refresh without being set directly.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia;
using Avalonia.Media;

namespace BelreLia.Models
{
    public partial class ElementBorder : ObservableObject
    {
        /// <summary>
        /// 96 device-independent pixels per inch divided by 25.4 mm per inch, so the default 3.2 mm
        /// margin becomes about 12.09 px.
        /// </summary>
        public const double MmToPx = 96.0 / 25.4;
        /// <summary>
        /// 96 px per inch over 72 pt per inch, so 0.75 pt becomes exactly 1 px.
        /// </summary>
        public const double PtToPx = 96.0 / 72.0;

        [ObservableProperty] private ElementBorderType _type;
        /// <summary>
        /// Margins are in millimetres and are converted only through MarginPx.
        /// </summary>
        [ObservableProperty] private double _marginTop = 3.2;
        [ObservableProperty] private double _marginLeft = 3.2;
        [ObservableProperty] private double _marginBottom = 3.2;
        [ObservableProperty] private double _marginRight = 3.2;
        /// <summary>
        /// Side thicknesses are in pixels; the *Pt properties below are the point-based view of
        /// them.
        /// </summary>
        [ObservableProperty] private double _thicknessTop;
        [ObservableProperty] private double _thicknessBottom;
        [ObservableProperty] private double _thicknessLeft;
        [ObservableProperty] private double _thicknessRight;
        /// <summary>
        /// This default parses to alpha 0, so LineBrush stays null and nothing is drawn until a
        /// visible colour is set.
        /// </summary>
        [ObservableProperty] private string _lineColor = "#00000000";

        /// <summary>
        /// Reads only the top side but writes all four, which raises each side's change hook in
        /// turn.
        /// </summary>
        public double Thickness
        {
            get => ThicknessTop;
            set => ThicknessTop = ThicknessBottom = ThicknessLeft = ThicknessRight = value;
        }

        /// <summary>
        /// A percentage where 0 is opaque and 100 is invisible; values outside 0 to 100 are clamped
        /// when the brush is built.
        /// </summary>
        [ObservableProperty] private double _lineTransparency;
        [ObservableProperty] private BorderDashKind _dashKind;
        [ObservableProperty] private BorderCompoundKind _compoundKind;
        [ObservableProperty] private BorderJoinKind _joinKind;

        [ObservableProperty] private BorderCornerKind _cornerKind;
        /// <summary>
        /// Radii are in millimetres and only take effect when CornerKind is Round.
        /// </summary>
        [ObservableProperty] private double _cornerTopLeft = 2.0;
        [ObservableProperty] private double _cornerTopRight = 2.0;
        [ObservableProperty] private double _cornerBottomLeft = 2.0;
        [ObservableProperty] private double _cornerBottomRight = 2.0;

        [ObservableProperty] private bool _fillEnabled;
        [ObservableProperty] private string _fillColor = "Transparent";
        [ObservableProperty] private double _fillTransparency;

        public double ThicknessMaxPx
        {
            get
            {
                // The largest side drives ThicknessPt, ThicknessMm, HasBorder and the compound
                // line width.
                return Math.Max(Math.Max(ThicknessTop, ThicknessBottom), Math.Max(ThicknessLeft, ThicknessRight));
            }
        }
        public bool ThicknessIsUniform
        {
            get
            {
                // A 0.001 px tolerance absorbs rounding from the point-to-pixel conversion, so
                // sides entered as equal points still count as uniform.
                return Math.Abs(ThicknessTop - ThicknessRight) < 0.001
                    && Math.Abs(ThicknessTop - ThicknessBottom) < 0.001
                    && Math.Abs(ThicknessTop - ThicknessLeft) < 0.001;
            }
        }

        public bool HasBorder
        {
            get => Type != ElementBorderType.None && ThicknessMaxPx > 0;
        }

        public bool IsRectangle
        {
            get => Type != ElementBorderType.Ellipse;
        }

        public bool IsEllipse
        {
            get => Type == ElementBorderType.Ellipse;
        }

        public bool HasVisibleContent
        {
            // Fill alone is enough to be visible; a border also needs a non-null LineBrush, which
            // an invisible colour or 100% transparency removes.
            get => (HasBorder && LineBrush != null) || FillBrush != null;
        }

        /// <summary>
        /// The extent the border reaches past the element on each side: margin plus the full
        /// compound line width. The same width is added on every side because it comes from the
        /// thickest side. For example, a 3.2 mm margin and a single 1 px line give about 13.09 px.
        /// </summary>
        public Thickness OutsetPx
        {
            get
            {
                var margin = MarginPx;
                var lineWidth = OuterLineWidthPx;
                return new Thickness(
                    margin.Left + lineWidth,
                    margin.Top + lineWidth,
                    margin.Right + lineWidth,
                    margin.Bottom + lineWidth);
            }
        }

        public double OuterLineWidthPx
        {
            get
            {
                var thick = ThicknessMaxPx;
                // Returns zero when the line is invisible, so an invisible border adds nothing to
                // OutsetPx.
                if (thick <= 0 || LineBrush == null)
                    return 0;

                // Strokes and the gaps between them are summed in units of the thickest side.
                // Double gives 1 + 1.5 + 1 = 3.5, so a 2 px thickness is 7 px wide, and Triple
                // gives 5 units.
                var ratios = CompoundWidths;
                var gaps = CompoundGaps;
                double total = 0;
                for (int i = 0; i < ratios.Length; i++)
                {
                    total += ratios[i];
                    // There is one fewer gap than strokes, so the last stroke has no trailing gap.
                    if (i < gaps.Length) total += gaps[i];
                }
                return total * thick;
            }
        }

        public bool IsRounded
        {
            get => IsRectangle && CornerKind == BorderCornerKind.Round;
        }

        public bool NoFill
        {
            get => !FillEnabled;
            set
            {
                // The value is written only when it would change; FillEnabled's hook then raises
                // NoFill as well.
                if (FillEnabled != !value)
                {
                    FillEnabled = !value;
                    OnPropertyChanged(nameof(NoFill));
                }
            }
        }

        public IBrush? LineBrush
        {
            get
            {
                // A transparency of 30 gives opacity 0.7, and a transparency of 100 gives 0, which
                // yields no brush.
                var opacity = 1.0 - Math.Clamp(LineTransparency, 0, 100) / 100.0;
                if (opacity <= 0)
                    return null;
                // Unparseable text falls back to black, while a colour that parses with alpha 0
                // means no line at all.
                var color = ParseColor(LineColor, Colors.Black);
                if (color.A == 0) return null;
                return new SolidColorBrush(color, opacity);
            }
        }

        public IBrush? FillBrush
        {
            get
            {
                // A disabled fill returns null regardless of colour; unparseable fill text falls
                // back to white.
                if (!FillEnabled)
                    return null;
                var opacity = 1.0 - Math.Clamp(FillTransparency, 0, 100) / 100.0;
                if (opacity <= 0)
                    return null;
                return new SolidColorBrush(ParseColor(FillColor, Colors.White), opacity);
            }
        }

        public Thickness MarginMm
        {
            // Raw millimetre values in Thickness order: left, top, right, bottom.
            get => new(MarginLeft, MarginTop, MarginRight, MarginBottom);
        }

        public double ThicknessPt
        {
            get => ThicknessMaxPx / PtToPx;
            set
            {
                // The state is captured before writing so AutoFixOnUserWidth can tell that this
                // edit switched the border on from nothing.
                var wasZero = ThicknessMaxPx <= 0;
                Thickness = value * PtToPx;
                AutoFixOnUserWidth(wasZero, value);
            }
        }

        public double ThicknessTopPt
        {
            get => ThicknessTop / PtToPx;
            // Each side repeats the pattern: it records whether all sides were zero, converts
            // points to pixels, then applies the auto-fix.
            set { var wasZero = ThicknessMaxPx <= 0; ThicknessTop = value * PtToPx; AutoFixOnUserWidth(wasZero, value); }
        }
        public double ThicknessBottomPt
        {
            get => ThicknessBottom / PtToPx;
            set { var wasZero = ThicknessMaxPx <= 0; ThicknessBottom = value * PtToPx; AutoFixOnUserWidth(wasZero, value); }
        }
        public double ThicknessLeftPt
        {
            get => ThicknessLeft / PtToPx;
            set { var wasZero = ThicknessMaxPx <= 0; ThicknessLeft = value * PtToPx; AutoFixOnUserWidth(wasZero, value); }
        }
        public double ThicknessRightPt
        {
            get => ThicknessRight / PtToPx;
            set { var wasZero = ThicknessMaxPx <= 0; ThicknessRight = value * PtToPx; AutoFixOnUserWidth(wasZero, value); }
        }

        /// <summary>
        /// When the user enters a positive width on a border that had no width, this switches the
        /// type to Rectangle and replaces an invisible line colour with black, so the new width
        /// shows. Zero or negative input, or a border that already had width, leaves everything
        /// unchanged.
        /// </summary>
        private void AutoFixOnUserWidth(bool wasZero, double ptValue)
        {
            if (ptValue <= 0 || !wasZero)
                return;
            if (Type == ElementBorderType.None)
                Type = ElementBorderType.Rectangle;
            if (ParseColor(LineColor, Colors.Black).A == 0)
                LineColor = "#000000";
        }

        public double ThicknessMm
        {
            get => ThicknessMaxPx / MmToPx;
        }

        public Thickness MarginPx
        {
            get => new(MarginLeft * MmToPx, MarginTop * MmToPx, MarginRight * MmToPx, MarginBottom * MmToPx);
        }

        public double CornerRadiusPx
        {
            // Uses the largest corner, so the default 2 mm becomes about 7.56 px.
            get => CornerMaxMm * MmToPx;
        }

        public double CornerMaxMm
        {
            get
            {
                if (CornerKind != BorderCornerKind.Round) return 0;
                return Math.Max(Math.Max(CornerTopLeft, CornerTopRight), Math.Max(CornerBottomLeft, CornerBottomRight));
            }
        }

        /// <summary>
        /// The tuple runs clockwise from the top left, which differs from the order the fields are
        /// declared in. Negative radii are clamped to 0 before conversion.
        /// </summary>
        public (double Tl, double Tr, double Br, double Bl) CornerRadii
        {
            get
            {
                if (CornerKind != BorderCornerKind.Round)
                    return (0, 0, 0, 0);
                return (
                    Math.Max(0, CornerTopLeft) * MmToPx,
                    Math.Max(0, CornerTopRight) * MmToPx,
                    Math.Max(0, CornerBottomRight) * MmToPx,
                    Math.Max(0, CornerBottomLeft) * MmToPx);
            }
        }

        public DashStyle? DashStyleValue
        {
            // The arrays alternate on and off lengths, for example Dash is 4 on and 2 off. Any
            // other kind returns null, which means a solid line.
            get => DashKind switch
            {
                BorderDashKind.Dash => new DashStyle(new[] { 4.0, 2.0 }, 0),
                BorderDashKind.Dot => new DashStyle(new[] { 1.0, 2.0 }, 0),
                BorderDashKind.DashDot => new DashStyle(new[] { 4.0, 2.0, 1.0, 2.0 }, 0),
                BorderDashKind.DashDotDot => new DashStyle(new[] { 4.0, 2.0, 1.0, 2.0, 1.0, 2.0 }, 0),
                _ => null,
            };
        }

        /// <summary>
        /// Any unlisted kind falls back to a mitred join.
        /// </summary>
        public PenLineJoin JoinValue => JoinKind switch
        {
            BorderJoinKind.Bevel => PenLineJoin.Bevel,
            BorderJoinKind.Round => PenLineJoin.Round,
            _ => PenLineJoin.Miter,
        };

        /// <summary>
        /// Relative stroke widths in units of ThicknessMaxPx; OuterLineWidthPx pairs them with
        /// CompoundGaps.
        /// </summary>
        public double[] CompoundWidths => CompoundKind switch
        {
            BorderCompoundKind.Double => new[] { 1.0, 1.0 },
            BorderCompoundKind.ThickThin => new[] { 2.0, 1.0 },
            BorderCompoundKind.ThinThick => new[] { 1.0, 2.0 },
            BorderCompoundKind.Triple => new[] { 1.0, 1.0, 1.0 },
            _ => new[] { 1.0 },
        };

        /// <summary>
        /// The spaces between consecutive strokes, always one fewer than CompoundWidths; a single
        /// line has none.
        /// </summary>
        public double[] CompoundGaps => CompoundKind switch
        {
            BorderCompoundKind.Double => new[] { 1.5 },
            BorderCompoundKind.ThickThin => new[] { 1.0 },
            BorderCompoundKind.ThinThick => new[] { 1.0 },
            BorderCompoundKind.Triple => new[] { 1.0, 1.0 },
            _ => Array.Empty<double>(),
        };

        /// <summary>
        /// Builds a pen of the width the caller asks for, or returns null for a non-positive width
        /// or an invisible line. The object initializer replaces the constructor's miter join and
        /// missing dash style with JoinValue and DashStyleValue.
        /// </summary>
        public Pen? CreatePen(double width)
        {
            if (width <= 0)
                return null;
            var brush = LineBrush;
            if (brush == null)
                return null;
            return new Pen(brush, width, dashStyle: null, lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Miter, miterLimit: 10)
            {
                LineJoin = JoinValue,
                DashStyle = DashStyleValue,
                LineCap = PenLineCap.Flat,
            };
        }

        /// <summary>
        /// Lists every computed property that reads the side thicknesses. Setting Thickness runs it
        /// once per side, four times in total.
        /// </summary>
        private void RaiseThicknessChanged()
        {
            OnPropertyChanged(nameof(Thickness));
            OnPropertyChanged(nameof(ThicknessPt));
            OnPropertyChanged(nameof(ThicknessTopPt));
            OnPropertyChanged(nameof(ThicknessBottomPt));
            OnPropertyChanged(nameof(ThicknessLeftPt));
            OnPropertyChanged(nameof(ThicknessRightPt));
            OnPropertyChanged(nameof(ThicknessMaxPx));
            OnPropertyChanged(nameof(ThicknessIsUniform));
            OnPropertyChanged(nameof(ThicknessMm));
            OnPropertyChanged(nameof(HasBorder));
            OnPropertyChanged(nameof(HasVisibleContent));
            OnPropertyChanged(nameof(OuterLineWidthPx));
            OnPropertyChanged(nameof(OutsetPx));
        }

        private void RaiseCornerChanged()
        {
            OnPropertyChanged(nameof(CornerRadiusPx));
            OnPropertyChanged(nameof(CornerMaxMm));
            OnPropertyChanged(nameof(CornerRadii));
        }

        /// <summary>
        /// Type decides HasBorder and the shape flags, so all of them are re-announced.
        /// </summary>
        partial void OnTypeChanged(ElementBorderType value)
        {
            OnPropertyChanged(nameof(HasBorder));
            OnPropertyChanged(nameof(HasVisibleContent));
            OnPropertyChanged(nameof(IsRectangle));
            OnPropertyChanged(nameof(IsEllipse));
            OnPropertyChanged(nameof(IsRounded));
        }

        partial void OnThicknessTopChanged(double value) => RaiseThicknessChanged();
        partial void OnThicknessBottomChanged(double value) => RaiseThicknessChanged();
        partial void OnThicknessLeftChanged(double value) => RaiseThicknessChanged();
        partial void OnThicknessRightChanged(double value) => RaiseThicknessChanged();

        /// <summary>
        /// A colour change can make LineBrush null, which also changes OuterLineWidthPx and
        /// therefore OutsetPx.
        /// </summary>
        partial void OnLineColorChanged(string value)
        {
            OnPropertyChanged(nameof(LineBrush));
            OnPropertyChanged(nameof(HasVisibleContent));
            OnPropertyChanged(nameof(OuterLineWidthPx));
            OnPropertyChanged(nameof(OutsetPx));
        }

        /// <summary>
        /// Reaching 100% transparency drops the brush, so the outset is re-announced along with the
        /// brush.
        /// </summary>
        partial void OnLineTransparencyChanged(double value)
        {
            OnPropertyChanged(nameof(LineBrush));
            OnPropertyChanged(nameof(HasVisibleContent));
            OnPropertyChanged(nameof(OuterLineWidthPx));
            OnPropertyChanged(nameof(OutsetPx));
        }

        /// <summary>
        /// Switching away from Round zeroes every radius-derived value, even though the stored
        /// millimetre radii are kept.
        /// </summary>
        partial void OnCornerKindChanged(BorderCornerKind value)
        {
            OnPropertyChanged(nameof(IsRounded));
            OnPropertyChanged(nameof(CornerRadiusPx));
            OnPropertyChanged(nameof(CornerMaxMm));
            OnPropertyChanged(nameof(CornerRadii));
        }

        partial void OnCornerTopLeftChanged(double value) => RaiseCornerChanged();
        partial void OnCornerTopRightChanged(double value) => RaiseCornerChanged();
        partial void OnCornerBottomLeftChanged(double value) => RaiseCornerChanged();
        partial void OnCornerBottomRightChanged(double value) => RaiseCornerChanged();

        /// <summary>
        /// NoFill is announced here, so bindings see it change whichever property was set.
        /// </summary>
        partial void OnFillEnabledChanged(bool value)
        {
            OnPropertyChanged(nameof(FillBrush));
            OnPropertyChanged(nameof(NoFill));
            OnPropertyChanged(nameof(HasVisibleContent));
        }

        partial void OnFillColorChanged(string value)
        {
            OnPropertyChanged(nameof(FillBrush));
            OnPropertyChanged(nameof(HasVisibleContent));
        }

        partial void OnFillTransparencyChanged(double value)
        {
            OnPropertyChanged(nameof(FillBrush));
            OnPropertyChanged(nameof(HasVisibleContent));
        }

        /// <summary>
        /// Any text that Color.TryParse rejects yields the caller's fallback instead of throwing.
        /// </summary>
        private static Color ParseColor(string hex, Color fallback)
        {
            return Color.TryParse(hex, out var c) ? c : fallback;
        }
    }
}
