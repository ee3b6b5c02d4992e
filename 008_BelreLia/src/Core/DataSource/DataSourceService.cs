using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.Core.DataSource;

/// <summary>
/// 记录集里的一个单元格：绑定行的一列值 + 此刻的编辑态（仿原生表格的直接双击编辑）。
/// </summary>
public partial class RecordCellItem(RecordRowItem row, DataSourceField field) : ObservableObject
{
    public RecordRowItem Row { get; } = row;
    public DataSourceField Field { get; } = field;

    /// <summary>是否可见。</summary>
    [ObservableProperty] private bool _isVisible = true;

    public string FieldName => Field.Name;

    /// <summary>只读展示值：取自 Row.GetValue(FieldName)。绑定 TextBlock 用它。</summary>
    public string Value => Row.GetValue(Field.Name);

    [ObservableProperty]
    private bool _isEditing;

    /// <summary>编辑缓冲区——编辑过程中改它，提交时才落库，Esc 不动 Row.Values。</summary>
    [ObservableProperty]
    private string _draft = "";

    /// <summary>"查看态"：把 IsEditing 取反，XAML 绑定两条互斥容器（TextBlock 展示 / TextBox 编辑）切换。</summary>
    public bool IsViewing => !IsEditing;

    /// <summary>
    /// IsViewing is derived from IsEditing, so every IsEditing change must also raise IsViewing, or
    /// the two XAML containers fall out of step.
    /// </summary>
    partial void OnIsEditingChanged(bool value) => OnPropertyChanged(nameof(IsViewing));

    /// <summary>双击进入：把最新值拷到 Draft，再翻 IsEditing（顺序保证 XAML 绑定 Draft 的瞬间 Draft 已是正确值）。</summary>
    public void BeginEdit()
    {
        Draft = Value;
        IsEditing = true;
    }

    /// <summary>Esc 撤销：只翻回 IsEditing，不动 Value（=不动 Row.Values）。</summary>
    public void CancelEdit()
    {
        // Edit mode is left first, then Draft is reset to Value, so the typed text is discarded
        // and Row.Values stays untouched; BeginEdit copies Value again anyway.
        IsEditing = false;
        Draft = Value;
    }

    /// <summary>
    /// 提交后调一次：通知 "Value 变了"。
    /// <para>
    /// Value 是计算属性，不会自动发变更通知——必须手工 OnPropertyChanged。
    /// </para>
    /// </summary>
    public void NotifyValueChanged() => OnPropertyChanged(nameof(Value));
}

/// <summary>
/// Converts a <see cref="DataSourceDefinition"/> to and from its wire DTO.
/// </summary>
public static class DataSourceSnapshot
{
    /// <summary>
    /// sampleOnly trades completeness for size: true ships at most the active record, false ships
    /// every record plus the unclamped index. Field values are shipped in both modes.
    /// </summary>
    public static Persistence.DataSourceDto ToDto(DataSourceDefinition ds, bool sampleOnly)
    {
        var dto = new Persistence.DataSourceDto
        {
            Name = ds.Name,
            Type = DataSourceTypeKeys.ToKey(ds.Type),
            IntegrationId = ds.IntegrationId?.ToString(),
            IntegrationName = ds.IntegrationName,
        };

        // Choose the active record index — sample-off mode walks all records,
        // sample-on mode only ships the current one. Out-of-range clamps into range.
        int activeIndex = ds.Records.Count == 0
            ? -1
            : Math.Clamp(ds.CurrentRecordIndex, 0, ds.Records.Count - 1);

        // This is null when there are no records, which sends every field to its CurrentValue
        // fallback.
        var fieldValuesAt = activeIndex >= 0 ? ds.Records[activeIndex] : null;

        foreach (var f in ds.Fields)
        {
            // Prefer the active record's value; fall back to the field's
            // CurrentValue when there is no record or no such key.
            string value = fieldValuesAt != null && fieldValuesAt.TryGetValue(f.Name, out var v)
                ? v
                : f.CurrentValue;
            dto.Fields.Add(new Persistence.DataSourceFieldDto { Name = f.Name, Value = value });
        }

        if (sampleOnly)
        {
            // Only ship the active record — minimal payload, lossy by design.
            if (fieldValuesAt != null)
            {
                // The record is copied into a new ordinal dictionary, so the DTO never holds the
                // live record. With no records, Records and CurrentRecordIndex keep the DTO's own
                // defaults.
                dto.Records = new List<Dictionary<string, string>>
                {
                    new(fieldValuesAt, StringComparer.Ordinal),
                };
                // The single shipped record sits at position 0, whatever its index was in the
                // source.
                dto.CurrentRecordIndex = 0;
            }
        }
        else
        {
            dto.Records = ds.Records
                .Select(r => new Dictionary<string, string>(r, StringComparer.Ordinal))
                .ToList();
            // The index is shipped unclamped; FromDto clamps it.
            dto.CurrentRecordIndex = ds.CurrentRecordIndex;
        }

        return dto;
    }

