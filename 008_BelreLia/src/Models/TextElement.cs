/*
 * Holds the editable properties of a canvas text element and keeps its box size in step with its
 * text. Each generated property-change hook raises notices for the derived values that depend on
 * it and, where the text's size may change, calls UpdateAutoWidth. For unwrapped text that method
 * measures one line with Avalonia's TextLayout, fits Width to it and only ever grows Height; for
 * wrapped text it hands off to GrowHeightForWrappedText, which lays the text out at the content
 * width and grows the box, or shrinks it back when the current height is one it set itself. During
 * in-place editing, SetEditorWidthBasis supplies the text to measure in place of DisplayText, and
 * leaving edit mode clears it.
 */
using System;
using BelreLia.Core.Geometry;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.Models;

/// <summary>
/// 可编辑的文本元素，支持在画布上就地输入与编辑。
/// </summary>
public partial class TextElement : ElementBase
{
    [ObservableProperty]
    private string _text = "示例文本";

    [ObservableProperty]
    private double _fontSize = 16;

    [ObservableProperty]
    private string _foreground = "#000000";

    [ObservableProperty]
    private TextAlignment _textAlignment = TextAlignment.Center;

    [ObservableProperty]
    private VerticalAlignment _textVerticalAlignment = VerticalAlignment.Center;

    /// <summary>
    /// Multiplier of FontSize; zero or less means automatic line spacing, as LineHeightValue shows.
    /// </summary>
    [ObservableProperty]
    private double _lineHeight = 1.2;

    [ObservableProperty]
    private double _paddingTop = 2;

    [ObservableProperty]
    private double _paddingBottom = 2;

    [ObservableProperty]
    private double _paddingLeft = 2;

    [ObservableProperty]
    private double _paddingRight = 2;

    [ObservableProperty]
    private string _fontFamily = "宋体";

    /// <summary>
    /// 画布上显示的文本。
    /// </summary>
    [ObservableProperty]
    private string _displayText;

    [ObservableProperty]
    private bool _bold;

    [ObservableProperty]
    private bool _italic;

    [ObservableProperty]
    private bool _underline;

    /// <summary>
    /// NoWrap makes UpdateAutoWidth fit the width to the text; any other value keeps the width and
    /// adjusts the height instead.
    /// </summary>
    [ObservableProperty]
    private TextWrapping _textWrapping;

    /// <summary>
    /// Passed to every TextLayout measurement in this class, so it widens or narrows the fitted
    /// box.
    /// </summary>
    [ObservableProperty]
    private double _letterSpacing;

    /// <summary>
    /// 就地编辑状态。编辑中画布文字用透明填充。
    /// </summary>
    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// 编辑时用于量宽的文本，优先于 DisplayText。
    /// </summary>
    private string _editorWidthBasis;

    /// <summary>
    /// 自动撑高写入的高度，区分用户手动拉高与自动撑高。
    /// </summary>
    private double _wrapAutoHeight;

    /// <summary>
    /// 自己写入 Height 时为 true，避免把自动高度当成用户拉高。
    /// </summary>
    private bool _applyingAutoHeight;

    /// <summary>
    /// Cache behind NaturalLineHeight; NaN means not yet measured, and the font family, size, bold
    /// and italic hooks reset it to NaN.
    /// </summary>
    private double _naturalLineHeight = double.NaN;

    /// <summary>
    /// Reading returns only the left padding; writing sets all four sides, and each side then runs
    /// its own change hook.
    /// </summary>
    public double Padding
    {
        get => PaddingLeft;
        set => PaddingTop = PaddingBottom = PaddingLeft = PaddingRight = value;
    }

    public override string TypeName => "文本";

    /// <summary>
    /// Falls back to the type label when the text is null, empty or only whitespace.
    /// </summary>
    public override string DisplayName => string.IsNullOrWhiteSpace(Text) ? "文本" : Text;

    /// <summary>
    /// Parsed again on each read; a colour string that fails to parse yields black.
    /// </summary>
    public IBrush ForegroundBrush => ParseBrush(Foreground, Brushes.Black);

    public FontWeight FontWeightValue => Bold ? FontWeight.Bold : FontWeight.Normal;

    public FontStyle FontStyleValue => Italic ? FontStyle.Italic : FontStyle.Normal;

    public FontFamily FontFamilyValue => new(FontFamily);

