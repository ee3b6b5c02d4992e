namespace BelreLia.Models;

/// <summary>
/// 智能文本内联建议项（函数库条目 / 变量名 / 日期格式片段共用）。
/// Title 是列表显示，Insert 是选中后插入的文本。
/// </summary>
public sealed class InlineSuggestItem
{
    public required string Title { get; init; }

    /// <summary>
    /// Defaults to empty, so the list never receives null for the secondary text.
    /// </summary>
    public string Detail { get; init; } = "";

    /// <summary>插入文本。函数为 "NAME()" 括号内光标定位到 CaretOffset。</summary>
    public required string Insert { get; init; }

    /// <summary>相对插入后光标应在的偏移量；-1 代表末尾。</summary>
    public int CaretOffset { get; init; } = -1;

    public bool IsFunction { get; init; }
}
