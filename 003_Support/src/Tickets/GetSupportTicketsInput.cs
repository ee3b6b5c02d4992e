/*
 * Ticket list filters: the member query adds Status and a keyword to ABP paging and sorting.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Support.Tickets;

public class GetMySupportTicketsInput : PagedAndSortedResultRequestDto
{
    /// <summary>按状态过滤；null 表示全部。</summary>
    public int? Status { get; set; }

    /// <summary>模糊搜索关键字。</summary>
    public string? Filter { get; set; }
}

/// <summary>
/// The admin query inherits those and adds category, submitter and origin filters.
/// </summary>
public class GetSupportTicketsInput : GetMySupportTicketsInput
{
    /// <summary>按分类过滤（管理端）。</summary>
    public string? Category { get; set; }

    /// <summary>提交人用户 ID（按人查询，管理端）。</summary>
    public Guid? CreatorUserId { get; set; }

    /// <summary>来源渠道过滤（管理端）：Client / WebFeedback。</summary>
    public string? Origin { get; set; }
}
