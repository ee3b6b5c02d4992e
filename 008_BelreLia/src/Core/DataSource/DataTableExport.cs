/*
 * Turns an ordered field list and a list of row dictionaries into the bytes of an xlsx, CSV or
 * tab-separated text file. Every format writes a header row of the field names, then one row per
 * record in field order, with an empty value for any key a record lacks. Xlsx builds five small
 * XML parts and zips them in memory. The sheet holds every value as an inline string, so the
 * package has no shared-strings or styles part. CSV and text share the same header-then-rows loop
 * with CRLF line ends and a UTF-8 BOM in front.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace BelreLia.Core.DataSource;

/// <summary>
/// Writes a user data source — an ordered field list plus a row collection
/// of dictionaries — to a table file. Xlsx is emitted by hand (the workbook is
/// a few small XML parts in a ZIP), so no spreadsheet library is needed.
/// </summary>
public static class DataTableExport
{
    /// <summary>
    /// S is the namespace for the workbook and sheet elements, R for the relationship id on the
    /// sheet entry, CT for the content-types part, and PR for the two relationships parts.
    /// </summary>
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace CT = "http://schemas.openxmlformats.org/package/2006/content-types";
    private static readonly XNamespace PR = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static byte[] Xlsx(IReadOnlyList<string> fields, IReadOnlyList<IReadOnlyDictionary<string, string>> records, string sheetName = "标签数据")
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposal finishes
        // the ZIP, so ToArray must come after this block ends or the bytes would be incomplete.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteXml(zip, "[Content_Types].xml", BuildContentTypes());
            WriteXml(zip, "_rels/.rels", BuildRootRels());
            // The sheet name is cleaned before it goes into the workbook part.
            WriteXml(zip, "xl/workbook.xml", BuildWorkbook(SanitizeSheetName(sheetName)));
            WriteXml(zip, "xl/_rels/workbook.xml.rels", BuildWorkbookRels());
            WriteXml(zip, "xl/worksheets/sheet1.xml", BuildSheet(fields, records));
        }
        return ms.ToArray();
    }

    /// <summary>RFC-4180-ish CSV — comma + CRLF, fields quoted only when needed
    /// (comma/quote/newline), embedded quotes doubled — prefixed with a UTF-8 BOM
    /// so Excel auto-detects the encoding and CJK text survives.</summary>
    public static byte[] Csv(IReadOnlyList<string> fields, IReadOnlyList<IReadOnlyDictionary<string, string>> records)
    {
        var sb = new StringBuilder();
        for (int c = 0; c < fields.Count; c++)
        {
            if (c > 0) sb.Append(',');
            sb.Append(EscapeCsv(fields[c]));
        }

        sb.Append("\r\n");
        foreach (var rec in records)
        {
            for (int c = 0; c < fields.Count; c++)
            {
                if (c > 0) sb.Append(',');
                // A missing key leaves v null, and EscapeCsv turns that into an empty field, so
                // the column count stays fixed.
                rec.TryGetValue(fields[c], out var v);
                sb.Append(EscapeCsv(v));
            }

            sb.Append("\r\n");
        }
        // The preamble is copied first, then the encoded body directly after it, into one array.
        var bom = Encoding.UTF8.GetPreamble();
        var body = Encoding.UTF8.GetBytes(sb.ToString());
        var csv = new byte[bom.Length + body.Length];
        bom.CopyTo(csv, 0);
        body.CopyTo(csv, bom.Length);
        return csv;
    }

    /// <summary>Plain text — tab-separated with CRLF, prefixed with a UTF-8 BOM.
    /// Tabs embedded in a value are left as-is; the format has no quoting
    /// mechanism to escape them with.</summary>
    public static byte[] Txt(IReadOnlyList<string> fields, IReadOnlyList<IReadOnlyDictionary<string, string>> records)
    {
        var sb = new StringBuilder();
        for (int c = 0; c < fields.Count; c++)
        {
            if (c > 0) sb.Append('\t');
            sb.Append(fields[c]);
        }

        sb.Append("\r\n");
        foreach (var rec in records)
        {
            for (int c = 0; c < fields.Count; c++)
            {
                if (c > 0) sb.Append('\t');
                rec.TryGetValue(fields[c], out var v);
                // When the key is missing, v is null and Append adds nothing, leaving an empty
                // column between the tabs.
                sb.Append(v);
            }

            sb.Append("\r\n");
        }
        var bom = Encoding.UTF8.GetPreamble();
        var body = Encoding.UTF8.GetBytes(sb.ToString());
        var txt = new byte[bom.Length + body.Length];
        bom.CopyTo(txt, 0);
        body.CopyTo(txt, bom.Length);
        return txt;
    }

    private static XDocument BuildContentTypes() => new(
        new XElement(CT + "Types",
            new XElement(CT + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(CT + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            new XElement(CT + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
            new XElement(CT + "Override", new XAttribute("PartName", "/xl/worksheets/sheet1.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"))));

    private static XDocument BuildRootRels() => new(
        new XElement(PR + "Relationships",
            new XElement(PR + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"), new XAttribute("Target", "xl/workbook.xml"))));

    private static XDocument BuildWorkbook(string sheetName) => new(
        new XElement(S + "workbook",
            new XAttribute(XNamespace.Xmlns + "r", R),
            new XElement(S + "sheets",
                new XElement(S + "sheet", new XAttribute("name", sheetName), new XAttribute("sheetId", "1"), new XAttribute(R + "id", "rId1")))));

    private static XDocument BuildWorkbookRels() => new(
        new XElement(PR + "Relationships",
            new XElement(PR + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"), new XAttribute("Target", "worksheets/sheet1.xml"))));

    private static XDocument BuildSheet(IReadOnlyList<string> fields, IReadOnlyList<IReadOnlyDictionary<string, string>> records)
    {
        // Row 1 is the header, built by passing null values so BuildRow writes the field names.
        // Records follow from row 2, so record k lands in row k + 2.
        var rows = new List<XElement> { BuildRow(1, fields, null) };   // header
        int r = 2;
        foreach (var rec in records) rows.Add(BuildRow(r++, fields, rec));

        return new XDocument(new XElement(S + "worksheet", new XElement(S + "sheetData", rows)));
    }

    private static XElement BuildRow(int rowNumber, IReadOnlyList<string> fields, IReadOnlyDictionary<string, string>? values)
    {
        var cells = new List<XElement>();
        for (int c = 0; c < fields.Count; c++)
        {
            // A null dictionary selects the header text. Otherwise a missing key becomes an empty
            // string.
            var v = values is null ? fields[c] : (values.TryGetValue(fields[c], out var x) ? x : "");
            // The cell reference joins the column letters and the row number; for example, index
            // 27 in row 3 gives "AB3". The inlineStr type keeps the text inside the cell itself.
            cells.Add(new XElement(S + "c", new XAttribute("r", ColumnName(c) + rowNumber), new XAttribute("t", "inlineStr"),
                new XElement(S + "is", new XElement(S + "t", v ?? ""))));
        }

        return new XElement(S + "row", new XAttribute("r", rowNumber), cells);
    }

    /// <summary>0-based column index → A, B, …, Z, AA ….</summary>
    private static string ColumnName(int index)
    {
        string name = "";
        // This is bijective base 26, so there is no zero digit. For index 26, n = 27 gives rem 0,
        // which is 'A'. The loop then moves to n = 1, which gives another 'A', so the result is
        // "AA". For index 25, n = 26 gives 'Z' and the loop then stops.
        for (int n = index + 1; n > 0; n = (n - 1) / 26)
        {
            int rem = (n - 1) % 26;
            char ch = (char)('A' + rem);
            name = ch + name;
        }
        return name;
    }

    private static void WriteXml(ZipArchive archive, string path, XDocument document)
    {
        // Each XDocument becomes one ZIP entry.
        var entry = archive.CreateEntry(path, CompressionLevel.Fastest);
        using var stream = entry.Open();
        // The UTF-8 encoding is created without a BOM, so no preamble is written before any XML
        // part.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        document.Save(writer);
    }

    private static string SanitizeSheetName(string name)
    {
        var invalid = new System.Text.StringBuilder();
        var trimmed = name.Trim();
        foreach (var ch in trimmed)
        {
            // The characters Excel rejects in sheet names each become an underscore, so the name
            // keeps its length.
            if (ch is '*' or '/' or ':' or '?' or '[' or '\\' or ']') invalid.Append('_');
            else invalid.Append(ch);
        }

        var result = invalid.ToString();
        // Excel caps sheet names at 31 characters, so longer names are cut after the replacement
        // step.
        if (result.Length > 31) result = result[..31];
        // If the name is blank or all whitespace, it is empty after trimming and falls back to the
        // default sheet name.
        return result.Length == 0 ? "标签数据" : result;
    }

    /// <summary>RFC-4180 field escaping: a value containing a comma, double quote
    /// or line break is wrapped in quotes with internal quotes doubled.</summary>
    private static string EscapeCsv(string? value)
    {
        var v = value ?? "";
        // A value is quoted only when it contains a comma, a double quote, CR or LF. For example,
        // a"b,c is written as "a""b,c".
        if (v.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return v;
        return "\"" + v.Replace("\"", "\"\"") + "\"";
    }
}