    /// <summary>
    /// Rebuild a transient <see cref="DataSourceDefinition"/> from a wire DTO.
    /// <paramref name="sampleOnly"/> = true (default) collapses records to
    /// `[currentRecord]`.
    /// </summary>
    public static DataSourceDefinition FromDto(Persistence.DataSourceDto dto, bool sampleOnly = true)
    {
        var ds = new DataSourceDefinition
        {
            Name = string.IsNullOrWhiteSpace(dto.Name) ? "数据源" : dto.Name,
            Type = DataSourceTypeKeys.FromKey(dto.Type),
            IntegrationName = dto.IntegrationName,
            IsSampleOnly = sampleOnly,
        };
        if (Guid.TryParse(dto.IntegrationId, out var iid)) ds.IntegrationId = iid;

        // Fields with blank names are dropped and null values become empty. This array fixes the
        // column set that Normalize pads every record to.
        var fields = (dto.Fields ?? new()).Where(f => !string.IsNullOrWhiteSpace(f.Name)).Select(f => (f.Name, f.Value ?? string.Empty)).ToArray();
        foreach (var (n, v) in fields)
            ds.Fields.Add(new DataSourceField { Name = n, CurrentValue = v });

        var records = dto.Records ?? new();
        if (records.Count > 0)
        {
            if (sampleOnly)
            {
                // A stale index is clamped: 7 over 3 records picks record 2, and −1 picks record
                // 0.
                int idx = Math.Clamp(dto.CurrentRecordIndex, 0, records.Count - 1);
                ds.Records.Add(Normalize(records[idx], fields));
            }
            else
            {
                foreach (var r in records) ds.Records.Add(Normalize(r, fields));
            }
        }
        else if (fields.Length > 0)
        {
            // A DTO with fields but no records still yields one record built from the field
            // values, so the rebuilt source has something to print.
            ds.Records.Add(fields.ToDictionary(f => f.Item1, f => f.Item2, StringComparer.Ordinal));
        }

        ds.TotalRecords = ds.Records.Count;
        // Sample mode holds only the active record at 0; full mode restores the DTO's index,
        // clamped to the records.
        ds.CurrentRecordIndex = sampleOnly ? 0 : Math.Clamp(dto.CurrentRecordIndex, 0, Math.Max(0, ds.Records.Count - 1));
        // Mirror active record's values into Field.CurrentValue.
        if (ds.Records.Count > 0)
        {
            var current = ds.Records[ds.CurrentRecordIndex];
            foreach (var f in ds.Fields)
                if (current.TryGetValue(f.Name, out var v)) f.CurrentValue = v;
        }
        ds.NotifySummaryChanged();
        return ds;
    }

    // Pad / fill a record dict so every declared field has a key — protects
    // downstream code paths that index records by field name.
    private static Dictionary<string, string> Normalize(IReadOnlyDictionary<string, string> record, IReadOnlyList<(string Name, string Value)> fields)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, _) in fields)
            result[name] = record.TryGetValue(name, out var v) ? v : string.Empty;
        return result;
    }
}

public class DataSourceService
{
    public ObservableCollection<DataSourceDefinition> DataSources { get; } = new();

    public DataSourceDefinition? ActiveDataSource { get; set; }

    /// <summary>
    /// Creates a sample-only source holding at most one record, built from the given field values,
    /// and makes it active.
    /// </summary>
    public DataSourceDefinition CreateBuiltIn(string name, params (string Field, string Value)[] fields)
    {
        var ds = new DataSourceDefinition { Name = name, Type = DataSourceType.BuiltIn, IsSampleOnly = true };
        string uniqueName = name;
        int suffix = 2;
        // Names compare ordinally. A taken "标签" becomes "标签（2）", then "标签（3）", using full-width
        // parentheses.
        while (DataSources.Any(d => d.Name == uniqueName)) { uniqueName = $"{name}（{suffix}）"; suffix++; }
        ds.Name = uniqueName;

        foreach (var (field, value) in fields)
        {
            ds.Fields.Add(new DataSourceField { Name = field, CurrentValue = value });
        }

        // With no fields, no record is added and TotalRecords keeps its default.
        if (ds.Fields.Count > 0)
        {
            var record = new Dictionary<string, string>();
            foreach (var f in ds.Fields)
                record[f.Name] = f.CurrentValue;
            ds.Records.Add(record);
            ds.TotalRecords = 1;
        }

        DataSources.Add(ds);
        ActiveDataSource = ds;
        return ds;
    }

