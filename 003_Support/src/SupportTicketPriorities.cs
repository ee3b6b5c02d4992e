/*
 * Ticket priority codes 0 to 3 with Chinese display names and a range check.
 */
using System.Collections.Generic;

namespace Support;

/// <summary>
/// 工单优先级码常量。
/// </summary>
public static class SupportTicketPriorities
{
    public const int Low = 0;
    public const int Normal = 1;
    public const int High = 2;
    public const int Urgent = 3;

    public static readonly IReadOnlyList<int> All = new[] { Low, Normal, High, Urgent };

    /// <summary>
    /// Unknown codes display as their number, e.g. 7 shows "7"; IsValid rejects 7 and -1.
    /// </summary>
    public static string GetDisplayName(int priority) => priority switch
    {
        Low => "低",
        Normal => "普通",
        High => "高",
        Urgent => "紧急",
        _ => priority.ToString(),
    };

    public static bool IsValid(int priority) => priority is >= Low and <= Urgent;
}
