// Stand-in for the outside systems the backend's external data sources read (HTTP APIs, databases):
// no outside call is made. Each source is a table of SourceRows rows keyed 1..SourceRows whose
// columns are the fields the request names; a value is the row key for the key field, the
// request's parameter of that name when it sends one, else "<field>-<key>".
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using BelreLia.StandIn.Server.Rpc;
using Labeling.Integrations;

namespace BelreLia.StandIn.Server.Services.Labeling;

public static partial class StandInDataSource
{
    /// <summary>Rows each stand-in source holds.</summary>
    public const int SourceRows = 100;

    /// <summary>
    /// Up to <paramref name="limit"/> rows whose key is above <paramref name="cursor"/> (null or
    /// blank: from the first row). The key column is <paramref name="keyField"/> (added first when
    /// not listed), else a listed "id" column, else none.
    /// </summary>
    public static ExternalDataPageDto Rows(
        IReadOnlyList<string> fields, string? keyField, IReadOnlyDictionary<string, string>? parameters, string? cursor, int limit)
    {
        var columns = fields.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var key = string.IsNullOrWhiteSpace(keyField) ? columns.FirstOrDefault(c => c.Equals("id", StringComparison.OrdinalIgnoreCase)) : keyField.Trim();
        if (key != null && !columns.Contains(key, StringComparer.OrdinalIgnoreCase))
        {
            columns.Insert(0, key);
        }

        long after = 0;
        if (!string.IsNullOrWhiteSpace(cursor) && !long.TryParse(cursor.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out after))
        {
            throw RemoteError.Invalid($"The cursor '{cursor}' is not a row key of this source (an integer).", "Cursor");
        }

        var page = new ExternalDataPageDto { Fields = columns };
        long last = Math.Max(0, after);
        while (last < SourceRows && page.Records.Count < limit)
        {
            long row = ++last;
            page.Records.Add(columns.ToDictionary(
                c => c,
                c => string.Equals(c, key, StringComparison.OrdinalIgnoreCase) ? row.ToString(CultureInfo.InvariantCulture)
                    : parameters != null && parameters.TryGetValue(c, out var value) ? value
                    : $"{c}-{row}"));
        }

        page.NextCursor = page.Records.Count > 0 ? last.ToString(CultureInfo.InvariantCulture) : cursor;
        page.HasMore = last < SourceRows;
        return page;
    }

    /// <summary>Row limit: 0 or less takes the default 200; at most 1000.</summary>
    public static int Limit(int requested) =>
        requested <= 0 ? ExternalIntegrationConsts.DefaultMaxRows : Math.Min(requested, ExternalIntegrationConsts.MaxMaxRows);

    /// <summary>
    /// The column names of a read-only query: one SELECT (or WITH ... SELECT) statement, an optional
    /// trailing ';'. "t.col" gives "col", "expr AS name" or "expr name" gives "name", "*" gives
    /// id, name, code. A TOP n / LIMIT n / FETCH FIRST n in the text caps the rows (returned as
    /// <paramref name="rowCap"/>).
    /// </summary>
    public static List<string> SelectColumns(string sql, out int? rowCap)
    {
        var text = sql.Trim().TrimEnd(';').Trim();
        if (text.Contains(';'))
        {
            throw RemoteError.Invalid("Only one statement may be sent.", "Sql");
        }

        if (!StartsWithWord().IsMatch(text) || Writes().IsMatch(text))
        {
            throw RemoteError.Invalid("Only a read-only SELECT (or WITH ... SELECT) statement is allowed.", "Sql");
        }

        var cap = RowCap().Match(text);
        rowCap = cap.Success ? int.Parse(cap.Groups["n"].Value, CultureInfo.InvariantCulture) : null;

        // The select list of the outermost SELECT: from the last top-level SELECT to its FROM.
        var select = LastTopLevel(text, "select");
        if (select < 0)
        {
            throw RemoteError.Invalid("The statement has no SELECT list.", "Sql");
        }

        var list = text[(select + 6)..];
        var from = FirstTopLevel(list, "from");
        if (from >= 0)
        {
            list = list[..from];
        }

        list = Regex.Replace(list, @"^\s*(distinct\s+|all\s+)?(top\s*\(?\s*\d+\s*\)?\s*)?", "", RegexOptions.IgnoreCase);
        var columns = new List<string>();
        foreach (var item in SplitTopLevel(list))
        {
            var expression = item.Trim();
            if (expression.Length == 0)
            {
                throw RemoteError.Invalid("The SELECT list has an empty column.", "Sql");
            }

            if (expression == "*" || expression.EndsWith(".*", StringComparison.Ordinal))
            {
                columns.AddRange(["id", "name", "code"]);
                continue;
            }

            var alias = Alias().Match(expression);
            var name = alias.Success ? alias.Groups["name"].Value : expression[(expression.LastIndexOf('.') + 1)..];
            name = name.Trim().Trim('[', ']', '"', '`');
            if (name.Length == 0 || name.Any(c => char.IsWhiteSpace(c) || c is '(' or ')'))
            {
                throw RemoteError.Invalid($"The column '{expression}' needs a name (add AS <name>).", "Sql");
            }

            if (!columns.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                columns.Add(name);
            }
        }

        return columns;
    }