    public DataSourceDefinition? LoadFromCsv(string name, string csvContent)
    {
        // Lines are split on '\n' and values on every comma; quotes get no special treatment.
        var lines = csvContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // A header line alone is not enough: at least one data line is required, otherwise null is
        // returned.
        if (lines.Length < 2) return null;

        var headers = lines[0].Split(',');
        // Trimming also removes the '\r' that CRLF input leaves on the last header.
        for (int i = 0; i < headers.Length; i++) headers[i] = headers[i].Trim();

        var ds = new DataSourceDefinition
        {
            Name = name,
            Type = DataSourceType.CsvFile,
            IsSampleOnly = false,
        };

        foreach (var header in headers)
        {
            ds.Fields.Add(new DataSourceField { Name = header });
        }

        for (int i = 1; i < lines.Length; i++)
        {
            var values = lines[i].Split(',');
            var record = new Dictionary<string, string>();
            for (int j = 0; j < headers.Length; j++)
            {
                // Short rows are padded with empty strings, and values past the last header are
                // dropped.
                record[headers[j]] = j < values.Length ? values[j].Trim() : "";
            }
            ds.Records.Add(record);
        }

        ds.TotalRecords = ds.Records.Count;
        // This loads the first record's values into each field's CurrentValue.
        if (ds.TotalRecords > 0)
            NavigateTo(ds, 0);

        DataSources.Add(ds);
        ActiveDataSource = ds;
        return ds;
    }

