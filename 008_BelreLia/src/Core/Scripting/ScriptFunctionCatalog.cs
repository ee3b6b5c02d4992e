namespace BelreLia.Core.Scripting;

/// <summary>
/// A function available in the designer's script language, described for the editor's
/// discoverability surface (the quick-ref card).
/// <para>
/// This is the UI's list, deliberately. The language's real function set lives in the
/// scripting engine; this list has to be kept in step with it when a function is added or
/// removed.
/// </para>
/// </summary>
public sealed class ScriptFunctionInfo
{
    /// <summary>The function's name as written in a script.</summary>
    public required string Name { get; init; }

    /// <summary>How it is called, e.g. <c>radix(值, 进制[, 定长])</c>.</summary>
    public required string Signature { get; init; }

    /// <summary>What it does, in one line.</summary>
    public required string Description { get; init; }

    /// <summary>Text to insert on selection — the name plus an open call.</summary>
    public string InsertText => Name + "()";

    /// <summary>The entry as one searchable, sortable line.</summary>
    public override string ToString() => $"{Signature} —— {Description}";
}

/// <summary>
/// The designer's function list: every function the script language provides, with its
/// signature and a one-line description. Built for the discoverability card — every capability
/// the operator can use has to be reachable from where an operator uses it.
/// </summary>
public static class ScriptFunctionCatalog
{
    /// <summary>
    /// Shorthand so each catalog row stays on one line. It only builds the entry and checks
    /// nothing, so a duplicate or empty name would pass through as written.
    /// </summary>
    private static ScriptFunctionInfo F(string name, string signature, string description) =>
        new() { Name = name, Signature = signature, Description = description };

    /// <summary>
    /// Built once and shared. The list order is the order the card shows. In a signature, "…" means
    /// any number of arguments and a bracketed part is optional. Each entry's insert text is its
    /// name plus "()", for example "radix()".
    /// </summary>
    public static IReadOnlyList<ScriptFunctionInfo> All { get; } = new List<ScriptFunctionInfo>
    {
        F("concat", "concat(文本…)", "把若干段拼起来（内容加工最常用）"),
        F("upper", "upper(文本)", "转大写"),
        F("lower", "lower(文本)", "转小写"),
        F("trim", "trim(文本)", "去掉首尾空格"),
        F("replace", "replace(文本, 旧, 新)", "替换子串"),
        F("len", "len(文本)", "字符个数"),
        F("contain", "contain(文本, 子串)", "包含则返回 1，否则 0"),
        F("indexof", "indexof(文本, 子串)", "子串位置（找不到返回 -1）"),
        F("left", "left(文本, 位数)", "取左边 N 位（规范里的「截断」就是它）"),
        F("right", "right(文本, 位数)", "取右边 N 位"),
        F("substr", "substr(文本, 起点, 长度)", "从起点取指定长度（起点从 0 开始）"),
        F("padleft", "padleft(文本, 宽度[, 填充])", "在左边补到定长（默认补 0）"),
        F("padright", "padright(文本, 宽度[, 填充])", "在右边补到定长"),
        F("radix", "radix(值, 进制[, 定长])", "按 2~36 进制输出（如 6 位 base-36 流水号）"),
        F("round", "round(数, 小数位)", "四舍五入"),
        F("abs", "abs(数)", "绝对值"),
        F("floor", "floor(数)", "向下取整"),
        F("ceil", "ceil(数)", "向上取整"),
        F("min", "min(数…)", "取最小"),
        F("max", "max(数…)", "取最大"),
        F("today", "today([格式])", "今天（默认 yyyy-MM-dd，可写 yyyy年MM月dd日）"),
        F("now", "now([格式])", "此刻（默认 yyyy-MM-dd HH:mm:ss）"),
        F("dateadd", "dateadd(日期, 数量, 单位[, 格式])", "日期偏移，单位 d 天 / m 月 / y 年（保质期用 m）"),
        F("if", "if(条件, 真值, 假值)", "条件成立取真值，否则取假值"),
        F("coalesce", "coalesce(值…)", "取第一个非空值"),
        F("format", "format(值, 格式)", "按绑定格式输出（N0 / F2 / yyyyMMdd / Upper）"),
    };
}
