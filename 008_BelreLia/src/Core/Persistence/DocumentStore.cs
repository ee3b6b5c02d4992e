/*
 * Converts label documents between in-memory element objects and JSON. ToJson and LoadFromJson
 * handle a whole DocumentFile through the generated BelreLiaJsonContext. ToDto and FromDto map
 * each concrete element to and from one flat ElementDto, whose Kind string selects the element
 * type. On load, FromDto builds the element for its Kind, then applies geometry, then the common
 * fields, and then the border, replacing missing or out-of-range values with defaults. SafeEnum
 * guards every integer-to-enum read, and the four-side helpers let both the single-value and the
 * per-side padding and thickness forms be read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using BelreLia.Core.Serialization;
using BelreLia.Models;

namespace BelreLia.Core.Persistence;

/// <summary>
/// 显式 DTO（与序列化格式解耦）+ System.Text.Json 往返。
/// 把每个具体元素类型映射到一份 ElementDto（Kind 区分类型）。
/// </summary>
public static partial class DocumentStore
{
    /// <summary>
    /// Stored without a leading dot, so any code that builds a path or file filter from it has to
    /// add the dot.
    /// </summary>
    public const string FileExtension = "ldproj";
    /// <summary>
    /// Built once when the type initializes and reused for every ToJson call, so the options are
    /// not rebuilt per save.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = CreateWriteOptions();

    private static JsonSerializerOptions CreateWriteOptions()
    {
        // Copies the generated context's options, so the generated type metadata carries over
        // without modifying the context's own instance.
        var opts = new JsonSerializerOptions(BelreLiaJsonContext.Default.Options);
        opts.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
        return opts;
    }

    /// <summary>
    /// Serialization uses the relaxed-escaping options, while LoadFromJson reads with the generated
    /// DocumentFile type info.
    /// </summary>
    public static string ToJson(DocumentFile file) =>
        JsonSerializer.Serialize(file, WriteOptions);

    /// <summary>
    /// A JSON literal null deserializes to null and is turned into InvalidDataException here.
    /// Malformed JSON throws the serializer's JsonException instead.
    /// </summary>
    public static DocumentFile LoadFromJson(string json)
        => JsonSerializer.Deserialize(json, BelreLiaJsonContext.Default.DocumentFile)
           ?? throw new InvalidDataException("文件内容不是有效的标签文档");

    // ---------- Element ↔ DTO ----------

    public static ElementDto ToDto(ElementBase el)
    {
        // Fields shared by every element are copied before the type switch. EmptyValueBehavior is
        // stored as its integer value and clamped back into 0..2 on load.
        var dto = new ElementDto
        {
            Name = el.Name,
            X = el.X, Y = el.Y, Width = el.Width, Height = el.Height,
            Rotation = el.Rotation, ZIndex = el.ZIndex,
            Visible = el.Visible, IsLocked = el.IsLocked,
            BindingExpression = el.BindingExpression, Script = el.Script,
            EmptyValueBehavior = (int)el.EmptyValueBehavior,
            EmptyPlaceholder = el.EmptyPlaceholder,
        };
        // Pattern cases are tested in order and the first match wins, so a derived element type
        // must appear before any base type it shares with another case.
        switch (el)
        {
            case TextElement t:
                dto.Kind = "Text";
                dto.Text = t.Text;
                dto.FontSize = t.FontSize;
                dto.FontFamily = t.FontFamily;
                dto.Bold = t.Bold; dto.Italic = t.Italic; dto.Underline = t.Underline;
                dto.Foreground = t.Foreground;
                dto.BorderStyle = ToBorderDto(t.Border);
                dto.LineHeight = t.LineHeight;
                dto.LetterSpacing = t.LetterSpacing;
                // The single Padding field receives the top padding, and all four sides are also
                // written. Because the per-side values are present, HasFourPadding is true when
                // the file is reloaded.
                dto.Padding = t.PaddingTop;
                dto.PaddingTop = t.PaddingTop;
                dto.PaddingBottom = t.PaddingBottom;
                dto.PaddingLeft = t.PaddingLeft;
                dto.PaddingRight = t.PaddingRight;
                dto.TextAlignment = (int)t.TextAlignment;
                dto.TextVerticalAlignment = (int)t.TextVerticalAlignment;
                dto.TextWrapping = (int)t.TextWrapping;
                break;
            case BarcodeElement b:
                dto.Kind = "Barcode";
                dto.Value = b.Value;
                dto.IsIncrementing = b.IsIncrementing;
                // The increment settings use the same SerialConfigDto shape as
                // SerialElement.Config and are read back by FromSerialConfigDto.
                dto.IncrementConfig = ToSerialConfigDto(b.IncrementConfig);
                dto.Symbology = b.Symbology;
                dto.ShowText = b.ShowText;
                dto.BarColor = b.BarColor;
                dto.QrErrorCorrection = b.QrErrorCorrection;
                dto.IsGs1 = b.IsGs1;
                dto.ModuleWidthMm = b.ModuleWidthMm;
                dto.BarcodeHeightMm = b.BarcodeHeightMm;
                dto.TextFontFamily = b.TextFontFamily;
                dto.TextFontSize = b.TextFontSize;
                // The barcode's text weight shares the Bold field with other kinds, and FromDto
                // reads it back into TextBold.
                dto.Bold = b.TextBold;
                dto.TextAtTop = b.TextAtTop;
                // Uses its own BarcodeTextAlignment field rather than TextAlignment, and FromDto
                // reads that field back for barcodes.
                dto.BarcodeTextAlignment = (int)b.TextAlignment;
                dto.BorderStyle = ToBorderDto(b.Border);
                break;
            case ShapeElement s:
                dto.Kind = "Shape";
                dto.Shape = (int)s.Shape;
                dto.Fill = s.Fill;
                // For shapes, Border is a colour string in the flat Border field, separate from
                // the BorderStyle object used by text, barcode and image elements.
                dto.Border = s.Border;
                dto.BorderThickness = s.BorderThickness;
                break;
            case LineElement l:
                dto.Kind = "Line";
                dto.LineColor = l.LineColor;
                dto.Thickness = l.Thickness;
                dto.LineStyle = (int)l.LineStyle;
                break;
            case IconSymbolElement ic:
                dto.Kind = "Icon";
                dto.IconId = ic.IconId;
                dto.IconColor = ic.IconColor;
                dto.IconLineWeight = ic.LineWeight;
                break;
            case RfidRegionElement r:
                dto.Kind = "RfidRegion";
                dto.RegionColor = r.RegionColor;
                break;
            case SerialElement sn:
                dto.Kind = "Serial";
                dto.PreviewValue = sn.PreviewValue;
                dto.FontSize = sn.FontSize;
                dto.FontFamily = sn.FontFamily;
                dto.Bold = sn.Bold;
                dto.Foreground = sn.Foreground;
                dto.TextAlignment = (int)sn.TextAlignment;
                dto.TextVerticalAlignment = (int)sn.TextVerticalAlignment;
                dto.Config = ToSerialConfigDto(sn.Config);
                break;
            case ImageElement img:
                dto.Kind = "Image";
                dto.SourcePath = img.SourcePath;
                dto.ImageData = img.ImageData;
                dto.BorderStyle = ToBorderDto(img.Border);
                break;
            case TableElement tb:
                dto.Kind = "Table";
                dto.Rows = tb.Rows;
                dto.Columns = tb.Columns;
                // Row heights are rounded to two decimals, so 7.33333 is saved as 7.33. A null or
                // empty array is written as null, which BuildTable restores as null.
                dto.RowHeightsMm = tb.RowHeightsMm?.Length > 0
                    ? [.. tb.RowHeightsMm.Select(v => Math.Round(v, 2))]
                    : null;
                dto.BorderColor = tb.BorderColor;
                dto.BorderThickness = tb.BorderThickness;
                dto.Foreground = tb.Foreground;
                dto.FontSize = tb.FontSize;
                dto.FontFamily = tb.FontFamily;
                dto.Bold = tb.Bold;
                dto.Italic = tb.Italic;
                dto.Underline = tb.Underline;
                dto.TextAlignment = (int)tb.TextAlignment;
                dto.TextVerticalAlignment = (int)tb.TextVerticalAlignment;
                // Cells are written in t.Cells order. BuildTable only keeps the existing cell
                // texts when the saved count equals Rows × Columns.
                dto.Cells = [.. tb.Cells.Select(c => new TableCellDto
                {
                    Text = c.Text,
                    RowSpan = c.RowSpan,
                    ColumnSpan = c.ColumnSpan,
                    IsCovered = c.IsCovered,
                    Bold = c.Bold,
                    Italic = c.Italic,
                    Underline = c.Underline,
                    FontFamily = c.FontFamily,
                    FontSize = c.FontSize,
                    Foreground = c.Foreground,
                    TextAlignment = c.TextAlignment is null ? null : (int)c.TextAlignment.Value,
                    TextVerticalAlignment = c.TextVerticalAlignment is null ? null : (int)c.TextVerticalAlignment.Value,
                    Spans = c.HasSpans
                        ? [.. c.Spans.Select(s => new TextSpanDto
                        {
                            Start = s.Start,
                            Length = s.Length,
                            Bold = s.Bold,
                            Italic = s.Italic,
                            Underline = s.Underline,
                            FontFamily = s.FontFamily,
                            FontSize = s.FontSize,
                            Foreground = s.Foreground,
                        })]
                        : null,
                })];
                break;
            default:
                // Element types without a case are written with Kind "Unknown". FromDto has no
                // branch for that Kind and restores it as a placeholder text element.
                dto.Kind = "Unknown";
                break;
        }
        return dto;
    }

    /// <summary>
    /// PadChar is stored as a one-character string. On load, only its first character is used, or
    /// '0' when it is empty.
    /// </summary>
    private static SerialConfigDto ToSerialConfigDto(SerialConfig c) => new()
    {
        Key = c.Key, Start = c.Start, Step = c.Step,
        Prefix = c.Prefix, Suffix = c.Suffix, MinWidth = c.MinWidth,
        PadChar = c.PadChar.ToString(), Radix = c.Radix,
        Ascending = c.Ascending, Loop = c.Loop, LoopMax = c.LoopMax,
    };

    /// <summary>
    /// A null DTO yields a config with an empty prefix and MinWidth 1, and every other field keeps
    /// its SerialConfig default.
    /// </summary>
    private static SerialConfig FromSerialConfigDto(SerialConfigDto? dto)
    {
        var cfg = new SerialConfig { Prefix = string.Empty, MinWidth = 1 };
        if (dto is null) return cfg;
        cfg.Key = dto.Key;
        cfg.Start = dto.Start;
        cfg.Step = dto.Step;
        cfg.Prefix = dto.Prefix;
        cfg.Suffix = dto.Suffix;
        cfg.MinWidth = dto.MinWidth;
        // An empty or null string falls back to '0', and a longer string keeps only its first
        // character, so "ab" becomes 'a'.
        cfg.PadChar = string.IsNullOrEmpty(dto.PadChar) ? '0' : dto.PadChar[0];
        cfg.Radix = dto.Radix;
        cfg.Ascending = dto.Ascending;
        cfg.Loop = dto.Loop;
        cfg.LoopMax = dto.LoopMax;
        return cfg;
    }

    /// <summary>
    /// Rebuilds an element from its DTO, filling in defaults for absent or invalid values so that
    /// files written with fewer fields still load.
    /// </summary>
    public static ElementBase FromDto(ElementDto dto)
    {
        // Kind is matched case-sensitively. Any unmatched Kind, including "Unknown", becomes a
        // TextElement showing placeholder text.
        ElementBase el = dto.Kind switch
        {
            "Text" => new TextElement
            {
                Text = dto.Text ?? string.Empty,
                FontSize = dto.FontSize > 0 ? dto.FontSize : 16,
                FontFamily = dto.FontFamily ?? "宋体",
                Bold = dto.Bold, Italic = dto.Italic, Underline = dto.Underline,
                Foreground = dto.Foreground ?? "#000000",
                LineHeight = dto.LineHeight,
                LetterSpacing = dto.LetterSpacing,
                PaddingTop = HasFourPadding(dto) ? dto.PaddingTop ?? dto.Padding : dto.Padding,
                PaddingBottom = HasFourPadding(dto) ? dto.PaddingBottom ?? dto.Padding : dto.Padding,
                PaddingLeft = HasFourPadding(dto) ? dto.PaddingLeft ?? dto.Padding : dto.Padding,
                PaddingRight = HasFourPadding(dto) ? dto.PaddingRight ?? dto.Padding : dto.Padding,
                TextAlignment = SafeEnum<TextAlignment>(dto.TextAlignment, TextAlignment.Center),
                TextVerticalAlignment = SafeEnum<Avalonia.Layout.VerticalAlignment>(dto.TextVerticalAlignment, Avalonia.Layout.VerticalAlignment.Center),
                TextWrapping = SafeEnum<Avalonia.Media.TextWrapping>(dto.TextWrapping, Avalonia.Media.TextWrapping.NoWrap),
            },
            "Barcode" => new BarcodeElement
            {
                Value = dto.Value ?? "1234567890",
                IsIncrementing = dto.IsIncrementing,
                IncrementConfig = FromSerialConfigDto(dto.IncrementConfig),
                Symbology = dto.Symbology ?? "Code128",
                ShowText = dto.ShowText,
                BarColor = string.IsNullOrWhiteSpace(dto.BarColor) ? "#000000" : dto.BarColor,
                QrErrorCorrection = string.IsNullOrWhiteSpace(dto.QrErrorCorrection) ? "M" : dto.QrErrorCorrection,
                IsGs1 = dto.IsGs1,
                ModuleWidthMm = dto.ModuleWidthMm is > 0.05 and < 2.0 ? dto.ModuleWidthMm.Value : 0.2,
                BarcodeHeightMm = dto.BarcodeHeightMm is > 0.5 and < 100.0 ? dto.BarcodeHeightMm.Value : 4.5,
                TextFontFamily = dto.TextFontFamily ?? "宋体",
                TextFontSize = dto.TextFontSize > 0 ? dto.TextFontSize : 11,
                TextBold = dto.Bold,
                TextAtTop = dto.TextAtTop,
                TextAlignment = SafeEnum<TextAlignment>(dto.BarcodeTextAlignment ?? 1, TextAlignment.Center),
            },
            "Shape" => new ShapeElement
            {
                Shape = SafeEnum(dto.Shape, ShapeKind.Rectangle),
                Fill = dto.Fill ?? "Transparent",
                Border = dto.Border ?? "#000000",
                BorderThickness = dto.BorderThickness,
            },
            "Line" => new LineElement
            {
                LineColor = dto.LineColor ?? "#000000",
                Thickness = dto.Thickness > 0 ? dto.Thickness : 2,
                LineStyle = SafeEnum<LineStyleKind>(dto.LineStyle, LineStyleKind.Solid),
            },
            "Icon" => new IconSymbolElement
            {
                IconId = string.IsNullOrWhiteSpace(dto.IconId) ? "laundry.wash.40" : dto.IconId,
                IconColor = dto.IconColor ?? "#000000",
                LineWeight = dto.IconLineWeight > 0 ? dto.IconLineWeight : 0,
            },
            "Serial" => BuildSerial(dto),
            "RfidRegion" => new RfidRegionElement
            {
                RegionColor = string.IsNullOrWhiteSpace(dto.RegionColor) ? "#FF9800" : dto.RegionColor,
            },
            "Image" => BuildImage(dto),
            "Table" => BuildTable(dto),
            _ => new TextElement { Text = "未知元素" },
        };

        // A line whose height is not effectively zero is restored from its box corners through
        // SetEndpoints, from (X, Y) to (X+Width, Y+Height). For example, X=10, Y=5, Width=20,
        // Height=-4 gives (10,5)→(30,1). This branch does not assign the stored Rotation.
        if (el is LineElement ln && Math.Abs(dto.Height) > 0.0001)
        {
            ln.SetEndpoints(new Point(dto.X, dto.Y), new Point(dto.X + dto.Width, dto.Y + dto.Height));
        }
        else if (el is LineElement degenerateLn)
        {
            // A horizontal line, with |Height| ≤ 0.0001, takes its box and rotation directly, and
            // its height is forced to exactly 0.
            degenerateLn.X = dto.X;
            degenerateLn.Y = dto.Y;
            degenerateLn.Width = dto.Width;
            degenerateLn.Height = 0;
            degenerateLn.Rotation = dto.Rotation;
        }
        else
        {
            el.X = dto.X; el.Y = dto.Y; el.Width = dto.Width; el.Height = dto.Height;
            el.Rotation = dto.Rotation;
        }
        el.Name = dto.Name ?? string.Empty;
        el.ZIndex = dto.ZIndex;
        el.Visible = dto.Visible;
        el.IsLocked = dto.IsLocked;
        el.BindingExpression = dto.BindingExpression;
        el.Script = dto.Script;
        // Out-of-range values are clamped, so 7 becomes 2 and -1 becomes 0.
        el.EmptyValueBehavior = (EmptyValueBehavior)Math.Clamp(dto.EmptyValueBehavior, 0, 2);
        el.EmptyPlaceholder = dto.EmptyPlaceholder ?? "-";
        // The border is applied last because it mutates el.Border on the element the switch has
        // just built.
        ApplyBorder(dto, el);
        return el;
    }

    /// <summary>
    /// The single Thickness is the largest side thickness, and the per-side values are also
    /// written, so HasFourThickness is true on reload. CornerSize is written with the largest
    /// corner and scope 0, but ApplyCornerRadii prefers the per-corner values whenever any of them
    /// is positive.
    /// </summary>
    private static BorderDto ToBorderDto(ElementBorder b) => new()
    {
        Type = (int)b.Type,
        MarginTop = b.MarginTop,
        MarginLeft = b.MarginLeft,
        MarginBottom = b.MarginBottom,
        MarginRight = b.MarginRight,
        Thickness = b.ThicknessMaxPx,
        ThicknessTop = b.ThicknessTop,
        ThicknessBottom = b.ThicknessBottom,
        ThicknessLeft = b.ThicknessLeft,
        ThicknessRight = b.ThicknessRight,
        LineColor = b.LineColor,
        LineTransparency = b.LineTransparency,
        DashKind = (int)b.DashKind,
        CompoundKind = (int)b.CompoundKind,
        JoinKind = (int)b.JoinKind,
        CornerKind = (int)b.CornerKind,
        CornerTopLeft = b.CornerTopLeft,
        CornerTopRight = b.CornerTopRight,
        CornerBottomLeft = b.CornerBottomLeft,
        CornerBottomRight = b.CornerBottomRight,
        CornerSize = b.CornerMaxMm,
        CornerScope = 0,
        FillEnabled = b.FillEnabled,
        FillColor = b.FillColor,
        FillTransparency = b.FillTransparency,
    };

    private static void ApplyCornerRadii(ElementBorder b, BorderDto src)
    {
        // Per-corner radii take precedence when any one of them is positive, and negative corners
        // are raised to 0.
        if (new[] { src.CornerTopLeft, src.CornerTopRight, src.CornerBottomLeft, src.CornerBottomRight }.Any(v => v > 0))
        {
            b.CornerTopLeft = Math.Max(0, src.CornerTopLeft);
            b.CornerTopRight = Math.Max(0, src.CornerTopRight);
            b.CornerBottomLeft = Math.Max(0, src.CornerBottomLeft);
            b.CornerBottomRight = Math.Max(0, src.CornerBottomRight);
            return;
        }
        // Otherwise the single CornerSize is applied according to the scope. For example,
        // CornerSize 2 with scope TopRight sets only the top-right corner to 2 and the rest to 0.
        // An undefined scope falls back to All.
        var mm = Math.Max(0, src.CornerSize);
        switch (SafeEnum(src.CornerScope, BorderCornerScope.All))
        {
            case BorderCornerScope.TopLeft:
                b.CornerTopLeft = mm; b.CornerTopRight = 0; b.CornerBottomLeft = 0; b.CornerBottomRight = 0;
                break;
            case BorderCornerScope.TopRight:
                b.CornerTopLeft = 0; b.CornerTopRight = mm; b.CornerBottomLeft = 0; b.CornerBottomRight = 0;
                break;
            case BorderCornerScope.BottomLeft:
                b.CornerTopLeft = 0; b.CornerTopRight = 0; b.CornerBottomLeft = mm; b.CornerBottomRight = 0;
                break;
            case BorderCornerScope.BottomRight:
                b.CornerTopLeft = 0; b.CornerTopRight = 0; b.CornerBottomLeft = 0; b.CornerBottomRight = mm;
                break;
            default:
                b.CornerTopLeft = b.CornerTopRight = b.CornerBottomLeft = b.CornerBottomRight = mm;
                break;
        }
    }

    /// <summary>
    /// Uses the BorderStyle object when the file has one. Otherwise only text elements take a
    /// border, built from the flat BorderThickness, BorderColor and Fill fields, and other kinds
    /// keep the border their constructor gave them.
    /// </summary>
    private static void ApplyBorder(ElementDto dto, ElementBase el)
    {
        var b = el.Border;
        var bs = dto.BorderStyle;
        if (bs is not null)
        {
            // An undefined type number falls back to None, which then zeroes every side thickness
            // below.
            b.Type = SafeEnum(bs.Type, ElementBorderType.None);
            b.MarginTop = bs.MarginTop;
            b.MarginLeft = bs.MarginLeft;
            b.MarginBottom = bs.MarginBottom;
            b.MarginRight = bs.MarginRight;
            b.ThicknessTop = HasFourThickness(bs) ? bs.ThicknessTop ?? bs.Thickness : bs.Thickness;
            b.ThicknessBottom = HasFourThickness(bs) ? bs.ThicknessBottom ?? bs.Thickness : bs.Thickness;
            b.ThicknessLeft = HasFourThickness(bs) ? bs.ThicknessLeft ?? bs.Thickness : bs.Thickness;
            b.ThicknessRight = HasFourThickness(bs) ? bs.ThicknessRight ?? bs.Thickness : bs.Thickness;
            // Type None forces all four thicknesses to 0, whatever values were stored.
            if (b.Type == ElementBorderType.None)
            {
                b.ThicknessTop = 0; b.ThicknessBottom = 0; b.ThicknessLeft = 0; b.ThicknessRight = 0;
            }
            b.LineColor = bs.LineColor ?? "#000000";
            b.LineTransparency = bs.LineTransparency;
            b.DashKind = SafeEnum(bs.DashKind, BorderDashKind.Solid);
            b.CompoundKind = SafeEnum(bs.CompoundKind, BorderCompoundKind.Single);
            b.JoinKind = SafeEnum(bs.JoinKind, BorderJoinKind.Miter);
            b.CornerKind = SafeEnum(bs.CornerKind, BorderCornerKind.Square);
            // The corner kind is set before the radii, and ApplyCornerRadii then chooses between
            // the per-corner and single-size forms.
            ApplyCornerRadii(b, bs);
            b.FillEnabled = bs.FillEnabled;
            b.FillColor = bs.FillColor ?? "Transparent";
            b.FillTransparency = bs.FillTransparency;
            return;
        }
        if (el is TextElement)
        {
            // A positive flat thickness turns on a rectangle border with that thickness and
            // colour, with black used when no colour is stored.
            if (dto.BorderThickness > 0)
            {
                b.Type = ElementBorderType.Rectangle;
                b.Thickness = dto.BorderThickness;
                b.LineColor = dto.BorderColor ?? "#000000";
            }
            if (dto.FillEnabled)
            {
                // Enabling the fill without a border gives a rectangle type with zero thickness,
                // which carries the fill colour.
                if (b.Type == ElementBorderType.None)
                {
                    b.Type = ElementBorderType.Rectangle;
                    b.Thickness = 0;
                }
                b.FillEnabled = true;
                b.FillColor = dto.FillColor ?? "Transparent";
            }
        }
    }

    /// <summary>
    /// Rows or columns of zero or below fall back to 3 before the cells are restored, so the
    /// cell-count check compares against the corrected grid.
    /// </summary>
    private static TableElement BuildTable(ElementDto dto)
    {
        var t = new TableElement
        {
            Rows = dto.Rows > 0 ? dto.Rows : 3,
            Columns = dto.Columns > 0 ? dto.Columns : 3,
        };
        // Copies the list into a new array. A null or empty list gives null, which matches what
        // ToDto writes for an empty array.
        t.RowHeightsMm = dto.RowHeightsMm is { Count: > 0 } rh ? rh.ToArray() : null;
        t.BorderColor = dto.BorderColor ?? "#000000";
        t.BorderThickness = dto.BorderThickness;
        t.Foreground = dto.Foreground ?? "#000000";
        t.FontSize = dto.FontSize > 0 ? dto.FontSize : 12;
        t.FontFamily = dto.FontFamily ?? "宋体";
        t.Bold = dto.Bold;
        t.Italic = dto.Italic;
        t.Underline = dto.Underline;
        t.TextAlignment = SafeEnum<TextAlignment>(dto.TextAlignment, TextAlignment.Center);
        t.TextVerticalAlignment = SafeEnum<Avalonia.Layout.VerticalAlignment>(dto.TextVerticalAlignment, Avalonia.Layout.VerticalAlignment.Center);
        if (dto.Cells is { Count: > 0 } cells)
        {
            // When the saved cell count differs from Rows × Columns, the existing cell texts are
            // cleared before restoring. For example, a 2×3 table with 4 saved cells takes this
            // path.
            if (cells.Count != t.Rows * t.Columns)
            {
                foreach (var cell in t.Cells) cell.Text = string.Empty;
            }
            // Each cell's span is raised to at least 1, so stored spans of 0 or negative values
            // become 1.
            var restored = new TableElement.CellState[cells.Count];
            for (int i = 0; i < cells.Count; i++)
            {
                var c = cells[i];
                restored[i] = new TableElement.CellState(c.Text ?? string.Empty, Math.Max(1, c.RowSpan), Math.Max(1, c.ColumnSpan), c.IsCovered);
            }
            // Structure and text are restored first, and the formatting loop then works on the
            // cells that RestoreCells leaves in t.Cells.
            t.RestoreCells(restored);
            // Only indices present in both the file and the table are styled, so extra saved cells
            // or extra table cells are skipped.
            var count = Math.Min(cells.Count, t.Cells.Count);
            for (int i = 0; i < count; i++)
            {
                var src = cells[i];
                var cell = t.Cells[i];
                cell.Bold = src.Bold;
                cell.Italic = src.Italic;
                cell.Underline = src.Underline;
                cell.FontFamily = src.FontFamily;
                cell.FontSize = src.FontSize;
                cell.Foreground = src.Foreground;
                // A null alignment means the cell has no override. A stored but undefined number
                // falls back to Center.
                cell.TextAlignment = src.TextAlignment is null ? null : SafeEnum(src.TextAlignment.Value, TextAlignment.Center);
                cell.TextVerticalAlignment = src.TextVerticalAlignment is null ? null : SafeEnum(src.TextVerticalAlignment.Value, Avalonia.Layout.VerticalAlignment.Center);
                // Old spans are cleared before the saved spans are reapplied in file order. Spans
                // with zero or negative length are skipped.
                cell.ClearSpans();
                if (src.Spans is { Count: > 0 } spans)
                {
                    foreach (var span in spans)
                    {
                        if (span.Length <= 0) continue;
                        cell.ApplySpanStyle(span.Start, span.Length, target =>
                        {
                            target.Bold = span.Bold;
                            target.Italic = span.Italic;
                            target.Underline = span.Underline;
                            target.FontFamily = span.FontFamily;
                            target.FontSize = span.FontSize;
                            target.Foreground = span.Foreground;
                        });
                    }
                }
            }
        }
        return t;
    }

    /// <summary>
    /// Unlike text elements, a serial element defaults its horizontal alignment to Left.
    /// </summary>
    private static SerialElement BuildSerial(ElementDto dto)
    {
        var s = new SerialElement
        {
            PreviewValue = dto.PreviewValue ?? "SN-000001",
            FontSize = dto.FontSize > 0 ? dto.FontSize : 16,
            FontFamily = dto.FontFamily ?? "宋体",
            Bold = dto.Bold,
            Foreground = dto.Foreground ?? "#000000",
            TextAlignment = SafeEnum(dto.TextAlignment, TextAlignment.Left),
            TextVerticalAlignment = SafeEnum(dto.TextVerticalAlignment, Avalonia.Layout.VerticalAlignment.Center),
        };
        // The saved settings are copied into the element's existing Config rather than replacing
        // it. When the file has no config, the constructor's defaults stay.
        if (dto.Config is not null)
        {
            var c = s.Config;
            c.Key = dto.Config.Key;
            c.Start = dto.Config.Start;
            c.Step = dto.Config.Step;
            c.Prefix = dto.Config.Prefix;
            c.Suffix = dto.Config.Suffix;
            c.MinWidth = dto.Config.MinWidth;
            // The same pad-character rule as FromSerialConfigDto applies: an empty value becomes
            // '0', and otherwise the first character is used.
            c.PadChar = string.IsNullOrEmpty(dto.Config.PadChar) ? '0' : dto.Config.PadChar[0];
            c.Radix = dto.Config.Radix;
            c.Ascending = dto.Config.Ascending;
            c.Loop = dto.Config.Loop;
            c.LoopMax = dto.Config.LoopMax;
        }
        return s;
    }

    /// <summary>
    /// 加载 .ldproj 时把 ImageData 交给图像元素还原。
    /// </summary>
    private static ImageElement BuildImage(ElementDto dto)
    {
        // Only SourcePath is set when ImageData is empty. RestoreFromData runs only after
        // non-empty ImageData has been assigned.
        var img = new ImageElement { SourcePath = dto.SourcePath };
        if (!string.IsNullOrEmpty(dto.ImageData))
        {
            img.ImageData = dto.ImageData;
            img.RestoreFromData();
        }
        return img;
    }

    /// <summary>
    /// Returns the fallback for any integer that is not a named member of TEnum. For example, 99
    /// against a five-member enum gives the fallback.
    /// </summary>
    private static TEnum SafeEnum<TEnum>(int value, TEnum fallback) where TEnum : struct, Enum
        => Enum.IsDefined(typeof(TEnum), value) ? (TEnum)Enum.ToObject(typeof(TEnum), value) : fallback;

    /// <summary>
    /// True when the file carries the four-side padding form: any one side set.
    /// </summary>
    private static bool HasFourPadding(ElementDto dto)
        => dto.PaddingTop.HasValue || dto.PaddingBottom.HasValue || dto.PaddingLeft.HasValue || dto.PaddingRight.HasValue;

    /// <summary>
    /// True when the file carries the four-side thickness form: any one side set.
    /// </summary>
    private static bool HasFourThickness(BorderDto border)
        => border.ThicknessTop.HasValue || border.ThicknessBottom.HasValue || border.ThicknessLeft.HasValue || border.ThicknessRight.HasValue;
}