    public DataSourceDefinition? LoadFromCsvFile(string filePath)
    {
        try
        {
            // Any failure, from a missing file to a read error, comes back as null, the same as an
            // unusable CSV.
            var content = File.ReadAllText(filePath);
            var name = Path.GetFileNameWithoutExtension(filePath);
            return LoadFromCsv(name, content);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Ingest a normalized record set into the data-source pipeline,
    /// analogous to <see cref="LoadFromCsv"/> for local CSVs.
    /// Column order comes from <paramref name="fields"/>; each row dictionary
    /// supplies the values (missing keys read as empty). Optionally replaces a
    /// same-named source of the same type so re-syncs don't accumulate.
    /// </summary>
    public DataSourceDefinition CreateFromRecords(
        string name, DataSourceType type,
        IEnumerable<string> fields,
        IEnumerable<Dictionary<string, string>> records,
        Guid? integrationId = null, string? integrationName = null,
        bool activate = true, bool replaceExisting = true)
    {
        var ds = new DataSourceDefinition
        {
            Name = name,
            Type = type,
            IntegrationId = integrationId,
            IntegrationName = integrationName,
            IsSampleOnly = false,
        };

        // The field list is materialized once because it is walked again for every row.
        var fieldList = fields.ToList();
        foreach (var f in fieldList)
            ds.Fields.Add(new DataSourceField { Name = f });

        foreach (var row in records)
        {
            var record = new Dictionary<string, string>();
            foreach (var f in fieldList)
                record[f] = row.TryGetValue(f, out var v) ? v : "";
            ds.Records.Add(record);
        }

        ds.TotalRecords = ds.Records.Count;
        if (ds.TotalRecords > 0)
            NavigateTo(ds, 0);

        // Matching is by type and exact name. The replacement is appended at the end rather than
        // put in the old slot.
        if (replaceExisting)
        {
            var existing = DataSources.FirstOrDefault(d => d.Type == type && d.Name == ds.Name);
            if (existing != null) DataSources.Remove(existing);
        }

        DataSources.Add(ds);
        if (activate)
            ActiveDataSource = ds;
        return ds;
    }

    public void NavigateTo(DataSourceDefinition ds, int index)
    {
        // Out-of-range indexes are ignored, leaving the current record and field values as they
        // were.
        if (index < 0 || index >= ds.Records.Count) return;
        ds.CurrentRecordIndex = index;
        var record = ds.Records[index];
        foreach (var f in ds.Fields)
        {
            f.CurrentValue = record.GetValueOrDefault(f.Name, "");
        }
    }

    /// <summary>
    /// Returns "" when no source is active or the active source has no field with that exact name.
    /// </summary>
    public string GetFieldValue(string fieldName)
    {
        var ds = ActiveDataSource;
        if (ds == null) return "";
        var field = ds.Fields.FirstOrDefault(f => f.Name == fieldName);
        return field?.CurrentValue ?? "";
    }

    public string Resolve(string expression)
    {
        if (string.IsNullOrEmpty(expression)) return "";
        if (!expression.Contains('{')) return expression;

        string result = expression;
        int pos = 0;
        // pos moves past the inserted text, so a value that itself contains braces is not expanded
        // again. For example, "{A}-{B}" with A = "x" becomes "x-{B}", and the scan resumes at
        // index 1.
        while ((pos = result.IndexOf('{', pos)) >= 0)
        {
            int close = result.IndexOf('}', pos);
            // An unclosed '{' ends the scan; it and the rest of the text stay as written.
            if (close < 0) break;

            string token = result.Substring(pos + 1, close - pos - 1);
            string resolved = ResolveToken(token);
            result = result[..pos] + resolved + result[(close + 1)..];
            pos += resolved.Length;
        }
        return result;
    }

    private string ResolveToken(string token)
    {
        // Only the first colon splits, so the format may contain colons: "{Time:HH:mm}" gives
        // field "Time" and format "HH:mm".
        int colon = token.IndexOf(':');
        if (colon < 0)
        {
            // No format. Trim — same shape as the formatted branch below — so
            // `{ Date }` and `{Date}` both resolve to the field value.
            return GetFieldValue(token.Trim());
        }

        string fieldName = token[..colon].Trim();
        string format = token[(colon + 1)..].Trim();
        string value = GetFieldValue(fieldName);
        // An empty format, as in "{Date:}", yields the raw value.
        return string.IsNullOrEmpty(format) ? value : ApplyFormat(value, format);
    }

    /// <summary>
    /// Apply a label format string to a raw record value. Tries, in order:
    /// case transforms (`upper` / `lower` / `trim`), date parsing if the value
    /// parses as a date *and* the format string contains any date-shaped
    /// character (`y`/`Y`/`M`/`d`/`H`/`h`/`s`/`t`), integer then decimal parsing
    /// if the value looks numeric, finally a passthrough.
    /// </summary>
    public static string ApplyFormat(string value, string format)
    {
        // Empty values skip formatting entirely, so "{N:D8}" on an empty field stays empty.
        if (string.IsNullOrEmpty(value)) return value;

        // Keywords match case-insensitively, so "UPPER" works like "upper".
        switch (format.ToLowerInvariant())
        {
            case "upper": return value.ToUpperInvariant();
            case "lower": return value.ToLowerInvariant();
            case "trim":  return value.Trim();
        }

        // Dates are tried before numbers, and invariant culture is used for both parsing and
        // output.
        if (LooksLikeDateFormat(format) && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
        {
            // An invalid pattern throws FormatException and falls through to the numeric attempts.
            try { return dt.ToString(format, CultureInfo.InvariantCulture); }
            catch (FormatException) { /* fall through — value isn't really a date pattern */ }
        }

        // Numeric format — e.g. `{N:D8}` zero-pads to 8 chars. Only attempt when
        // the value parses as a number so non-numeric values don't blow up.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lng))
        {
            try { return lng.ToString(format, CultureInfo.InvariantCulture); }
            catch (FormatException) { /* fall through */ }
        }
        // Decimals are tried after long, so "3.5" with "F2" gives "3.50". NumberStyles.Any also
        // accepts group separators, so "1,234.5" parses.
        if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var dec))
        {
            try { return dec.ToString(format, CultureInfo.InvariantCulture); }
            catch (FormatException) { /* fall through */ }
        }

        // When the value is neither a date nor a number, or no pattern accepted it, it is returned
        // unchanged.
        return value;
    }

    // Treats a format as date-shaped when it contains any of the listed
    // date/time pattern letters.
    private static bool LooksLikeDateFormat(string format)
        => format.IndexOfAny(new[] { 'y', 'Y', 'M', 'd', 'H', 'h', 's', 't' }) >= 0;

    /// <summary>
    /// This clears the active source along with the list.
    /// </summary>
    public void Clear()
    {
        DataSources.Clear();
        ActiveDataSource = null;
    }
}