    /// <summary>
    /// 画布显示用的斜体倾斜变换（见 <see cref="SyntheticItalic"/>）。
    /// </summary>
    public MatrixTransform ItalicSkewTransform =>
        SyntheticItalic.CanvasTransform(Italic, FontFamily, FontWeightValue);

    /// <summary>
    /// The foreground brush is passed only while editing and null otherwise; the whole value is
    /// null when Underline is off.
    /// </summary>
    public TextDecorationCollection TextDecorationsValue => Underline
        ? TextDecorationStyles.CreateUnderlines(
            FontSize,
            IsEditing ? ForegroundBrush : null,
            LineHeightValue)
        : null;

    public IBrush TextFillBrush => IsEditing ? Brushes.Transparent : ForegroundBrush;

    /// <summary>
    /// 显式行高 FontSize * LineHeight；LineHeight ≤ 0 时为 NaN（自动行距）。
    /// </summary>
    public double LineHeightValue => LineHeight > 0 ? FontSize * LineHeight : double.NaN;

    private void InvalidateNaturalLineHeight()
    {
        _naturalLineHeight = double.NaN;
    }

    /// <summary>
    /// 当前字体的自然行高（单行排版高度），结果会缓存；度量失败时回退为 FontSize 的 1.35 倍。
    /// </summary>
    internal double NaturalLineHeight
    {
        get
        {
            // Returns the cached value until one of the font hooks resets it to NaN.
            if (!double.IsNaN(_naturalLineHeight))
            {
                return _naturalLineHeight;
            }

            try
            {
                var typo = new Typeface(
                    new Avalonia.Media.FontFamily(FontFamily), FontStyleValue, FontWeightValue, FontStretch.Normal);
                // Lays out a single character with no wrapping and unbounded size, so the layout
                // height is one line's height for this typeface and size.
                var layout = new TextLayout("国", typo, FontSize, null,
                    TextAlignment.Left, TextWrapping.NoWrap, TextTrimming.None,
                    null, FlowDirection.LeftToRight,
                    double.PositiveInfinity, double.PositiveInfinity, double.NaN, LetterSpacing);
                _naturalLineHeight = layout.Height;
            }
            catch
            {
                // At the default size 16 this fallback is 21.6.
                _naturalLineHeight = FontSize * 1.35;
            }
            return _naturalLineHeight;
        }
    }

    /// <summary>
    /// 换行布局用的行距：取显式行高与字体自然行高的较大者；自动行距时为自然行高。
    /// </summary>
    public double WrappedLineHeight
    {
        get
        {
            var natural = NaturalLineHeight;
            var explicitHeight = LineHeightValue;
            // With FontSize 16 and LineHeight 1.2 the explicit height is 19.2; if the natural
            // height measures 21.6, 21.6 is used, so the spacing is never tighter than the font's
            // own line.
            return double.IsNaN(explicitHeight) ? natural : Math.Max(explicitHeight, natural);
        }
    }

    /// <summary>
    /// 赋给 TextBlock.LineHeight 的显示行距：换行文本为 WrappedLineHeight，
    /// 非换行文本为 NaN（保持控件自身度量）。
    /// </summary>
    public double DisplayLineHeight => TextWrapping != TextWrapping.NoWrap
        ? WrappedLineHeight
        : double.NaN;

    public Thickness PaddingValue => new(PaddingLeft, PaddingTop, PaddingRight, PaddingBottom);

    /// <summary>
    /// Horizontal padding only; the vertical sides are set to zero here.
    /// </summary>
    public Thickness TextPaddingValue =>
        new(PaddingLeft, 0, PaddingRight, 0);

    /// <summary>
    /// 换行文本的最大可用宽度。NoWrap 为 ∞。
    /// </summary>
    public double MaxTextWidth => TextWrapping != TextWrapping.NoWrap
        ? Math.Max(1, Width - PaddingLeft - PaddingRight)
        : double.PositiveInfinity;

    /// <summary>
    /// 内容框宽（左右内边距内侧）。
    /// </summary>
    public double ContentBoxWidth => Math.Max(1, Width - PaddingLeft - PaddingRight);

