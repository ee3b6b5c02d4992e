/*
 * Turns pasted text or an .xlsx stream into one table shape: a list of field names plus one string
 * dictionary per record. Parse strips leading marks and whitespace, then DetectFormat uses the
 * first character and the first line to route the text to ParseJson or ParseDelimited.
 * ParseXlsxSheets instead gets rows from XlsxTableReader, which unzips the workbook and resolves
 * shared strings. Every path builds its field list with MakeHeader or CollectFields and finishes
 * with AlignRecords, so each record holds one entry per field. Parse errors come back as a Result
 * with Success false and a message, but ParseXlsxSheets does not catch anything the archive or XML
 * reading throws.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace BelreLia.Core.DataSource;

/// <summary>
/// 把「贴进来的文本」解析成变量数据：JSON / CSV / Tab 分隔（含从表格粘贴而来的 TSV）/ 多 Sheet Excel。
///
/// 这是纯解析层 —— 不依赖 Avalonia，可被 UI 与单元测试复用。
///
/// 统一出来的数据形状：<see cref="Result.Records"/> = 若干「字段名 → 字符串值」字典
/// （一条 = 一张标签），<see cref="Result.Fields"/> = 合集字段名（按首次出现顺序）。
///
/// JSON 额外会把嵌套对象/数组「拍平」成点号路径（<c>order.customer.name</c>、<c>items[0]</c>），
/// 这样一个标签只有一个框也能用上整份 JSON。
///
/// 注：CSV/TSV 不做「首行是注释」的语义推断。CSV 里偶尔会有 <c>#</c> 行，
/// 但把第一行悄悄吃掉容易丢数据；这里把第一行一律当表头。
/// </summary>
public static class VariableTextParser
{
    /// <summary>标量文本（不是 JSON / CSV）绑到字段上时用的名称。</summary>
    public const string ScalarFieldName = "Value";

    /// <summary>解析粘贴板文本。会先判别它到底是 JSON 还是表格文本。</summary>
    public static Result Parse(string? text)
    {
        // Strip runs first so a BOM or zero-width space cannot hide a leading '{'. Empty input is
        // labelled Csv because no format could be detected.
        var payload = Strip(text);
        if (payload.Length == 0)
        {
            return Result.Fail("内容是空的，先粘贴一段 JSON / CSV 或选择文件。", VariableTextFormat.Csv);
        }

        // Anything not detected as JSON or TSV is parsed as comma text. A single plain word
        // therefore becomes a one-row CSV, which then fails for having no data rows.
        return DetectFormat(payload) switch
        {
            VariableTextFormat.Json => ParseJson(payload),
            VariableTextFormat.Tsv => ParseDelimited(payload, '\t'),
            _ => ParseDelimited(payload, ','),
        };
    }

    /// <summary>判断一段文本像 JSON、像 Tab 表格，还是像逗号表格。</summary>
    public static VariableTextFormat DetectFormat(string? text)
    {
        var payload = Strip(text);
        // The first non-blank character alone decides this. Text starting with '{' or '[' goes to
        // ParseJson even if it is invalid, and ParseJson then reports the JSON error.
        if (payload.Length > 0 && (payload[0] == '{' || payload[0] == '['))
        {
            return VariableTextFormat.Json;
        }

        // 首行没有 Tab 就按逗号表格走。
        var firstLine = (payload.Length == 0 ? "" : payload.Split('\n')[0]);
        return firstLine.Contains('\t') ? VariableTextFormat.Tsv : VariableTextFormat.Csv;
    }

    public static Result ParseJson(string? text)
    {
        var payload = Strip(text);
        if (payload.Length == 0)
        {
            return Result.Fail("JSON 是空的。", VariableTextFormat.Json);
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(payload, new JsonDocumentOptions
            {
                // 跳过注释、允许尾随逗号，手写的 JSON 不至于卡在这些细节上。
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
        }
        catch (JsonException exception)
        {
            return Result.Fail("JSON 格式有误：" + exception.Message, VariableTextFormat.Json);
        }

        // The document is disposed when this block ends. Flatten copies every value out as a
        // string before then, so the Result keeps no JsonElement.
        using (document)
        {
            var rawRecords = new List<Dictionary<string, string>>();
            var root = document.RootElement;

            switch (root.ValueKind)
            {
                // A top-level object is exactly one record, which means one label.
                case JsonValueKind.Object:
                    rawRecords.Add(FlattenRecord(root));
                    break;

                case JsonValueKind.Array:
                    // Each array item becomes one record. An item that is itself an array is
                    // flattened with bare index keys such as [0] and [1].
                    foreach (var item in root.EnumerateArray())
                    {
                        // 数组里混着散的根元素时（也就是标量数组），压成一条 { Value: … }，而不是丢掉。
                        if (item.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                        {
                            rawRecords.Add(FlattenRecord(item));
                        }
                        else
                        {
                            // A scalar item goes to Flatten with an empty prefix, so Key stores it
                            // under Value. For example, [1, "a"] gives two records: Value=1 and
                            // Value=a.
                            var single = new Dictionary<string, string>(StringComparer.Ordinal);
                            Flatten(item, string.Empty, single);
                            rawRecords.Add(single);
                        }
                    }

                    // This is checked only after the loop, so it fails for [] alone. An empty
                    // object inside the array still counts, because FlattenRecord gives it a Value
                    // entry.
                    if (rawRecords.Count == 0)
                    {
                        return Result.Fail("JSON 数组里没有任何元素。", VariableTextFormat.Json);
                    }

                    break;

                default:
                    return Result.Fail("JSON 的顶层要是一个对象（单条）或对象数组（多条）。", VariableTextFormat.Json);
            }

            // Fields come from all records in first-seen order. For example, [{a:1},{a:2,b:3}]
            // gives fields a, b, and AlignRecords fills the first record's b with "".
            var fields = CollectFields(rawRecords);
            if (fields.Count == 0)
            {
                return Result.Fail("这段 JSON 里没有可用的字段。", VariableTextFormat.Json);
            }

            return new Result
            {
                Success = true,
                Format = VariableTextFormat.Json,
                Fields = fields,
                Records = AlignRecords(rawRecords, fields),
            };
        }
    }

    /// <summary>
    /// 把一个 JSON 元素拍平成「字段名 → 字符串值」的字典。
    /// 对象键用点号连接（<c>a.b.c</c>），数组用下标（<c>items[0]</c>）。
    /// 拍平后一个字段都没有时补一个空的 <see cref="ScalarFieldName"/>。
    /// </summary>
    static Dictionary<string, string> FlattenRecord(JsonElement element)
    {
        // Ordinal comparison keeps Name and name as two separate fields.
        var into = new Dictionary<string, string>(StringComparer.Ordinal);
        Flatten(element, string.Empty, into);

        // 一个根本就没有值的对象压成一个空串字段，标签上能有名字即可。
        if (into.Count == 0)
        {
            into[ScalarFieldName] = string.Empty;
        }
        return into;
    }

    static void Flatten(JsonElement element, string prefix, Dictionary<string, string> into)
    {
        // Join adds a dot only between segments, so top-level keys stay bare; {a:{b:1}} gives the
        // key a.b.
        static string Join(string prefix, string name)
            => prefix.Length == 0 ? name : prefix + "." + name;
        // An empty path means a scalar at the root, which is stored under ScalarFieldName.
        static string Key(string prefix) => prefix.Length == 0 ? ScalarFieldName : prefix;

        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    // Values are written with the indexer. If a literal key "a.b" and a nested a →
                    // b produce the same path, the one met later wins.
                    Flatten(property.Value, Join(prefix, property.Name), into);
                }
                break;

            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    // Indexes attach without a dot: items[0].name for objects in an array, and
                    // m[0][1] for nested arrays.
                    var itemPrefix = prefix.Length == 0 ? $"[{index}]" : $"{prefix}[{index}]";
                    Flatten(item, itemPrefix, into);
                    index++;
                }
                break;

            case JsonValueKind.String:
                into[Key(prefix)] = element.GetString() ?? string.Empty;
                break;

            case JsonValueKind.Number:
                // Numbers keep their source text, so 1.50 stays "1.50" and large integers are not
                // rounded through a double.
                into[Key(prefix)] = element.GetRawText();
                break;

            case JsonValueKind.True:
                into[Key(prefix)] = "true";
                break;

            case JsonValueKind.False:
                into[Key(prefix)] = "false";
                break;

            case JsonValueKind.Null:
            case JsonValueKind.Undefined:
                // A null keeps its key as an empty string, so the field still appears in Fields.
                into[Key(prefix)] = string.Empty;
                break;

            default:
                into[Key(prefix)] = element.GetRawText();
                break;
        }
    }

    /// <summary>按分隔符解析一段以第一行为表头、其余每行是一条记录的文本。</summary>
    public static Result ParseDelimited(string? text, char delimiter)
    {
        var payload = Strip(text);
        // Only the delimiter sets the reported format; any character other than Tab is labelled
        // Csv.
        var format = delimiter == '\t' ? VariableTextFormat.Tsv : VariableTextFormat.Csv;
        if (payload.Length == 0)
        {
            return Result.Fail("内容是空的。", format);
        }

        // Rows are split before any filtering, so a newline inside quotes stays inside its cell.
        var rows = SplitRows(payload, delimiter);
        // Rows whose cells are all whitespace, such as a blank line or a line of bare commas, are
        // dropped before the header is chosen.
        rows = rows.Where(row => row.Any(cell => cell.Trim().Length > 0)).ToList();
        if (rows.Count == 0)
        {
            return Result.Fail("里面没有任何内容。", format);
        }

        if (rows.Count == 1)
        {
            return Result.Fail("只有一行变量名，没有数据行（首行是变量名，其余行是记录）。", format);
        }

        var fields = MakeHeader(rows[0]);
        if (fields.Count == 0)
        {
            return Result.Fail("首行没有可用的变量名。", format);
        }

        var records = new List<Dictionary<string, string>>();
        foreach (var cells in rows.Skip(1))
        {
            var record = new Dictionary<string, string>(StringComparer.Ordinal);
            // Cells match header names by position, and values are trimmed. Extra cells are
            // ignored and missing ones become empty; header a,b with the row 1 gives {a:1,b:""}.
            for (var i = 0; i < fields.Count; i++)
            {
                record[fields[i]] = i < cells.Count ? cells[i].Trim() : string.Empty;
            }
            records.Add(record);
        }

        return new Result
        {
            Success = true,
            Format = format,
            Fields = fields,
            Records = AlignRecords(records, fields),
        };
    }

    /// <summary>
    /// 让每条记录都往合集字段上对齐：缺的字段补成空串，不在合集字段里的键不保留。
    /// </summary>
    static List<Dictionary<string, string>> AlignRecords(
        List<Dictionary<string, string>> records, List<string> fields)
    {
        var aligned = new List<Dictionary<string, string>>(records.Count);
        foreach (var record in records)
        {
            // A new dictionary is built for each record from the field list. Keys outside fields
            // are not copied, and absent ones become "".
            var row = new Dictionary<string, string>(fields.Count, StringComparer.Ordinal);
            foreach (var field in fields)
            {
                row[field] = record.TryGetValue(field, out var value) ? value : string.Empty;
            }
            aligned.Add(row);
        }

        return aligned;
    }

    /// <summary>表头去空白 + 为空列补上 <c>列N</c>，并保证名字不重复。</summary>
    static List<string> MakeHeader(List<string> raw)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        for (var i = 0; i < raw.Count; i++)
        {
            var name = raw[i].Trim();
            if (name.Length == 0)
            {
                // A blank header cell gets a 1-based column name, so an empty third header becomes
                // 列3.
                name = $"列{i + 1}";
            }

            // A duplicate name tries _2, _3, and so on until one is unused, and that new name is
            // recorded too. Headers a,a,a_2 therefore become a, a_2, a_2_2.
            if (!seen.Add(name))
            {
                var suffix = 2;
                var candidate = $"{name}_{suffix}";
                while (!seen.Add(candidate))
                {
                    candidate = $"{name}_{++suffix}";
                }
                name = candidate;
            }

            result.Add(name);
        }

        return result;
    }

    /// <summary>
    /// 按定界符切行，支持双引号（含 <c>""</c> 转义与引号里的换行）。
    /// </summary>
    static List<List<string>> SplitRows(string text, char delimiter)
    {
        var rows = new List<List<string>>();
        var current = new List<string>();
        var field = new StringBuilder();
        var quoted = false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];

            if (quoted)
            {
                // Inside quotes, a doubled quote emits one literal quote and skips the second. Any
                // other quote closes the section, and later characters still append to the same
                // field, so "a"b reads as ab.
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else
                {
                    // Delimiters and line breaks inside quotes are kept as text, which lets one
                    // cell span several lines.
                    field.Append(c);
                }

                continue;
            }

            // 字段开头的引号才算数 —— 否则一个带引号的名字会吞掉后面所有行。
            if (c == '"' && field.ToString().Trim().Length == 0)
            {
                quoted = true;
                field.Clear();
                continue;
            }

            if (c == delimiter)
            {
                current.Add(field.ToString());
                field.Clear();
                continue;
            }

            // CR, LF or a CRLF pair each end one row. A CRLF pair is consumed together, so it does
            // not create an extra empty row.
            if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                current.Add(field.ToString());
                field.Clear();
                rows.Add(current);
                current = [];
                continue;
            }

            field.Append(c);
        }

        // The last field and row are flushed here, so text without a final newline keeps its last
        // row.
        current.Add(field.ToString());
        rows.Add(current);

        return rows;
    }

    /// <summary>
    /// 解析 .xlsx：只有「行 × 每个单元格文本」这一件事，不管公式/样式/数字格式。
    /// 标签场景里值都是当纯文本用的，按 unformatted value 读就够了。
    /// </summary>
    /// <returns>每张工作表一个结果 —— 上传方把它们合成一组数据源、一张一张生成标签。</returns>
    public static List<Result> ParseXlsxSheets(Stream content)
    {
        var results = new List<Result>();
        foreach (var sheet in XlsxTableReader.Read(content))
        {
            var rows = sheet.Rows.Where(row => row.Any(cell => cell.Trim().Length > 0)).ToList();
            if (rows.Count < 2)
            {
                // 没有表头 + 至少一行数据的工作表不出标签。
                continue;
            }

            // The first non-blank row is the header, with the same blank-name and duplicate rules
            // as pasted text.
            var fields = MakeHeader(rows[0]);
            if (fields.Count == 0)
            {
                continue;
            }

            var records = new List<Dictionary<string, string>>();
            foreach (var cells in rows.Skip(1))
            {
                var record = new Dictionary<string, string>(StringComparer.Ordinal);
                for (var i = 0; i < fields.Count; i++)
                {
                    record[fields[i]] = i < cells.Count ? cells[i].Trim() : string.Empty;
                }
                records.Add(record);
            }

            // Sheets that fail these checks are skipped without any Fail result. The returned list
            // can therefore be shorter than the sheet count, or empty.
            results.Add(new Result
            {
                Success = true,
                Format = VariableTextFormat.Excel,
                Fields = fields,
                Records = AlignRecords(records, fields),
            });
        }

        return results;
    }

    /// <summary>合集字段名：按首次出现顺序去重。</summary>
    public static List<string> CollectFields(IEnumerable<Dictionary<string, string>> records)
    {
        // Fields are deduplicated ordinally, so keys differing only in case stay separate.
        var fields = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var record in records)
        {
            foreach (var key in record.Keys)
            {
                if (seen.Add(key))
                {
                    fields.Add(key);
                }
            }
        }

        return fields;
    }

    /// <summary>
    /// Only U+FEFF and U+200B at the very start are removed. Trim then removes ordinary whitespace
    /// at both ends, so a mark that comes after leading spaces survives.
    /// </summary>
    static string Strip(string? text)
        => (text ?? string.Empty).TrimStart('\uFEFF', '\u200B').Trim();

    public sealed class Result
    {
        public bool Success { get; init; }

        /// <summary>解析失败时给用户看的中文原因；<see cref="Success"/> 为真时恒为空。</summary>
        public string? Error { get; init; }

        public VariableTextFormat Format { get; init; }

        /// <summary>合集字段名，按首次出现顺序。</summary>
        public List<string> Fields { get; init; } = [];

        /// <summary>解析出的记录；每条都已对齐 <see cref="Fields"/>（缺的列补空串）。</summary>
        public List<Dictionary<string, string>> Records { get; init; } = [];

        /// <summary>给编辑器底部展示的格式名。</summary>
        public string FormatLabel => Format switch
        {
            VariableTextFormat.Json => "JSON",
            VariableTextFormat.Tsv => "表格文本（Tab 分隔）",
            VariableTextFormat.Excel => "Excel",
            _ => "CSV",
        };

        /// <summary>
        /// A failed Result keeps Fields and Records as empty lists and Success false.
        /// </summary>
        internal static Result Fail(string error, VariableTextFormat format = VariableTextFormat.Csv)
            => new() { Success = false, Error = error, Format = format };
    }
}

/// <summary>一张工作表解析出的行数据。</summary>
public sealed class XlsxSheet(int index, List<List<string>> rows)
{
    public int Index { get; } = index;

    /// <summary>
    /// The name is built from the 1-based file-order index, not from the sheet names stored in the
    /// workbook.
    /// </summary>
    public string Name => $"Sheet {Index}";

    public List<List<string>> Rows { get; } = rows;
}

/// <summary>
/// 极简 .xlsx 读取：直接读压缩包里的工作表 XML，只取每个单元格的文本。
/// </summary>
public static class XlsxTableReader
{
    /// <summary>
    /// SpreadsheetML elements must be qualified with this namespace, or Descendants and Element
    /// find nothing.
    /// </summary>
    static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>工作表的最大列数（XFD 列）。</summary>
    const int MaxColumnCount = 16384;

    /// <summary>按工作表文件名顺序读出所有工作表；整行都是空白的行不保留。</summary>
    public static List<XlsxSheet> Read(Stream content)
    {
        // A seekable stream is rewound and read from its start. A non-seekable one is read from
        // its current position.
        if (content.CanSeek)
        {
            content.Position = 0;
        }

        // leaveOpen keeps the caller's stream open after the archive is disposed; the caller still
        // owns it.
        using var archive = new ZipArchive(content, ZipArchiveMode.Read, leaveOpen: true);
        var sharedStrings = ReadSharedStrings(archive);
        // Sheets are all .xml entries under xl/worksheets/, ordered by path string rather than by
        // workbook order. Under that ordering, sheet10.xml comes before sheet2.xml.
        var sheetEntries = archive.Entries
            .Where(entry => entry.FullName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase)
                && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .OrderBy(entry => entry.FullName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var sheets = new List<XlsxSheet>();
        for (var i = 0; i < sheetEntries.Count; i++)
        {
            using var stream = sheetEntries[i].Open();
            var document = LoadXml(stream);
            var rows = new List<List<string>>();

            foreach (var row in document.Descendants(S + "row"))
            {
                var cells = new List<string>();
                foreach (var cell in row.Elements(S + "c"))
                {
                    // 跳过的列（稀疏存储）补空串，让列号对得上。
                    var column = GetColumnIndex(cell.Attribute("r")?.Value);
                    while (column > 0 && cells.Count < column - 1)
                    {
                        cells.Add(string.Empty);
                    }

                    cells.Add(ReadCellValue(cell, sharedStrings));
                }

                // Rows that are entirely blank are dropped here, so the list positions no longer
                // match the sheet's row numbers.
                if (cells.Any(cell => !string.IsNullOrWhiteSpace(cell)))
                {
                    rows.Add(cells);
                }
            }

            sheets.Add(new XlsxSheet(i + 1, rows));
        }

        return sheets;
    }

    static List<string> ReadSharedStrings(ZipArchive archive)
    {
        var strings = new List<string>();
        // When this part is absent the list stays empty, and every t="s" cell then reads as an
        // empty string.
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry == null)
        {
            return strings;
        }

        using var stream = entry.Open();
        foreach (var item in LoadXml(stream).Descendants(S + "si"))
        {
            // A rich-text item splits its text over several t runs, which are joined together.
            // Runs under rPh (phonetic hints) are left out, so only the displayed text is kept.
            strings.Add(string.Concat(item.Descendants(S + "t")
                .Where(t => t.Parent?.Name != S + "rPh")
                .Select(t => t.Value)));
        }

        return strings;
    }

    static string ReadCellValue(XElement cell, List<string> sharedStrings)
    {
        switch (cell.Attribute("t")?.Value)
        {
            case "s":
                var raw = cell.Element(S + "v")?.Value;
                // The stored value is an index into the shared strings. A non-numeric or
                // out-of-range index yields empty text instead of throwing.
                return int.TryParse(raw, out var index) && index >= 0 && index < sharedStrings.Count
                    ? sharedStrings[index]
                    : string.Empty;

            case "inlineStr":
                return string.Concat(cell.Descendants(S + "t").Where(t => t.Parent?.Name != S + "rPh").Select(t => t.Value));

            case "b":
                // Booleans are stored as 1 or 0 and are returned as the text TRUE or FALSE.
                return cell.Element(S + "v")?.Value == "1" ? "TRUE" : "FALSE";

            default:
                // Numbers, dates and formula results come back as their raw stored text, so a date
                // appears as its serial number rather than formatted.
                return cell.Element(S + "v")?.Value ?? string.Empty;
        }
    }

    /// <summary>把 <c>C12</c> 这样的单元格引用换成从 1 开始的列号；没有引用或列号超出工作表上限时返回 0。</summary>
    static int GetColumnIndex(string? cellReference)
    {
        if (string.IsNullOrEmpty(cellReference))
        {
            return 0;
        }

        // The leading letters are read in base 26 with A=1, and the first non-letter ends the
        // scan. For example, AB12 gives 1×26+2 = 28.
        var index = 0;
        foreach (var c in cellReference)
        {
            if (!char.IsLetter(c))
            {
                break;
            }

            var letter = char.ToUpperInvariant(c);
            // char.IsLetter also accepts non-Latin letters; this range check rejects them with 0.
            if (letter < 'A' || letter > 'Z')
            {
                return 0;
            }

            index = index * 26 + (letter - 'A' + 1);
            // Going past the XFD column returns 0. This also stops a long run of letters from
            // overflowing the running value.
            if (index > MaxColumnCount)
            {
                return 0;
            }
        }

        return index;
    }

    static XDocument LoadXml(Stream stream)
    {
        // With DtdProcessing.Prohibit, a part that declares a DTD throws instead of being
        // processed.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            IgnoreWhitespace = true,
        });
        return XDocument.Load(reader);
    }
}
