/*
 * Ticket status codes 0 to 3 with Chinese display names and a range check.
 */
namespace Support;

/// <summary>
/// 工单状态码常量。
/// </summary>
public static class SupportTicketStatuses
{
    public const int Open = 0;      // 待处理（新建）
    public const int Pending = 1;   // 待用户回复（已被客服回复）
    public const int Resolved = 2;  // 已解决
    public const int Closed = 3;    // 已关闭

    /// <summary>
    /// Unknown codes such as 4 display as "4"; IsValid accepts only 0 through 3.
    /// </summary>
    public static string GetDisplayName(int status) => status switch
    {
        Open => "待处理",
        Pending => "待用户回复",
        Resolved => "已解决",
        Closed => "已关闭",
        _ => status.ToString(),
    };

    public static bool IsValid(int status) => status is >= Open and <= Closed;
}
