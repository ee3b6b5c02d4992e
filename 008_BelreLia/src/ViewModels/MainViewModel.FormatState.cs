/*
 * Exposes one set of bindable formatting properties for the designer's format panel and routes
 * each property to whatever is currently selected. For a table, reads and writes go through the
 * Style* properties, which switch on StyleScope between the whole table, the selected cells and
 * the selected characters of one cell. For text, serial and barcode elements, they go straight to
 * that element. Fill and stroke colours are applied to every element in ColorTargets. The
 * Capture*Rollback methods take a snapshot before a hover preview so that a cancel can restore it.
 * Picking a font that is still remote loads it asynchronously, and the _fontLoadVersion counter
 * ensures only the newest pick is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BelreLia.Abp.Localization;
using BelreLia.Models;
using BelreLia.Hosting;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Builds the hint text for the current style scope: the table scope reports the table's cell
    /// count, the character scope quotes the selected substring, and any other scope names one cell
    /// or counts the selected cells.
    /// </summary>
    public string StyleScopeHint
    {
        get
        {
            switch (StyleScope)
            {
                case StyleScopeKind.Table:
                    {
                        // A null table and a table with no cells both give 0, which selects the
                        // shorter message without a count.
                        var n = SelectedTable?.Cells.Count ?? 0;
                        if (n <= 0) return "作用范围：整个表格。";
                        return $"作用范围：整个表格（{n} 格）。会覆盖各格与格内字符的单独设置。";
                    }
                case StyleScopeKind.Characters:
                    {
                        // The character scope relies on SelectedCell being set, and the
                        // null-forgiving operator asserts this.
                        var cell = SelectedCell!;
                        var text = cell.Text ?? string.Empty;
                        // Both ends are clamped so the slice stays inside the text; e.g. length 5,
                        // start 3, selection length 4 gives s=3, e=Clamp(7,3,5)=5, so picked is
                        // the last two characters.
                        var s = Math.Clamp(_charSelStart, 0, text.Length);
                        var e = Math.Clamp(_charSelStart + _charSelLength, s, text.Length);
                        var picked = text[s..e];
                        return $"作用范围：单元格 {cell.Label} 里选中的 {_charSelLength} 个字符「{picked}」。只改这几个字。";
                    }
                default:
                    // The default branch covers cell scope; with exactly one cell selected its
                    // label is shown, otherwise the count is shown, which is 0 when nothing is
                    // selected.
                    if (SelectedCells.Count == 1)
                        return "作用范围：单元格 " + SelectedCells[0].Label + "。只改这一个格子（格内字符设置会被覆盖）。";
                    return $"作用范围：选中的 {SelectedCells.Count} 个格子。只改这些格子（格内字符设置会被覆盖）。";
            }
        }
    }

    /// <summary>格内字符选中时，对齐、单格填充、单格边框没有「选中的那几个字」的语义 —— 入口反灰。</summary>
    public bool CanStyleAlignment => StyleScope != StyleScopeKind.Characters;

    /// <summary>
    /// True only when the current scope has something to clear: a cell's own style or character
    /// spans (HasSpans).
    /// </summary>
    public bool CanClearStyleOverride
    {
        get
        {
            switch (StyleScope)
            {
                case StyleScopeKind.Table:
                    var t = SelectedTable;
                    // For table scope, every cell of the table is checked; a null table gives
                    // false.
                    return t != null && t.Cells.Any(c => c.HasOwnStyle || c.HasSpans);
                case StyleScopeKind.Characters:
                    return SelectedCell?.HasSpans == true;
                default:
                    return SelectedCells.Any(c => c.HasOwnStyle || c.HasSpans);
            }
        }
    }

    /// <summary>
    /// Returns the segment whose half-open range [Start, End) contains the selection start; e.g.
    /// with segments [0,3) and [3,8), start 3 picks the second, and a start at the end of the text
    /// gives null.
    /// </summary>
    private TextSegment? SelectionStartSegment()
    {
        var cell = SelectedCell;
        if (cell == null) return null;
        foreach (var seg in cell.Segments)
            if (_charSelStart >= seg.Start && _charSelStart < seg.End) return seg;
        return null;
    }

    /// <summary>
    /// Getter reads the table flag, the segment at the selection start, or the cell's resolved
    /// value, depending on scope; a missing target reads as false.
    /// </summary>
    public bool StyleBold
    {
        get
        {
            switch (StyleScope)
            {
                case StyleScopeKind.Table: return SelectedTable?.Bold == true;
                // Only the segment under the first selected character is read, so a selection that
                // mixes bold and plain text shows the state of its first character.
                case StyleScopeKind.Characters: return SelectionStartSegment()?.Bold == true;
                default: return SelectedCell?.ResolvedBold == true;
            }
        }
        set
        {
            // ApplyStyle receives one writer each for the table, a cell and a text segment, in
            // that order; every Style* setter follows this shape.
            ApplyStyle(
                t => t.Bold = value,
                c => c.Bold = value,
                s => s.Bold = value);
        }
    }

    /// <summary>
    /// Same routing as StyleBold, for italic.
    /// </summary>
    public bool StyleItalic
    {
        get
        {
            switch (StyleScope)
            {
                case StyleScopeKind.Table: return SelectedTable?.Italic == true;
                case StyleScopeKind.Characters: return SelectionStartSegment()?.Italic == true;
                default: return SelectedCell?.ResolvedItalic == true;
            }
        }
        set
        {
            ApplyStyle(
                t => t.Italic = value,
                c => c.Italic = value,
                s => s.Italic = value);
        }
    }

    /// <summary>
    /// Same routing as StyleBold, for underline.
    /// </summary>
    public bool StyleUnderline
    {
        get
        {
            switch (StyleScope)
            {
                case StyleScopeKind.Table: return SelectedTable?.Underline == true;
                case StyleScopeKind.Characters: return SelectionStartSegment()?.Underline == true;
                default: return SelectedCell?.ResolvedUnderline == true;
            }
        }
        set
        {
            ApplyStyle(
                t => t.Underline = value,
                c => c.Underline = value,
                s => s.Underline = value);
        }
    }

    public string? StyleFontFamily
    {
        get
        {
            switch (StyleScope)
            {
                case StyleScopeKind.Table: return SelectedTable?.FontFamily;
                case StyleScopeKind.Characters: return SelectionStartSegment()?.FontFamily;
                default: return SelectedCell?.ResolvedFontFamily;
            }
        }
        set
        {
            // Blank names are ignored, so a cleared font box leaves the current family unchanged.
            if (string.IsNullOrWhiteSpace(value)) return;
            ApplyStyle(
                t => t.FontFamily = value,
                c => c.FontFamily = value,
                s => s.FontFamily = value);
        }
    }

    /// <summary>
    /// 12 is returned whenever the scope has no table, segment or cell to read from.
    /// </summary>
    public double StyleFontSize
    {
        get
        {
            switch (StyleScope)
            {
                case StyleScopeKind.Table: return SelectedTable?.FontSize ?? 12;
                case StyleScopeKind.Characters: return SelectionStartSegment()?.FontSize ?? 12;
                default: return SelectedCell?.ResolvedFontSize ?? 12;
            }
        }
        set
        {
            // Zero and negative sizes are dropped before any writer runs.
            if (value <= 0) return;
            ApplyStyle(
                t => t.FontSize = value,
                c => c.FontSize = value,
                s => s.FontSize = value);
        }
    }

    public string StyleForegroundHex
    {
        get
        {
            switch (StyleScope)
            {
                case StyleScopeKind.Table: return SelectedTable?.Foreground ?? "#000000";
                case StyleScopeKind.Characters:
                    // The character scope falls back in turn from the segment's colour to the
                    // cell's resolved colour to black, so a segment with no colour of its own
                    // shows the cell's colour.
                    return SelectionStartSegment()?.Foreground ?? SelectedCell?.ResolvedForeground ?? "#000000";
                default: return SelectedCell?.ResolvedForeground ?? "#000000";
            }
        }
        set
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // Comparison ignores case, so setting "#ff0000" while "#FF0000" is shown causes no
            // write and no status update.
            if (string.Equals(value, StyleForegroundHex, StringComparison.OrdinalIgnoreCase)) return;
            // The write goes through SetStyleForeground so the status text is updated on the same
            // path.
            SetStyleForeground(value);
        }
    }

    public Avalonia.Media.IBrush StyleForegroundBrush
    {
        get
        {
            // A colour string that fails to parse yields black, so the binding always receives a
            // brush.
            try
            {
                return new Avalonia.Media.SolidColorBrush(
                    Avalonia.Media.Color.Parse(StyleForegroundHex));
            }
            catch
            {
                return Avalonia.Media.Brushes.Black;
            }
        }
    }

    /// <summary>
    /// Unlike the StyleForegroundHex setter, this method does not compare with the current colour,
    /// so calling it again re-applies the colour and updates the status again.
    /// </summary>
    public void SetStyleForeground(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return;
        ApplyStyle(
            t => t.Foreground = hex,
            c => c.Foreground = hex,
            s => s.Foreground = hex);
        StatusText = "文字颜色：" + hex;
    }

    /// <summary>
    /// A selected table wins over SelectedElement; the element type is only checked when
    /// SelectedTable is null.
    /// </summary>
    public FormatTargetKind FormatTarget
    {
        get
        {
            if (SelectedTable != null) return FormatTargetKind.Table;
            if (SelectedElement is TextElement) return FormatTargetKind.Text;
            if (SelectedElement is SerialElement) return FormatTargetKind.Serial;
            if (SelectedElement is BarcodeElement) return FormatTargetKind.Barcode;
            return FormatTargetKind.None;
        }
    }

    public bool SupportsTextFormat => FormatTarget != FormatTargetKind.None;

    /// <summary>
    /// The font group is hidden for line selections even though something is selected.
    /// </summary>
    public bool ShowsFontGroup => HasSelection && !IsLineSelected;

    /// <summary>
    /// Lines, icons and serials get the fallback colour group.
    /// </summary>
    public bool ShowsFallbackColorGroup => IsLineSelected || IsIconSelected || IsSerialSelected;

    public bool SupportsItalicUnderline
    {
        // Italic and underline are offered only for text elements and tables.
        get { return FormatTarget is FormatTargetKind.Text or FormatTargetKind.Table; }
    }

    public bool SupportsTextWrapping => FormatTarget == FormatTargetKind.Text;

    public bool SupportsTextColor
    {
        get
        {
            return FormatTarget is FormatTargetKind.Text or FormatTargetKind.Serial or FormatTargetKind.Table;
        }
    }

    /// <summary>表格的对齐只能走「选中格 / 整个表格」的作用范围（属性面板用边框选择器），入口不走水平/垂直/换行按钮。</summary>
    public bool IsTableFormatTarget => FormatTarget == FormatTargetKind.Table;

    /// <summary>
    /// FormatTextAlignmentIndex maps 0 to left, 1 to centre, 2 to right and 3 to justify; all four
    /// read false when there is no format target.
    /// </summary>
    public bool FormatAlignLeftActive => SupportsTextFormat && FormatTextAlignmentIndex == 0;
    public bool FormatAlignCenterActive => SupportsTextFormat && FormatTextAlignmentIndex == 1;
    public bool FormatAlignRightActive => SupportsTextFormat && FormatTextAlignmentIndex == 2;
    public bool FormatAlignJustifyActive => SupportsTextFormat && FormatTextAlignmentIndex == 3;

    public bool SupportsVerticalAlign
    {
        get
        {
            return FormatTarget is FormatTargetKind.Text or FormatTargetKind.Serial or FormatTargetKind.Barcode or FormatTargetKind.Table;
        }
    }

    /// <summary>
    /// Barcodes take top and bottom alignment but not vertical centre.
    /// </summary>
    public bool SupportsVerticalCenter =>
        SupportsVerticalAlign && FormatTarget != FormatTargetKind.Barcode;

    public bool FormatVAlignTopActive => SupportsVerticalAlign && FormatTextVerticalAlignmentIndex == 0;
    public bool FormatVAlignCenterActive => SupportsVerticalAlign && FormatTextVerticalAlignmentIndex == 1;
    public bool FormatVAlignBottomActive => SupportsVerticalAlign && FormatTextVerticalAlignmentIndex == 2;
    /// <summary>
    /// Wrapping reads as on only for text elements whose wrapping index is 1.
    /// </summary>
    public bool FormatWrapActive => SupportsTextWrapping && FormatTextWrappingIndex == 1;

    public bool SupportsLetterSpacing => FormatTarget == FormatTargetKind.Text;

    /// <summary>
    /// Fill is offered for every non-null element except lines, icons and images.
    /// </summary>
    public bool SupportsFillColor =>
        SelectedElement is not (LineElement or IconSymbolElement or ImageElement) and not null;

    /// <summary>批量改填充/描边色：多选时作用于全部选中元素，否则作用于主选中。（字体/字号/线型仍只作用于主选中。）</summary>
    private IReadOnlyList<ElementBase> ColorTargets =>
        SelectedElements.Count > 0 ? SelectedElements
        : (SelectedElement != null ? new[] { SelectedElement } : Array.Empty<ElementBase>());

    public string FormatFillHex
    {
        // Shapes report their own Fill, other elements report their border fill colour, and white
        // is shown when nothing is selected.
        get => SelectedElement switch
        {
            ShapeElement s => s.Fill,
            null => "#FFFFFF",
            var el => el.Border.FillColor
        };
        set
        {
            // Blank values are ignored; otherwise the colour is written to every element in
            // ColorTargets, not only the primary selection.
            if (string.IsNullOrWhiteSpace(value)) return;
            foreach (var el in ColorTargets)
            {
                switch (el)
                {
                    case ShapeElement s: s.Fill = value; break;
                    // Lines and icons have no fill and are skipped.
                    case LineElement: case IconSymbolElement: break;
                    default:
                        el.Border.FillColor = value;
                        // FillEnabled is switched on together with the colour so the new fill
                        // actually draws.
                        el.Border.FillEnabled = true;
                        break;
                }
            }
            // One change notification is raised after the loop rather than one per element.
            RaiseFormatChanged();
        }
    }

    /// <summary>
    /// An unparsable fill colour is shown as white.
    /// </summary>
    public IBrush FormatFillBrush => ParseHexBrush(FormatFillHex, Brushes.White);

    /// <summary>色板 hover 预览前调用，取消时应用返回的回滚动作。</summary>
    public Action CaptureFormatFillRollback()
    {
        // Each target's own fill colour is recorded with FillEnabled, which the fill setter turns
        // on for non-shape elements, so a cancel restores every selected element.
        var states = ColorTargets
            .Select(el => (el, el.Border.FillEnabled, el.Border.FillColor, (el as ShapeElement)?.Fill))
            .ToArray();
        // The returned action writes the snapshot back when it runs, however many previews were
        // applied in between.
        return () =>
        {
            foreach (var (el, enabled, color, fill) in states)
            {
                el.Border.FillEnabled = enabled;
                el.Border.FillColor = color;
                // Fill was captured from the shape itself, so it is non-null for every shape
                // entry; non-shape entries carry null and skip this line.
                if (el is ShapeElement s) s.Fill = fill!;
            }
            RaiseFormatChanged();
        };
    }

    public bool SupportsStrokeColor => SelectedElement != null;

    /// <summary>
    /// Each element kind keeps its stroke colour in a different property: shape Border, LineColor,
    /// IconColor, table BorderColor, BarColor, or Border.LineColor for the rest.
    /// </summary>
    public string FormatStrokeHex
    {
        get => SelectedElement switch
        {
            ShapeElement s => s.Border,
            LineElement l => l.LineColor,
            IconSymbolElement icon => icon.IconColor,
            TableElement tb => tb.BorderColor,
            BarcodeElement bc => bc.BarColor,
            null => "#000000",
            var el => el.Border.LineColor
        };
        set
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            foreach (var el in ColorTargets)
            {
                switch (el)
                {
                    case ShapeElement s:
                    {
                        var before = s.Border;
                        s.Border = value;
                        // A changed, visible colour on a shape with no border also sets its
                        // thickness to 1; e.g. thickness 0 plus "#FF0000" gives thickness 1, while
                        // a zero-alpha colour leaves it at 0.
                        if (value != before && s.BorderThickness <= 0 && HexIsVisible(value))
                            s.BorderThickness = 1;
                        break;
                    }
                    case LineElement l: l.LineColor = value; break;
                    case IconSymbolElement icon: icon.IconColor = value; break;
                    case BarcodeElement bar: bar.BarColor = value; break;
                    case TableElement table:
                    {
                        var before = table.BorderColor;
                        table.BorderColor = value;
                        // Tables follow the same rule as shapes: a visible new colour gives a
                        // borderless table a thickness of 1.
                        if (value != before && table.BorderThickness <= 0 && HexIsVisible(value))
                            table.BorderThickness = 1;
                        break;
                    }
                    default:
                    {
                        var b = el.Border;
                        var before = b.LineColor;
                        b.LineColor = value;
                        // For other elements, a visible new colour also turns on a rectangle
                        // border if none is set, and sets 1 pt when the largest side thickness is
                        // not positive.
                        if (value != before && HexIsVisible(value))
                        {
                            if (b.Type == ElementBorderType.None) b.Type = ElementBorderType.Rectangle;
                            if (b.ThicknessMaxPx <= 0) b.ThicknessPt = 1;
                        }
                        break;
                    }
                }
            }
            RaiseFormatChanged();
        }
    }

    public IBrush FormatStrokeBrush => ParseHexBrush(FormatStrokeHex, Brushes.Black);

    /// <summary>色板 hover 预览前调用，取消时应用返回的回滚动作（逻辑同改色时的自动粗细/自动加框）。</summary>
    public Action CaptureFormatStrokeRollback()
    {
        // This records each target's own stroke colour and what the stroke setter may change
        // besides colour: thickness for shapes and tables, and border type and the four side
        // thicknesses for other elements.
        var restores = new List<Action>();
        // One restore closure is built per target, covering exactly the properties the stroke
        // setter can change for that kind.
        foreach (var el in ColorTargets)
        {
            switch (el)
            {
                case ShapeElement s:
                    {
                        var (before, color) = (s.BorderThickness, s.Border);
                        // The old values are copied into locals so the closure restores the
                        // snapshot and not the values at rollback time.
                        restores.Add(() => { s.BorderThickness = before; s.Border = color; });
                        break;
                    }
                case TableElement tb:
                    {
                        var (before, color) = (tb.BorderThickness, tb.BorderColor);
                        restores.Add(() => { tb.BorderThickness = before; tb.BorderColor = color; });
                        break;
                    }
                // These kinds only get their colour changed by the setter.
                case BarcodeElement bc:
                    {
                        var color = bc.BarColor;
                        restores.Add(() => bc.BarColor = color);
                        break;
                    }
                case LineElement l:
                    {
                        var color = l.LineColor;
                        restores.Add(() => l.LineColor = color);
                        break;
                    }
                case IconSymbolElement icon:
                    {
                        var color = icon.IconColor;
                        restores.Add(() => icon.IconColor = color);
                        break;
                    }
                default:
                {
                    var b = el.Border;
                    var (type, top, right, bottom, left, color) = (b.Type, b.ThicknessTopPt, b.ThicknessRightPt, b.ThicknessBottomPt, b.ThicknessLeftPt, b.LineColor);
                    restores.Add(() =>
                    {
                        b.Type = type;
                        b.ThicknessTopPt = top; b.ThicknessRightPt = right; b.ThicknessBottomPt = bottom; b.ThicknessLeftPt = left;
                        b.LineColor = color;
                    });
                    break;
                }
            }
        }
        return () =>
        {
            // Restores run in target order, followed by a single change notification.
            foreach (var r in restores) r();
            RaiseFormatChanged();
        };
    }

    /// <summary>
    /// Any exception from parsing yields the given fallback brush, so a bad hex string never
    /// reaches the view.
    /// </summary>
    private static IBrush ParseHexBrush(string? hex, IBrush fallback)
    {
        try { return new SolidColorBrush(Avalonia.Media.Color.Parse(hex!)); }
        catch { return fallback; }
    }

    // hex 带 alpha==0 视同「无色」；解析失败按「未知色」当作可见——宁可不自动加框也别少画字/条码。
    private static bool HexIsVisible(string hex)
    {
        // Alpha is the only channel checked; e.g. "#80FF0000" has alpha 0x80 and counts as
        // visible.
        try { return Avalonia.Media.Color.Parse(hex).A > 0; }
        catch { return true; }
    }

    private TextElement? SelectedTextElement => SelectedElement as TextElement;

    private SerialElement? SelectedSerialElement => SelectedElement as SerialElement;

    private BarcodeElement? SelectedBarcodeElement => SelectedElement as BarcodeElement;

    /// <summary>
    /// The table case goes through StyleFontFamily, so the table's style scope decides whether the
    /// table, its cells or the selected characters are read and written.
    /// </summary>
    public string? FormatFontFamily
    {
        get
        {
            return FormatTarget switch
            {
                FormatTargetKind.Table => StyleFontFamily,
                FormatTargetKind.Text => SelectedTextElement?.FontFamily,
                FormatTargetKind.Serial => SelectedSerialElement?.FontFamily,
                FormatTargetKind.Barcode => SelectedBarcodeElement?.TextFontFamily,
                _ => null
            };
        }
        set
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // Every non-blank pick bumps the version, which invalidates any remote load still in
            // flight for an earlier pick.
            var version = ++_fontLoadVersion;
            if (BelreLia.Services.Fonts.DesignerFonts.IsRemotePending(value))
            {
                // The setter returns without raising a change notification, so the picker keeps
                // showing the new name while the font downloads.
                _ = ApplyRemoteFontAsync(value, version); // 下载拿到 Regular 面再回写，不阻塞 UI
                return;
            }
            ApplyFormatFontFamily(value);
            // The notification lets the view re-read the value that was actually stored.
            OnPropertyChanged(nameof(FormatFontFamily));
        }
    }

    /// <summary>
    /// Each null-forgiving cast holds because FormatTarget only reports Text, Serial or Barcode
    /// when SelectedElement is of that type; a None target writes nothing.
    /// </summary>
    private void ApplyFormatFontFamily(string value)
    {
        switch (FormatTarget)
        {
            case FormatTargetKind.Table: StyleFontFamily = value; break;
            case FormatTargetKind.Text: SelectedTextElement!.FontFamily = value; break;
            case FormatTargetKind.Serial: SelectedSerialElement!.FontFamily = value; break;
            case FormatTargetKind.Barcode: SelectedBarcodeElement!.TextFontFamily = value; break;
        }
    }

    private async Task ApplyRemoteFontAsync(string fontName, int version)
    {
        // The target and element are captured before the await so a selection change during the
        // download can be detected.
        var target = FormatTarget; // 下载期间选中变了就不误写到新元素
        var element = SelectedElement;
        try
        {
            StatusText = Loc.T("Msg:DesignerFontLoading");
            var svc = BelreLia.Hosting.ServiceLocator.TryGetService<BelreLia.Services.Fonts.DesignerFontService>();
            // A missing font service counts as a failed load, just like EnsureLoadedAsync
            // returning false.
            var ok = svc is not null && await svc.EnsureLoadedAsync(fontName);
            if (!ok)
            {
                // Only the newest request reports the failure and resets the picker; an older
                // request that fails returns silently.
                if (version == _fontLoadVersion)
                {
                    StatusText = Loc.T("Msg:DesignerFontLoadFailed");
                    OnPropertyChanged(nameof(FormatFontFamily)); // 复位下拉回真实值
                }
                return;
            }
            // The font is applied only when this is still the newest pick and both the target kind
            // and the element are unchanged.
            if (version != _fontLoadVersion || FormatTarget != target || SelectedElement != element) return;
            ApplyFormatFontFamily(fontName);
            OnPropertyChanged(nameof(FormatFontFamily));
            StatusText = Loc.T("Msg:DesignerFontApplied") + fontName;
        }
        catch (Exception ex)
        {
            // Exceptions are handled like a failed load, with the exception message added to the
            // status, and only for the newest request.
            if (version == _fontLoadVersion)
            {
                StatusText = Loc.T("Msg:DesignerFontLoadFailed") + ex.Message;
                OnPropertyChanged(nameof(FormatFontFamily));
            }
        }
    }

    /// <summary>
    /// Reads 0 when there is no format target or the cast element is missing.
    /// </summary>
    public double FormatFontSize
    {
        get
        {
            return FormatTarget switch
            {
                FormatTargetKind.Table => StyleFontSize,
                FormatTargetKind.Text => SelectedTextElement?.FontSize ?? 0,
                FormatTargetKind.Serial => SelectedSerialElement?.FontSize ?? 0,
                FormatTargetKind.Barcode => SelectedBarcodeElement?.TextFontSize ?? 0,
                _ => 0
            };
        }
        set
        {
            // Zero and negative sizes are ignored; a None target writes nothing.
            if (value <= 0) return;
            switch (FormatTarget)
            {
                case FormatTargetKind.Table: StyleFontSize = value; break;
                case FormatTargetKind.Text: SelectedTextElement!.FontSize = value; break;
                case FormatTargetKind.Serial: SelectedSerialElement!.FontSize = value; break;
                case FormatTargetKind.Barcode: SelectedBarcodeElement!.TextFontSize = value; break;
            }
        }
    }

    public double FormatFontSizePt
    {
        // Converts pixels to points at 96 px and 72 pt per inch; e.g. 16 px gives 12 pt, and
        // setting 12 pt stores 16 px.
        get => FormatFontSize / (96.0 / 72.0);
        set
        {
            if (value <= 0) return;
            FormatFontSize = value * (96.0 / 72.0);
            // The point setter raises RaiseFormatChanged itself, because the FormatFontSize setter
            // does not.
            RaiseFormatChanged();
        }
    }

    /// <summary>
    /// Bold covers all four targets; barcodes keep it as TextBold for their human-readable text.
    /// </summary>
    public bool FormatBold
    {
        get
        {
            return FormatTarget switch
            {
                FormatTargetKind.Table => StyleBold,
                FormatTargetKind.Text => SelectedTextElement?.Bold == true,
                FormatTargetKind.Serial => SelectedSerialElement?.Bold == true,
                FormatTargetKind.Barcode => SelectedBarcodeElement?.TextBold == true,
                _ => false
            };
        }
        set
        {
            switch (FormatTarget)
            {
                case FormatTargetKind.Table: StyleBold = value; break;
                case FormatTargetKind.Text: SelectedTextElement!.Bold = value; break;
                case FormatTargetKind.Serial: SelectedSerialElement!.Bold = value; break;
                case FormatTargetKind.Barcode: SelectedBarcodeElement!.TextBold = value; break;
            }
        }
    }

    /// <summary>
    /// Italic reads false for serials and barcodes, and setting it on them does nothing.
    /// </summary>
    public bool FormatItalic
    {
        get
        {
            return FormatTarget switch
            {
                FormatTargetKind.Table => StyleItalic,
                FormatTargetKind.Text => SelectedTextElement?.Italic == true,
                _ => false
            };
        }
        set
        {
            switch (FormatTarget)
            {
                case FormatTargetKind.Table: StyleItalic = value; break;
                case FormatTargetKind.Text: SelectedTextElement!.Italic = value; break;
            }
        }
    }

    /// <summary>
    /// Underline follows the same rule as italic: only tables and text elements are affected.
    /// </summary>
    public bool FormatUnderline
    {
        get
        {
            return FormatTarget switch
            {
                FormatTargetKind.Table => StyleUnderline,
                FormatTargetKind.Text => SelectedTextElement?.Underline == true,
                _ => false
            };
        }
        set
        {
            switch (FormatTarget)
            {
                case FormatTargetKind.Table: StyleUnderline = value; break;
                case FormatTargetKind.Text: SelectedTextElement!.Underline = value; break;
            }
        }
    }
}