    /// <summary>
    /// Field names from a profile's FieldMappings: a JSON object (its keys), a JSON array of
    /// names, or names separated by commas or lines ("target=source" takes the target).
    /// </summary>
    public static List<string> MappedFields(string? mappings)
    {
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(mappings))
        {
            return names;
        }

        var text = mappings.Trim();
        if (text.StartsWith('{') || text.StartsWith('['))
        {
            try
            {
                using var document = JsonDocument.Parse(text);
                names.AddRange(document.RootElement.ValueKind == JsonValueKind.Object
                    ? document.RootElement.EnumerateObject().Select(p => p.Name)
                    : document.RootElement.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText()));
            }
            catch (JsonException)
            {
                throw RemoteError.Invalid("FieldMappings is not valid JSON.", "FieldMappings");
            }
        }
        else
        {
            names.AddRange(text.Split([',', '\n', '\r', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(n => n.Split('=', ':')[0].Trim()));
        }

        return names.Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>A profile's ParametersJson: a JSON object of values (non-strings as their JSON text).</summary>
    public static Dictionary<string, string> ParametersOf(string? json)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json))
        {
            return values;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw RemoteError.Invalid("ParametersJson must be a JSON object.", "ParametersJson");
            }

            foreach (var property in document.RootElement.EnumerateObject())
            {
                values[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()! : property.Value.GetRawText();
            }
        }
        catch (JsonException)
        {
            throw RemoteError.Invalid("ParametersJson is not valid JSON.", "ParametersJson");
        }

        return values;
    }

    private static int FirstTopLevel(string text, string word) => TopLevelWords(text, word).DefaultIfEmpty(-1).First();

    private static int LastTopLevel(string text, string word) => TopLevelWords(text, word).DefaultIfEmpty(-1).Last();

    /// <summary>Positions of a whole word outside parentheses and quotes.</summary>
    private static IEnumerable<int> TopLevelWords(string text, string word)
    {
        int depth = 0;
        char quote = '\0';
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quote != '\0')
            {
                quote = c == quote ? '\0' : quote;
            }
            else if (c is '\'' or '"' or '`')
            {
                quote = c;
            }
            else if (c == '(')
            {
                depth++;
            }
            else if (c == ')')
            {
                depth--;
            }
            else if (depth == 0 && string.Compare(text, i, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) == 0
                     && (i == 0 || !IsWordChar(text[i - 1])) && (i + word.Length == text.Length || !IsWordChar(text[i + word.Length])))
            {
                yield return i;
            }
        }
    }

    private static IEnumerable<string> SplitTopLevel(string list)
    {
        int depth = 0, start = 0;
        char quote = '\0';
        for (int i = 0; i < list.Length; i++)
        {
            char c = list[i];
            if (quote != '\0')
            {
                quote = c == quote ? '\0' : quote;
            }
            else if (c is '\'' or '"' or '`')
            {
                quote = c;
            }
            else if (c == '(')
            {
                depth++;
            }
            else if (c == ')')
            {
                depth--;
            }
            else if (c == ',' && depth == 0)
            {
                yield return list[start..i];
                start = i + 1;
            }
        }

        yield return list[start..];
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    [GeneratedRegex(@"^(select|with)\b", RegexOptions.IgnoreCase)]
    private static partial Regex StartsWithWord();

    [GeneratedRegex(@"\b(insert|update|delete|merge|drop|alter|create|truncate|grant|revoke|exec|execute|call|into)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Writes();

    [GeneratedRegex(@"\b(top\s*\(?\s*|limit\s+|fetch\s+(first|next)\s+)(?<n>\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex RowCap();

    [GeneratedRegex(@"(\bas\s+|\s)(?<name>[\w\[\]""`]+)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Alias();
}
