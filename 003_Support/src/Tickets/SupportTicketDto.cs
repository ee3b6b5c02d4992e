/*
 * Ticket read models and write inputs. A list row computes category, priority, status and origin
 * display names from the stored codes on every read, and a detail adds messages and an optional
 * feedback snapshot. The inputs cover creating a ticket, replying and changing status.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Support.Tickets;

public class SupportTicketDto
{
    public Guid Id { get; set; }
    public string TicketNo { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Category { get; set; } = SupportTicketCategories.Other;
    /// <summary>
    /// Display names are read-only and never stored; an unknown or differently cased category shows
    /// as its raw text, and an unknown priority or status shows as its number.
    /// </summary>
    public string CategoryDisplayName => SupportTicketCategories.GetDisplayName(Category);
    public int Priority { get; set; }
    public string PriorityDisplayName => SupportTicketPriorities.GetDisplayName(Priority);
    public int Status { get; set; }
    public string StatusDisplayName => SupportTicketStatuses.GetDisplayName(Status);

    /// <summary>提交人用户 ID；匿名工单为 null。</summary>
    public Guid? CreatorUserId { get; set; }
    /// <summary>提交人姓名。</summary>
    public string? CreatorUserName { get; set; }

    /// <summary>来源渠道：Client / WebFeedback。</summary>
    public string Origin { get; set; } = TicketOrigins.Client;
    public string OriginDisplayName => TicketOrigins.GetDisplayName(Origin);

    /// <summary>联系方式（QQ / 邮箱 / 手机）。</summary>
    public string? Contact { get; set; }

    /// <summary>来源反馈 ID（Origin=WebFeedback 时有值）。</summary>
    public Guid? FeedbackId { get; set; }

    /// <summary>是否匿名工单。</summary>
    public bool IsAnonymous => CreatorUserId == null;

    public DateTime CreationTime { get; set; }

    /// <summary>最近活动或消息时间。</summary>
    public DateTime LastActivityTime { get; set; }

    /// <summary>消息条数。</summary>
    public int MessageCount { get; set; }

    /// <summary>最近一条消息预览。</summary>
    public string? LastMessagePreview { get; set; }
}

/// <summary>
/// IsFromAdmin tells staff messages from the submitter's; AuthorUserId is a non-nullable Guid, so
/// anonymous authors carry an empty Guid instead of null.
/// </summary>
public class SupportTicketMessageDto
{
    public Guid Id { get; set; }
    public Guid TicketId { get; set; }
    public string Content { get; set; } = string.Empty;

    /// <summary>是否来自客服/管理员（false=提交人）。</summary>
    public bool IsFromAdmin { get; set; }

    /// <summary>消息作者用户 ID（匿名用户发的为空 Guid）。</summary>
    public Guid AuthorUserId { get; set; }

    /// <summary>作者姓名（匿名用户发的为空）。</summary>
    public string? AuthorDisplayName { get; set; }

    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Messages starts as an empty list and is never null on a new instance; Feedback is nullable.
/// </summary>
public class SupportTicketDetailDto : SupportTicketDto
{
    /// <summary>工单关联的反馈快照。</summary>
    public Support.Feedback.SupportTicketFeedbackDto? Feedback { get; set; }

    public System.Collections.Generic.List<SupportTicketMessageDto> Messages { get; set; } = new();
}

/// <summary>
/// Title and Content are required and capped at 200 and 4000 characters; Category defaults to Other
/// and Priority to Normal (1), and no attribute checks either against the known values, a job done
/// by SupportTicketCategories.IsValid and SupportTicketPriorities.IsValid.
/// </summary>
public class CreateSupportTicketDto
{
    [Required]
    [StringLength(SupportConsts.MaxTitleLength)]
    public string Title { get; set; } = string.Empty;

    /// <summary>分类：Bug / Feature / Usage / Billing / Other。</summary>
    [StringLength(SupportConsts.MaxCategoryLength)]
    public string Category { get; set; } = SupportTicketCategories.Other;

    [Required]
    [StringLength(SupportConsts.MaxContentLength)]
    public string Content { get; set; } = string.Empty;

    /// <summary>优先级：0=低 1=普通 2=高 3=紧急。</summary>
    public int Priority { get; set; } = SupportTicketPriorities.Normal;
}

public class CreateSupportTicketReplyDto
{
    [Required]
    [StringLength(SupportConsts.MaxContentLength)]
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// Status has no attribute, so a value such as 5 passes validation unchanged and
/// SupportTicketStatuses.IsValid is the range test for it; Note shares the 4000-character cap.
/// </summary>
public class UpdateSupportTicketStatusDto
{
    /// <summary>目标状态：0=待处理 1=待用户回复 2=已解决 3=已关闭。</summary>
    public int Status { get; set; }

    /// <summary>状态变更备注（可选，如关闭原因）。</summary>
    [StringLength(SupportConsts.MaxContentLength)]
    public string? Note { get; set; }
}
