/*
 * Answer to whether a member may open another ticket, with level, current open count, the cap
 * (default SupportConsts.MaxOpenTicketsPerUser, 10) and a denial reason.
 */
namespace Support.Tickets;

public class SupportTicketQuotaDto
{
    /// <summary>当前会员是否还能新建工单。</summary>
    public bool CanCreate { get; set; }

    /// <summary>会员等级。</summary>
    public int MemberLevel { get; set; }

    /// <summary>会员等级名称。</summary>
    public string MemberLevelDisplayName { get; set; } = string.Empty;

    /// <summary>已有未关闭工单数。</summary>
    public int OpenCount { get; set; }

    /// <summary>同时存在未关闭工单上限。</summary>
    public int MaxOpenCount { get; set; } = SupportConsts.MaxOpenTicketsPerUser;

    /// <summary>无法新建时的原因。</summary>
    public string? DenyReason { get; set; }
}
