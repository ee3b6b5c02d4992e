/*
 * Ticket counts for the admin summary: a total plus one count for each status code.
 */
namespace Support.Tickets;

public class SupportTicketStatsDto
{
    /// <summary>全部工单数。</summary>
    public int Total { get; set; }

    /// <summary>待处理数。</summary>
    public int Open { get; set; }

    /// <summary>待用户回复数。</summary>
    public int Pending { get; set; }

    /// <summary>已解决数。</summary>
    public int Resolved { get; set; }

    /// <summary>已关闭数。</summary>
    public int Closed { get; set; }
}
