/*
 * Defines the in-memory shape of a project file: a versioned list of documents, each holding
 * templates that hold elements and guides, plus optional data sources with their fields and
 * records. All types are plain property bags meant for System.Text.Json. Defaults set in
 * initializers apply whenever a property is missing from the JSON being read. The template's Rfid
 * property goes through a converter that serializes it with default reflection-based options, not
 * the options of the surrounding call.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelreLia.Core.Persistence;

/// <summary>
/// 工程文件（.alwx）的完整内存表示。
/// 向前兼容原则：本类的所有属性都必须有稳健默认值，新版本字段不能影响旧版本读写。
/// </summary>
public sealed class DocumentFile
{
    /// <summary>
    /// Properties absent from older files keep these initializer values after deserialization, so a
    /// file without Version reads as 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public List<DocumentDto> Documents { get; set; } = new();
    /// <summary>
    /// Index into Documents; defaults to 0, and the range is not checked here.
    /// </summary>
    public int ActiveDocumentIndex { get; set; }
    /// <summary>
    /// Nullable, so files written without data sources deserialize with null rather than an empty
    /// list.
    /// </summary>
    public List<DataSourceDto>? DataSources { get; set; }
}

public sealed class DataSourceDto
{
    public string Name { get; set; } = "数据源";
    public string? Type { get; set; }
    public string? IntegrationId { get; set; }
    public string? IntegrationName { get; set; }
    public List<DataSourceFieldDto> Fields { get; set; } = new();

    /// <summary>
    /// 数据源的全量记录，让工程文件自包含。默认数据源没有记录。
    /// </summary>
    public List<Dictionary<string, string>>? Records { get; set; }

    /// <summary>当前预览记录下标。</summary>
    public int CurrentRecordIndex { get; set; }
}

public sealed class DataSourceFieldDto
{
    public string Name { get; set; } = "";
    public string? Value { get; set; }
}

public sealed class DocumentDto
{
    public string Name { get; set; } = "未命名";
    public List<TemplateDto> Templates { get; set; } = new();
    /// <summary>
    /// Index into Templates; defaults to 0 and is not range-checked here.
    /// </summary>
    public int ActiveTemplateIndex { get; set; }
}

public sealed class TemplateDto
{
    public string Name { get; set; } = "主标签";
    public double WidthMm { get; set; } = 100;
    public double HeightMm { get; set; } = 60;
    public double GridSpacingMm { get; set; } = 5;
    /// <summary>模板圆角半径（mm）。</summary>
    public double CornerRadiusMm { get; set; }
    public List<ElementDto> Elements { get; set; } = new();
    /// <summary>
    /// Null when the file carries no guides.
    /// </summary>
    public List<GuideDto>? Guides { get; set; }

    /// <summary>
    /// RFID 电子标签配置，随工程文件一起保存。它的属性由 MVVM 工具包生成，源生成的上下文看不到，
    /// 因此按反射读写。
    /// </summary>
    [JsonConverter(typeof(ReflectionJsonConverter<BelreLia.Models.RfidSettings>))]
    public BelreLia.Models.RfidSettings? Rfid { get; set; }

    /// <summary>
    /// Both a name reference and an embedded DataSourceDto can be stored; this type does not say
    /// which one takes priority.
    /// </summary>
    public string? DataSourceName { get; set; }
    public DataSourceDto? DataSource { get; set; }
}

/// <summary>按反射（默认选项）读写 <typeparamref name="T"/>。</summary>
public sealed class ReflectionJsonConverter<T> : JsonConverter<T>
{
    /// <summary>
    /// The outer options are not forwarded, so naming policies, custom converters or a
    /// source-generated context given to the outer call do not apply inside the RfidSettings value.
    /// </summary>
    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => JsonSerializer.Deserialize<T>(ref reader);
    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => JsonSerializer.Serialize(writer, value);
}

public sealed class GuideDto
{
    public double PositionMm { get; set; }
    public bool IsVertical { get; set; }
}

public sealed class ElementDto
{
    /// <summary>
    /// Defaults to an empty string rather than null when the JSON has no Kind.
    /// </summary>
    public string Kind { get; set; } = "";
    public string? Name { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    public int ZIndex { get; set; }
    public bool IsLocked { get; set; }
    /// <summary>
    /// Defaults to true, so elements stored without this property load as visible.
    /// </summary>
    public bool Visible { get; set; } = true;
    public string? BindingExpression { get; set; }
    /// <summary>绑定的脚本正文；null / 空 = 此绑定非脚本。</summary>
    public string? Script { get; set; }
    /// <summary>
    /// Stored as a plain integer; any mapping to an enum happens outside this DTO.
    /// </summary>
    public int EmptyValueBehavior { get; set; }
    public string? EmptyPlaceholder { get; set; }

    public string? Text { get; set; }
    public double FontSize { get; set; }
    public string? FontFamily { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public string? Foreground { get; set; }
    public string? BorderColor { get; set; }
    public string? FillColor { get; set; }
    public bool FillEnabled { get; set; }
    public double BorderThickness { get; set; }
    public double LineHeight { get; set; }
    public double LetterSpacing { get; set; }
    public double Padding { get; set; }

    /// <summary>
    /// 四边各自的内边距；<c>null</c> 表示沿用 <see cref="Padding"/> 这个统一值。
    /// </summary>
    public double? PaddingTop { get; set; }
    /// <summary>
    /// Each side is independent; a null side falls back to Padding, as documented on PaddingTop.
    /// </summary>
    public double? PaddingBottom { get; set; }
    public double? PaddingLeft { get; set; }
    public double? PaddingRight { get; set; }
    public int TextAlignment { get; set; }
    public int TextVerticalAlignment { get; set; }
    public int TextWrapping { get; set; }
    public string? Value { get; set; }
    public string? Symbology { get; set; }
    public bool ShowText { get; set; }
    public string? BarColor { get; set; }
    public bool TextAtTop { get; set; }
    public string? QrErrorCorrection { get; set; }
    public bool IsGs1 { get; set; }

    /// <summary>
    /// 条码模块宽度与条码高度（mm），可为 null。
    /// </summary>
    public System.Nullable<double> ModuleWidthMm { get; set; }
    public System.Nullable<double> BarcodeHeightMm { get; set; }
    /// <summary>条形码数字行单独字体。</summary>
    public string? TextFontFamily { get; set; }
    /// <summary>
    /// A value of 0 is what loads when the property is absent.
    /// </summary>
    public double TextFontSize { get; set; }

    /// <summary>
    /// 数字行独立对齐，可为 null。
    /// </summary>
    public int? BarcodeTextAlignment { get; set; }

    public int Shape { get; set; }
    public string? Fill { get; set; }
    public string? Border { get; set; }
    public string? LineColor { get; set; }
    public double Thickness { get; set; }
    public int LineStyle { get; set; }

    public string? IconId { get; set; }
    public string? IconColor { get; set; }
    public double IconLineWeight { get; set; }

    public string? RegionColor { get; set; }

    public SerialConfigDto? Config { get; set; }
    public SerialConfigDto? IncrementConfig { get; set; }
    public bool IsIncrementing { get; set; }
    public string? PreviewValue { get; set; }

    public string? SourcePath { get; set; }
    public string? ImageData { get; set; }

    public int Rows { get; set; }
    public int Columns { get; set; }
    /// <summary>
    /// The list length is not tied to Rows here; any consistency check is left to the consumer.
    /// </summary>
    public List<double>? RowHeightsMm { get; set; }
    public List<TableCellDto>? Cells { get; set; }
    public BorderDto? BorderStyle { get; set; }
}