    /// <summary>
    /// 尺寸变化时：非自动撑高引起的变化清除自动高度记录；换行文本按内容重新撑高。
    /// </summary>
    protected override void OnSizeChanged()
    {
        base.OnSizeChanged();

        // Height writes made through ApplyAutoHeight keep the record; any other size change, such
        // as a user resize, drops it so GrowHeightForWrappedText will no longer shrink that
        // height.
        if (!_applyingAutoHeight)
        {
            _wrapAutoHeight = 0;
        }

        // Both widths are derived from Width, so they are re-announced on every size change.
        OnPropertyChanged(nameof(MaxTextWidth));
        OnPropertyChanged(nameof(ContentBoxWidth));

        // For wrapped text a new width changes the line breaks, so the height is recomputed.
        if (TextWrapping != TextWrapping.NoWrap)
        {
            GrowHeightForWrappedText();
        }
    }

    /// <summary>
    /// 就地编辑框的水平滚动条：非换行文本隐藏，换行文本禁用。
    /// </summary>
    public ScrollBarVisibility InlineEditHorizontalScrollBarVisibility =>
        TextWrapping == TextWrapping.NoWrap
            ? ScrollBarVisibility.Hidden
            : ScrollBarVisibility.Disabled;

    /// <summary>
    /// Makes the given text the measuring basis, taking priority over DisplayText, and resizes at
    /// once.
    /// </summary>
    internal void SetEditorWidthBasis(string text)
    {
        _editorWidthBasis = text;
        UpdateAutoWidth();
    }

    internal void ClearEditorWidthBasis()
    {
        // With no basis set there is nothing to undo, so no resize runs.
        if (_editorWidthBasis == null)
        {
            return;
        }

        _editorWidthBasis = null;
        UpdateAutoWidth();
    }

    internal void UpdateAutoWidth()
    {
        // Wrapped text keeps its width and only has its height adjusted.
        if (TextWrapping != TextWrapping.NoWrap)
        {
            GrowHeightForWrappedText();
            return;
        }

        // Editor text first, then DisplayText, then empty; an empty basis measures zero width,
        // leaving only padding plus the right allowance.
        var basis = _editorWidthBasis
                    ?? DisplayText
                    ?? string.Empty;

        double measured;
        try
        {
            var typo = new Typeface(
                new Avalonia.Media.FontFamily(FontFamily), FontStyleValue, FontWeightValue, FontStretch.Normal);
            var layout = new TextLayout(basis, typo, FontSize, null,
                TextAlignment.Left, TextWrapping.NoWrap, TextTrimming.None,
                null, FlowDirection.LeftToRight,
                double.PositiveInfinity, double.PositiveInfinity, double.NaN, LetterSpacing);
            measured = layout.Width;
        }
        catch
        {
            // If measuring throws, both width and height stay as they are.
            return;
        }

        // Extra right margin of 35% of the font size, at least 2: at size 16 that is 5.6, so a
        // measured width of 100 with padding 2 and 2 gives a desired width of 109.6.
        var rightAllowance = Math.Max(2d, FontSize * 0.35);
        var desiredWidth = Math.Round(measured + PaddingLeft + PaddingRight + rightAllowance, 2);
        // Differences of half a unit or less are ignored so rounding jitter does not rewrite
        // Width.
        if (desiredWidth > 0 && Math.Abs(Width - desiredWidth) > 0.5)
        {
            Width = desiredWidth;
        }

        // 只扩高、不缩高
        double desiredHeight;
        try
        {
            var typo = new Typeface(
                new Avalonia.Media.FontFamily(FontFamily), FontStyleValue, FontWeightValue, FontStretch.Normal);
            desiredHeight = new TextLayout(basis, typo, FontSize, null,
                TextAlignment.Left, TextWrapping.NoWrap, TextTrimming.None,
                null, FlowDirection.LeftToRight,
                double.PositiveInfinity, double.PositiveInfinity, double.NaN, LetterSpacing).Height;
        }
        catch
        {
            desiredHeight = FontSize * 1.35;
        }
        // At least the measured line height or FontSize * LineHeight, plus 2: at size 16,
        // LineHeight 1.2 and a measured 21.6, the result is max(21.6, 19.2) + 2 = 23.6.
        desiredHeight = Math.Round(Math.Max(desiredHeight, FontSize * LineHeight) + 2d, 2);
        // A box that is already taller, for example one the user resized, is left alone.
        if (desiredHeight > 0 && Height < desiredHeight - 0.5)
        {
            Height = desiredHeight;
        }
    }

