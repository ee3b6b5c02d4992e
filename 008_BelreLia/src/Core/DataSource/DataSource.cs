using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.Core.DataSource;

/// <summary>
/// Canonical short lowercase keys for <see cref="DataSourceType"/>. All (de)serialization of
/// the type goes through these explicit maps.
/// </summary>
public static class DataSourceTypeKeys
{
    /// <summary>
    /// Keys must stay lowercase: FromKey trims and lowercases input, so " CSV " maps to CsvFile,
    /// while ToKey sends any unlisted value to "builtin".
    /// </summary>
    public const string BuiltIn = "builtin";
    public const string CsvFile = "csv";
    public const string JsonFile = "json";
    public const string ExternalApi = "external";
    public const string Database = "database";

    /// <summary>The canonical wire key for a <see cref="DataSourceType"/>.</summary>
    public static string ToKey(DataSourceType type) => type switch
    {
        DataSourceType.CsvFile => CsvFile,
        DataSourceType.JsonFile => JsonFile,
        DataSourceType.ExternalApi => ExternalApi,
        DataSourceType.Database => Database,
        _ => BuiltIn,
    };

    /// <summary>
    /// Parses a persisted/wire type string. Unknown values fall back to
    /// <see cref="DataSourceType.BuiltIn"/> rather than throwing.
    /// </summary>
    public static DataSourceType FromKey(string? key) => (key ?? "").Trim().ToLowerInvariant() switch
    {
        CsvFile => DataSourceType.CsvFile,
        JsonFile => DataSourceType.JsonFile,
        ExternalApi => DataSourceType.ExternalApi,
        Database => DataSourceType.Database,
        _ => DataSourceType.BuiltIn,
    };
}

public partial class DataSourceField : ObservableObject
{
    /// <summary>
    /// The initializer does not run OnNameChanged, so CommittedName starts empty.
    /// </summary>
    [ObservableProperty] private string _name = "";

    [ObservableProperty] private string _currentValue = "";

    // The first assigned name becomes the committed one.
    partial void OnNameChanged(string value)
    {
        // The generated setter raises this only when the value changes, so an empty first name
        // leaves CommittedName empty and the next non-empty name is kept; later renames never
        // replace it.
        if (CommittedName.Length == 0) CommittedName = value;
    }

    /// <summary>
    /// The first name this field was given.
    /// </summary>
    internal string CommittedName = "";
}
