/*
 * Holds one table cell as an observable model: its text and editing draft, grid position and merge
 * spans, selection state, optional cell-level formatting, and character-level style spans. Each
 * formatting value resolves in order from the cell, then the owning table, then a fixed default.
 * The rendered text is split into styled segments, where span attributes override the resolved
 * cell style. Every property change hook raises notifications for the computed properties that
 * depend on it, so bound views refresh without recomputing them by hand.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Layout;
using Avalonia.Media;
using BelreLia.Core.Geometry;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.Models;

public partial class TableCell : ObservableObject
{
    [ObservableProperty] private string _text = string.Empty;
    /// <summary>
    /// Editing draft shown in place of Text while it is non-empty; any change to Text resets it to
    /// null, so the committed text shows again.
    /// </summary>
    [ObservableProperty] private string? _displayText;
    /// <summary>
    /// Spans default to 1; any value above 1 on either axis makes IsMerged true and adds the span
    /// suffix to Label.
    /// </summary>
    [ObservableProperty] private int _rowSpan = 1;
    [ObservableProperty] private int _columnSpan = 1;
    [ObservableProperty] private bool _isCovered;
    [ObservableProperty] private int _row;
    [ObservableProperty] private int _column;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isCellSelected;

    // null 表示继承表格外框级样式；true/false 表示单元格自身覆盖
    [ObservableProperty] private bool? _bold;
    [ObservableProperty] private bool? _italic;
    [ObservableProperty] private bool? _underline;
    [ObservableProperty] private string? _fontFamily;
    [ObservableProperty] private double? _fontSize;
    [ObservableProperty] private string? _foreground;
    [ObservableProperty] private TextAlignment? _textAlignment;
    [ObservableProperty] private VerticalAlignment? _textVerticalAlignment;

    /// <summary>
    /// Spans are trimmed before Segments is re-raised, so segments built from the new text never
    /// rely on spans that ran past the old, longer text.
    /// </summary>
    partial void OnTextChanged(string value)
    {
        TrimSpans();
        DisplayText = null;
        OnPropertyChanged(nameof(RenderText));
        OnPropertyChanged(nameof(Segments));
    }

    partial void OnDisplayTextChanged(string? value)
    {
        OnPropertyChanged(nameof(RenderText));
        OnPropertyChanged(nameof(Segments));
    }

    partial void OnRowSpanChanged(int value)
    {
        OnPropertyChanged(nameof(IsMerged));
        OnPropertyChanged(nameof(Label));
    }

    partial void OnColumnSpanChanged(int value)
    {
        OnPropertyChanged(nameof(IsMerged));
        OnPropertyChanged(nameof(Label));
    }

    partial void OnRowChanged(int value) => OnPropertyChanged(nameof(Label));

    partial void OnColumnChanged(int value) => OnPropertyChanged(nameof(Label));

    /// <summary>
    /// Editing toggles the transparent text fill and the underline brush, so all three computed
    /// values must refresh together.
    /// </summary>
    partial void OnIsEditingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCellSelection));
        OnPropertyChanged(nameof(TextFillBrush));
        OnPropertyChanged(nameof(TextDecorationsValue));
    }

    partial void OnIsCellSelectedChanged(bool value) => OnPropertyChanged(nameof(ShowCellSelection));

    partial void OnBoldChanged(bool? value) => NotifyOwnStyleChanged();
    partial void OnItalicChanged(bool? value) => NotifyOwnStyleChanged();
    partial void OnUnderlineChanged(bool? value) => NotifyOwnStyleChanged();
    partial void OnFontFamilyChanged(string? value) => NotifyOwnStyleChanged();
    partial void OnFontSizeChanged(double? value) => NotifyOwnStyleChanged();
    partial void OnForegroundChanged(string? value) => NotifyOwnStyleChanged();
    partial void OnTextAlignmentChanged(TextAlignment? value) => NotifyOwnStyleChanged();
    partial void OnTextVerticalAlignmentChanged(VerticalAlignment? value) => NotifyOwnStyleChanged();

    /// <summary>
    /// Own-style changes also raise HasOwnStyle; inherited changes go through NotifyStyleChanged
    /// alone because the cell's own values did not move.
    /// </summary>
    private void NotifyOwnStyleChanged()
    {
        NotifyStyleChanged();
        OnPropertyChanged(nameof(HasOwnStyle));
    }

    /// <summary>
    /// Canvas 上显示的单元格文字。编辑中显示正在编辑的草稿，实际 Text 在失去焦点时再提交。
    /// </summary>
    public string RenderText => string.IsNullOrEmpty(DisplayText) ? (Text ?? string.Empty) : DisplayText;

    /// <summary>
    /// 已选择但尚未编辑的单元格显示选中标记；进入编辑后隐藏。
    /// </summary>
    public bool ShowCellSelection => IsCellSelected && !IsEditing;
    public TableElement? Owner { get; set; }

    // 单元格自身的样式片段（相对本单元格全部显示文本的偏移）。
    public List<TextStyleSpan> Spans { get; } = new();

    /// <summary>
    /// A whitespace-only FontFamily or Foreground counts as unset here, matching how the Resolved
    /// properties fall back for those two fields.
    /// </summary>
    public bool HasOwnStyle =>
        Bold is not null
        || Italic is not null
        || Underline is not null
        || !string.IsNullOrWhiteSpace(FontFamily)
        || FontSize is not null
        || !string.IsNullOrWhiteSpace(Foreground)
        || TextAlignment is not null
        || TextVerticalAlignment is not null;

    /// <summary>
    /// 所有格式工具都从这里清理单元格自身格式，确保局部样式不会回退到
    /// 外部表格默认样式时继续残留在 Run/UI 上。
    /// </summary>
    public void ClearOwnStyle()
    {
        // Each assignment that actually changes a value fires its generated hook, so clearing
        // several fields raises one notification batch per field. Spans are left untouched.
        Bold = null;
        Italic = null;
        Underline = null;
        FontFamily = null;
        FontSize = null;
        Foreground = null;
        TextAlignment = null;
        TextVerticalAlignment = null;
    }

    public bool HasSpans => Spans.Count > 0;

    /// <summary>
    /// Clamps the range to Text, not RenderText: with Text length 5, start -2 and length 4 gives
    /// safeStart 0 and safeEnd 4, while start 3 and length 10 gives 3..5. An empty or inverted
    /// range returns without any change or notification.
    /// </summary>
    public void ApplySpanStyle(int start, int length, System.Action<TextStyleSpan> apply)
    {
        var textLength = (Text ?? string.Empty).Length;
        var safeStart = System.Math.Max(0, start);
        var safeEnd = System.Math.Min(safeStart + length, textLength);
        if (safeEnd <= safeStart) return;

        var rebuilt = new List<TextStyleSpan>();
        // Spans outside the range are kept. A span crossing the range keeps only its outside
        // pieces as clones: with an existing span 2..8 and a target 4..6, the pieces 2..4 and 6..8
        // remain and the middle is dropped.
        foreach (var existing in Spans)
        {
            if (existing.End <= safeStart || existing.Start >= safeEnd)
            {
                rebuilt.Add(existing);
                continue;
            }
            if (existing.Start < safeStart)
            {
                var before = existing.Clone();
                before.Length = safeStart - existing.Start;
                rebuilt.Add(before);
            }
            if (existing.End > safeEnd)
            {
                var after = existing.Clone();
                after.Start = safeEnd;
                after.Length = existing.End - safeEnd;
                rebuilt.Add(after);
            }
        }

        // The target starts as a fresh span, so the attributes of the dropped middle pieces are
        // not carried into it; only what apply sets is kept.
        var target = new TextStyleSpan(safeStart, safeEnd - safeStart);
        apply(target);
        rebuilt.Add(target);

        // The list is refilled in place because Spans is a get-only list whose instance callers
        // may already hold.
        Spans.Clear();
        Spans.AddRange(MergeSpans(rebuilt));
        NotifySpansChanged();
    }

    public void ClearSpans()
    {
        if (Spans.Count == 0) return;
        Spans.Clear();
        NotifySpansChanged();
    }

    /// <summary>
    /// Sorts the passed list in place, drops zero or negative lengths, and folds a span into the
    /// previous one when they touch and share a style. For example, 0..3 and 3..5 with equal styles
    /// become 0..5, done by extending the earlier span object.
    /// </summary>
    private static List<TextStyleSpan> MergeSpans(List<TextStyleSpan> spans)
    {
        spans.Sort((a, b) => a.Start.CompareTo(b.Start));
        var result = new List<TextStyleSpan>();
        foreach (var span in spans)
        {
            if (span.Length <= 0) continue;
            // 相邻且样式完全一致的片段合并。
            if (result.Count > 0 && result[^1].End == span.Start && result[^1].SameStyle(span))
                result[^1].Length += span.Length;
            else
                result.Add(span);
        }
        return result;
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift spans still to be visited. With text length 4, a
    /// span starting at 6 is removed, and one starting at 2 with length 5 is cut to length 2.
    /// </summary>
    public void TrimSpans()
    {
        if (Spans.Count == 0) return;
        var textLength = (Text ?? string.Empty).Length;
        var changed = false;
        for (var i = Spans.Count - 1; i >= 0; i--)
        {
            var span = Spans[i];
            if (span.Start >= textLength)
            {
                Spans.RemoveAt(i);
                changed = true;
            }
            else if (span.End > textLength)
            {
                span.Length = textLength - span.Start;
                changed = true;
            }
        }
        if (changed) NotifySpansChanged();
    }

    private void NotifySpansChanged()
    {
        OnPropertyChanged(nameof(Spans));
        OnPropertyChanged(nameof(HasSpans));
        OnPropertyChanged(nameof(Segments));
    }

    /// <summary>
    /// Covers RenderText from left to right, filling gaps between spans with unstyled segments. For
    /// example, text "abcdef" with one span 2..4 gives 0..2 plain, 2..4 styled and 4..6 plain. Span
    /// bounds are clamped to the rendered length, because a draft can be shorter than the Text the
    /// spans were trimmed against.
    /// </summary>
    public IReadOnlyList<TextSegment> Segments
    {
        get
        {
            var text = RenderText;
            if (text.Length == 0) return System.Array.Empty<TextSegment>();
            if (Spans.Count == 0) return new[] { CreateSegment(0, text.Length, null) };

            var parts = new List<TextSegment>();
            var cursor = 0;
            foreach (var span in Spans.OrderBy(s => s.Start))
            {
                var start = System.Math.Min(span.Start, text.Length);
                if (start > cursor) parts.Add(CreateSegment(cursor, start - cursor, null));
                var end = System.Math.Min(span.End, text.Length);
                var len = end - start;
                if (len > 0) parts.Add(CreateSegment(start, len, span));
                // The cursor only moves forward, so a span that ends before an earlier one does
                // not pull the cursor back and cause text to be emitted twice as plain gaps.
                cursor = System.Math.Max(cursor, start + System.Math.Max(0, len));
            }
            if (cursor < text.Length) parts.Add(CreateSegment(cursor, text.Length - cursor, null));
            return parts;
        }
    }

    /// <summary>
    /// Each field is overridden separately: a span's non-null flags, non-blank family or
    /// foreground, and positive size win; anything else falls back to the cell's resolved value. A
    /// null span yields the plain cell style.
    /// </summary>
    private TextSegment CreateSegment(int start, int length, TextStyleSpan? span) =>
        new(start, length,
            span?.Bold ?? ResolvedBold,
            span?.Italic ?? ResolvedItalic,
            span?.Underline ?? ResolvedUnderline,
            string.IsNullOrWhiteSpace(span?.FontFamily) ? ResolvedFontFamily : span!.FontFamily!,
            span?.FontSize is > 0 ? span.FontSize.Value : ResolvedFontSize,
            string.IsNullOrWhiteSpace(span?.Foreground) ? ResolvedForeground : span!.Foreground!);

    // --- 继承解析（单元格未设定则跟随表格外框）---
    public bool ResolvedBold => Bold ?? (Owner?.Bold ?? false);
    public bool ResolvedItalic => Italic ?? (Owner?.Italic ?? false);
    public bool ResolvedUnderline => Underline ?? (Owner?.Underline ?? false);
    /// <summary>
    /// A blank cell family defers to the owner, and the fixed family name is used only when there
    /// is no owner or its family is null.
    /// </summary>
    public string ResolvedFontFamily => string.IsNullOrWhiteSpace(FontFamily) ? (Owner?.FontFamily ?? "宋体") : FontFamily;
    /// <summary>
    /// The cell's own size is used whenever it is set, even when it is not positive; the owner's
    /// size is used only when above 0, otherwise the size falls to 12.
    /// </summary>
    public double ResolvedFontSize => FontSize ?? (Owner?.FontSize is > 0 ? Owner.FontSize : 12);
    public string ResolvedForeground => string.IsNullOrWhiteSpace(Foreground) ? (Owner?.Foreground ?? "#000000") : Foreground;
    /// <summary>
    /// Both alignments default to centered when neither the cell nor the owner sets them.
    /// </summary>
    public TextAlignment ResolvedTextAlignment => TextAlignment ?? (Owner?.TextAlignment ?? Avalonia.Media.TextAlignment.Center);
    public VerticalAlignment ResolvedTextVerticalAlignment => TextVerticalAlignment ?? (Owner?.TextVerticalAlignment ?? VerticalAlignment.Center);

    public FontWeight FontWeightValue => ResolvedBold ? FontWeight.Bold : FontWeight.Normal;
    public FontStyle FontStyleValue => ResolvedItalic ? FontStyle.Italic : FontStyle.Normal;
    /// <summary>
    /// An unparsable colour string yields black instead of throwing, since ParseBrush swallows the
    /// parse error.
    /// </summary>
    public IBrush ForegroundBrush => ParseBrush(ResolvedForeground, Brushes.Black);
    /// <summary>
    /// Built from the resolved italic flag, family and weight, so it is re-raised with the other
    /// style values whenever any of them may change.
    /// </summary>
    public MatrixTransform ItalicSkewTransform => BelreLia.Core.Geometry.SyntheticItalic.CanvasTransform(ResolvedItalic, ResolvedFontFamily, FontWeightValue);
    // 文档视图保持实字显示，保证表格里的文字看起来和正文、修订字符一致。
    // 只有单元格获得焦点、需要看到真正的插入点时，才透明化文字，让下面的编辑器承接。
    public TextDecorationCollection? TextDecorationsValue =>
        ResolvedUnderline
            ? BelreLia.Core.Geometry.TextDecorationStyles.CreateUnderlines(ResolvedFontSize, IsEditing ? ForegroundBrush : null)
            : null;

    public IBrush TextFillBrush => IsEditing ? Brushes.Transparent : ForegroundBrush;

    /// <summary>当宿主表格的渲染格式变化时刷新继承文字格式相关绑定。</summary>
    public void NotifyInheritedChanged()
    {
        NotifyStyleChanged();
    }

    /// <summary>
    /// Raises the full style batch, the same as NotifyInheritedChanged, not only font-related
    /// properties.
    /// </summary>
    public void NotifyFontFamilyChanged()
    {
        NotifyStyleChanged();
    }

    /// <summary>
    /// Shared by own-style and inherited changes. It raises the resolved values the cell template
    /// binds and the derived render values.
    /// </summary>
    private void NotifyStyleChanged()
    {
        OnPropertyChanged(nameof(ResolvedFontFamily));
        OnPropertyChanged(nameof(ResolvedFontSize));
        OnPropertyChanged(nameof(ResolvedForeground));
        OnPropertyChanged(nameof(ResolvedTextAlignment));
        OnPropertyChanged(nameof(ResolvedTextVerticalAlignment));
        OnPropertyChanged(nameof(FontWeightValue));
        OnPropertyChanged(nameof(FontStyleValue));
        OnPropertyChanged(nameof(ForegroundBrush));
        OnPropertyChanged(nameof(ItalicSkewTransform));
        OnPropertyChanged(nameof(TextDecorationsValue));
        OnPropertyChanged(nameof(TextFillBrush));
        OnPropertyChanged(nameof(Segments));
    }

    private static IBrush ParseBrush(string hex, IBrush fallback)
    {
        // Any exception from parsing is caught and the caller's fallback brush is returned.
        try { return new SolidColorBrush(Color.Parse(hex)); }
        catch { return fallback; }
    }

    /// <summary>
    /// A cell counts as merged as soon as either span exceeds 1, for example 1×2.
    /// </summary>
    public bool IsMerged => RowSpan > 1 || ColumnSpan > 1;

    /// <summary>单元格定位标签，例如 "1,3"（1 起始的行,列）；合并单元格追加跨度 "（2×3）"。</summary>
    public string Label => IsMerged ? $"{Row + 1},{Column + 1}（{RowSpan}×{ColumnSpan}）" : $"{Row + 1},{Column + 1}";
}