    /// <summary>
    /// 换行文本高度自适应：按 MaxTextWidth 与 WrappedLineHeight 排版后的高度加余量撑高；
    /// 若当前高度正是上次自动撑高的结果而内容变矮，则随之缩回。
    /// </summary>
    private void GrowHeightForWrappedText()
    {
        var basis = _editorWidthBasis
                    ?? DisplayText
                    ?? string.Empty;
        // Empty text leaves the height untouched rather than shrinking it.
        if (basis.Length == 0)
        {
            return;
        }

        double layoutHeight;
        try
        {
            var typo = new Typeface(
                new Avalonia.Media.FontFamily(FontFamily), FontStyleValue, FontWeightValue, FontStretch.Normal);
            // Wraps at MaxTextWidth with WrappedLineHeight, the same width and spacing the element
            // exposes for displaying wrapped text.
            layoutHeight = new TextLayout(basis, typo, FontSize, null,
                TextAlignment.Left, TextWrapping.Wrap, TextTrimming.None,
                null, FlowDirection.LeftToRight,
                MaxTextWidth, double.PositiveInfinity, WrappedLineHeight, LetterSpacing).Height;
        }
        catch
        {
            // A measuring failure leaves the height as it is.
            return;
        }

        var desiredHeight = Math.Round(layoutHeight + 2d, 2);
        if (desiredHeight <= 0)
        {
            return;
        }

        // Grows when the box is more than half a unit too short for the content.
        if (Height < desiredHeight - 0.5)
        {
            ApplyAutoHeight(desiredHeight);
        }
        else if (desiredHeight < Height - 0.5 && _wrapAutoHeight > 0 && Math.Abs(Height - _wrapAutoHeight) < 0.5)
        {
            // Shrinks only when the current height is within half a unit of the last automatic
            // height: auto height 80 with content now needing 60 becomes 60, but a box the user
            // dragged to 120 has had its record cleared and stays.
            ApplyAutoHeight(desiredHeight);
        }
    }

    private void ApplyAutoHeight(double height)
    {
        // Recorded before the write so the shrink check can later recognise this height as
        // automatic.
        _wrapAutoHeight = height;
        // Marks the Height write as automatic for OnSizeChanged; the finally block clears the flag
        // even if the setter throws.
        _applyingAutoHeight = true;
        try
        {
            Height = height;
        }
        finally
        {
            _applyingAutoHeight = false;
        }
    }

    /// <summary>
    /// Uses the same formula as the height step of UpdateAutoWidth but measures one character,
    /// giving one line's height plus 2 whatever the text; unlike NaturalLineHeight it is measured
    /// on every read.
    /// </summary>
    internal double MinContentHeight
    {
        get
        {
            double fontHeight;
            try
            {
                var typo = new Typeface(
                    new Avalonia.Media.FontFamily(FontFamily), FontStyleValue, FontWeightValue, FontStretch.Normal);
                fontHeight = new TextLayout("国", typo, FontSize, null,
                    TextAlignment.Left, TextWrapping.NoWrap, TextTrimming.None,
                    null, FlowDirection.LeftToRight,
                    double.PositiveInfinity, double.PositiveInfinity, double.NaN, LetterSpacing).Height;
            }
            catch
            {
                fontHeight = FontSize * 1.35;
            }

            return Math.Round(Math.Max(fontHeight, FontSize * LineHeight) + 2d, 2);
        }
    }

    /// <summary>
    /// Runs the same refresh as a FontFamily change without the property value itself changing.
    /// </summary>
    public override void NotifyFontFamilyChanged()
    {
        OnPropertyChanged(nameof(FontFamilyValue));
        OnPropertyChanged(nameof(ItalicSkewTransform));
        InvalidateNaturalLineHeight();
        OnPropertyChanged(nameof(WrappedLineHeight));
        OnPropertyChanged(nameof(DisplayLineHeight));
        UpdateAutoWidth();
    }

