/*
 * Ticket category strings with Chinese display names and a validity test.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Support;

/// <summary>
/// 工单分类常量。
/// </summary>
public static class SupportTicketCategories
{
    public const string Bug = "Bug";          // 故障 / 缺陷
    public const string Feature = "Feature";  // 功能建议
    public const string Usage = "Usage";      // 使用咨询
    public const string Billing = "Billing";  // 账单 / 积分
    public const string Other = "Other";      // 其它

    public static readonly IReadOnlyList<string> All = new[] { Bug, Feature, Usage, Billing, Other };

    /// <summary>
    /// Exact, case-sensitive match; unknown or differently cased text such as "bug" is returned
    /// unchanged, even though IsValid accepts "bug".
    /// </summary>
    public static string GetDisplayName(string category) => category switch
    {
        Bug => "故障 / 缺陷",
        Feature => "功能建议",
        Usage => "使用咨询",
        Billing => "账单 / 积分",
        Other => "其它",
        _ => category,
    };

    public static bool IsValid(string category) =>
        !string.IsNullOrWhiteSpace(category) && All.Contains(category, StringComparer.OrdinalIgnoreCase);
}
