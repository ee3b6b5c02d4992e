namespace BelreLia.Core.Icons;

/// <summary>
/// 内置图标库：按 ID 查找符号、按分类列出符号，并给出分类的显示名。
/// 符号表在 IconLibrary.Table.cs 里以代码定义（不读取外部文件），启动后只读。
/// </summary>
public static partial class IconLibrary
{
    /// <summary>
    /// The whole table, built once. It is declared first in this file because the indexes below
    /// read it: field initialisers run in textual order within a file, but the order across the
    /// files of a partial class is not defined, so the table itself is only a method over there.
    /// </summary>
    private static readonly IconSymbol[] Symbols = CreateSymbols();

    /// <summary>
    /// Ids are matched ordinally and case-sensitively, the same comparison PickIcon uses when it
    /// decides whether a pick changes the element.
    /// </summary>
    private static readonly Dictionary<string, IconSymbol> ById = BuildIndex();

    /// <summary>
    /// Each category's symbols in table order, so the palette grid keeps the order the table
    /// lists them in.
    /// </summary>
    private static readonly Dictionary<IconCategory, IconSymbol[]> ByCat =
        Symbols.GroupBy(s => s.Category).ToDictionary(g => g.Key, g => g.ToArray());

    /// <summary>
    /// 图标面板的分类标签列表：按 <see cref="IconCategory"/> 的声明顺序，只含至少有一个符号的分类。
    /// </summary>
    public static IReadOnlyList<IconCategory> Categories { get; } =
        Enum.GetValues<IconCategory>().Where(c => ByCat.ContainsKey(c)).ToArray();

    /// <summary>按 ID 查找符号；ID 为空或库中没有时返回 null。</summary>
    public static IconSymbol? Find(string? id)
    {
        // A null or empty id is treated like an unknown one, so callers can pass a raw field from
        // an old file without checking it first.
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }
        return ById.TryGetValue(id, out var symbol) ? symbol : null;
    }

    /// <summary>某个分类下的全部符号（表内顺序）；没有符号的分类给出空序列。</summary>
    public static IEnumerable<IconSymbol> ByCategory(IconCategory category) =>
        ByCat.TryGetValue(category, out var list) ? list : Array.Empty<IconSymbol>();

    /// <summary>分类的显示名（分类标签上的文字）。</summary>
    public static string CategoryName(IconCategory category) => category switch
    {
        IconCategory.Laundry => "洗涤护理",
        IconCategory.Safety => "安全标志",
        IconCategory.Handling => "包装储运",
        IconCategory.Electrical => "电气符号",
        // A value cast from an int that no member names falls back to its number, e.g. "7".
        _ => category.ToString(),
    };

    /// <summary>
    /// A duplicate id in the table is a programming error and fails the type initialiser, rather
    /// than letting the later entry silently shadow the earlier one.
    /// </summary>
    private static Dictionary<string, IconSymbol> BuildIndex()
    {
        var index = new Dictionary<string, IconSymbol>(StringComparer.Ordinal);
        foreach (var symbol in Symbols)
        {
            if (!index.TryAdd(symbol.Id, symbol))
            {
                throw new InvalidOperationException("图标 ID 重复：" + symbol.Id);
            }
        }
        return index;
    }
}