    partial void OnTextChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayName));
        // Copying Text into DisplayText runs OnDisplayTextChanged, which resizes the box.
        DisplayText = value;
    }

    partial void OnDisplayTextChanged(string value)
    {
        UpdateAutoWidth();
    }

    partial void OnFontSizeChanged(double value)
    {
        // The cache is dropped before the line-height notices so listeners read a freshly measured
        // value.
        InvalidateNaturalLineHeight();
        OnPropertyChanged(nameof(LineHeightValue));
        OnPropertyChanged(nameof(WrappedLineHeight));
        OnPropertyChanged(nameof(DisplayLineHeight));
        OnPropertyChanged(nameof(TextDecorationsValue));
        UpdateAutoWidth();
    }

    partial void OnBoldChanged(bool value)
    {
        OnPropertyChanged(nameof(FontWeightValue));
        OnPropertyChanged(nameof(ItalicSkewTransform));
        InvalidateNaturalLineHeight();
        OnPropertyChanged(nameof(WrappedLineHeight));
        OnPropertyChanged(nameof(DisplayLineHeight));
        UpdateAutoWidth();
    }

    partial void OnItalicChanged(bool value)
    {
        OnPropertyChanged(nameof(FontStyleValue));
        OnPropertyChanged(nameof(ItalicSkewTransform));
        InvalidateNaturalLineHeight();
        OnPropertyChanged(nameof(WrappedLineHeight));
        OnPropertyChanged(nameof(DisplayLineHeight));
    }

    partial void OnUnderlineChanged(bool value)
    {
        OnPropertyChanged(nameof(TextDecorationsValue));
    }

    partial void OnForegroundChanged(string value)
    {
        OnPropertyChanged(nameof(ForegroundBrush));
        OnPropertyChanged(nameof(TextFillBrush));
        // Decorations are rebuilt because while editing they carry the foreground brush.
        OnPropertyChanged(nameof(TextDecorationsValue));
    }

    partial void OnTextWrappingChanged(TextWrapping value)
    {
        OnPropertyChanged(nameof(MaxTextWidth));
        OnPropertyChanged(nameof(DisplayLineHeight));
        OnPropertyChanged(nameof(InlineEditHorizontalScrollBarVisibility));
        // Switching wrap mode decides between fitting the width and growing the height.
        UpdateAutoWidth();
    }

    partial void OnLineHeightChanged(double value)
    {
        OnPropertyChanged(nameof(LineHeightValue));
        OnPropertyChanged(nameof(WrappedLineHeight));
        OnPropertyChanged(nameof(DisplayLineHeight));
        // Only wrapped text is re-laid out here; unwrapped height picks up the new multiplier on
        // the next UpdateAutoWidth.
        if (TextWrapping != TextWrapping.NoWrap)
        {
            GrowHeightForWrappedText();
        }
    }

    partial void OnLetterSpacingChanged(double value)
    {
        UpdateAutoWidth();
    }

    partial void OnPaddingTopChanged(double value)
    {
        // Vertical padding feeds no measurement in this class, so only notices are raised.
        RaisePaddingChanged();
    }

    partial void OnPaddingBottomChanged(double value)
    {
        RaisePaddingChanged();
    }

    partial void OnPaddingLeftChanged(double value)
    {
        // Horizontal padding changes both the fitted width and the wrap width, so a resize
        // follows.
        RaisePaddingChanged(autoWidth: true);
    }

    partial void OnPaddingRightChanged(double value)
    {
        RaisePaddingChanged(autoWidth: true);
    }

    partial void OnFontFamilyChanged(string value)
    {
        OnPropertyChanged(nameof(FontFamilyValue));
        OnPropertyChanged(nameof(ItalicSkewTransform));
        InvalidateNaturalLineHeight();
        OnPropertyChanged(nameof(WrappedLineHeight));
        OnPropertyChanged(nameof(DisplayLineHeight));
        UpdateAutoWidth();
    }

    partial void OnIsEditingChanged(bool value)
    {
        OnPropertyChanged(nameof(TextFillBrush));
        OnPropertyChanged(nameof(TextDecorationsValue));
        // Leaving edit mode hands measuring back to DisplayText.
        if (!value)
        {
            ClearEditorWidthBasis();
        }
    }

    private void RaisePaddingChanged(bool autoWidth = false)
    {
        OnPropertyChanged(nameof(Padding));
        OnPropertyChanged(nameof(PaddingValue));
        OnPropertyChanged(nameof(TextPaddingValue));
        OnPropertyChanged(nameof(MaxTextWidth));
        OnPropertyChanged(nameof(ContentBoxWidth));
        if (autoWidth)
        {
            UpdateAutoWidth();
        }
    }

    private static IBrush ParseBrush(string hex, IBrush fallback)
    {
        try
        {
            // Any exception from parsing falls back to the given brush.
            return new SolidColorBrush(Color.Parse(hex));
        }
        catch
        {
            return fallback;
        }
    }

}
