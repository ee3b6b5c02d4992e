/*
 * Ticket origin channel strings with display names and a validity test.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Support;

/// <summary>
/// 工单来源渠道常量。
/// </summary>
public static class TicketOrigins
{
    public const string Client = "Client";           // 客户端
    public const string WebFeedback = "WebFeedback"; // 官网反馈

    public static readonly IReadOnlyList<string> All = new[] { Client, WebFeedback };

    /// <summary>
    /// Case-sensitive: only exactly "WebFeedback" gets the website label; anything else, including
    /// null or "webfeedback", gets the client label.
    /// </summary>
    public static string GetDisplayName(string origin) => origin == WebFeedback ? "官网反馈" : "客户端";

    public static bool IsValid(string origin) =>
        !string.IsNullOrWhiteSpace(origin) && All.Contains(origin, StringComparer.OrdinalIgnoreCase);
}
