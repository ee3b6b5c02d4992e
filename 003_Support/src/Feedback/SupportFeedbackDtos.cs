/*
 * Request, response and snapshot shapes for website feedback, together with the kind and status
 * vocabularies they use. A public submission carries a kind string, required content and optional
 * page context, and the result returns the feedback number plus a ticket number that may be null.
 * Admins read full records and change status with an optional note, and ticket details embed the
 * same fields as a snapshot.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Support.Feedback;

/// <summary>反馈类型。</summary>
public static class SupportFeedbackKinds
{
    public const string Bug = "Bug";
    public const string Feature = "Feature";
    public const string Content = "Content";
    public const string Other = "Other";

    public static readonly System.Collections.Generic.IReadOnlyList<string> All =
        new[] { Bug, Feature, Content, Other };

    /// <summary>
    /// Case-insensitive membership test: "bug" and "BUG" pass, null, empty or whitespace fail
    /// before the list is searched, and "Question" fails as not one of the four kinds.
    /// </summary>
    public static bool IsValid(string kind) =>
        !string.IsNullOrWhiteSpace(kind) && All.Contains(kind, StringComparer.OrdinalIgnoreCase);
}

/// <summary>反馈处理状态。</summary>
public static class SupportFeedbackStatuses
{
    public const int New = 0;        // 新反馈
    public const int InProgress = 1; // 处理中
    public const int Resolved = 2;   // 已解决
    public const int Ignored = 3;    // 已忽略

    /// <summary>
    /// Accepts 0 through 3, e.g. 3 passes and 4 fails; UpdateSupportFeedbackInput.Status has no
    /// attribute of its own, so this is the range test available for it.
    /// </summary>
    public static bool IsValid(int status) => status is >= New and <= Ignored;
}

/// <summary>
/// Admin view of one feedback; Kind defaults to Other, IpAddress to empty, and TicketId and
/// TicketNo are nullable because a feedback may have no linked ticket.
/// </summary>
public class SupportFeedbackDto
{
    public Guid Id { get; set; }
    public string FeedbackNo { get; set; } = string.Empty;
    public string Kind { get; set; } = SupportFeedbackKinds.Other;
    public string KindDisplayName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? Contact { get; set; }
    public string? PagePath { get; set; }
    public string? Language { get; set; }
    public string IpAddress { get; set; } = string.Empty;
    public string? UserAgent { get; set; }
    public int Status { get; set; }
    public string StatusDisplayName { get; set; } = string.Empty;
    public string? AdminNote { get; set; }
    public Guid? TicketId { get; set; }
    public string? TicketNo { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Kind defaults to Other and its attribute only caps length, so membership in the four kinds is
/// the separate SupportFeedbackKinds.IsValid check; Content is the only Required field and also
/// rejects whitespace-only text.
/// </summary>
public class CreateSupportFeedbackInput
{
    /// <summary>反馈类型：Bug / Feature / Content / Other。</summary>
    [StringLength(SupportFeedbackConsts.MaxKindLength)]
    public string Kind { get; set; } = SupportFeedbackKinds.Other;

    /// <summary>标题 / 摘要（选填）。</summary>
    [StringLength(SupportFeedbackConsts.MaxTitleLength)]
    public string? Title { get; set; }

    /// <summary>反馈内容。</summary>
    [Required]
    [StringLength(SupportFeedbackConsts.MaxContentLength)]
    public string Content { get; set; } = string.Empty;

    /// <summary>联系方式（选填，邮箱 / Telegram / 手机号等）。</summary>
    [StringLength(SupportFeedbackConsts.MaxContactLength)]
    public string? Contact { get; set; }

    /// <summary>反馈时的页面路径（选填）。</summary>
    [StringLength(SupportFeedbackConsts.MaxPathLength)]
    public string? PagePath { get; set; }

    /// <summary>页面语言（选填）。</summary>
    [StringLength(SupportFeedbackConsts.MaxLanguageLength)]
    public string? Language { get; set; }

    /// <summary>IP 地址（选填）。</summary>
    [StringLength(SupportFeedbackConsts.MaxIpLength)]
    public string? IpAddress { get; set; }

    /// <summary>浏览器 User-Agent（选填）。</summary>
    [StringLength(SupportFeedbackConsts.MaxUserAgentLength)]
    public string? UserAgent { get; set; }
}

public class CreateSupportFeedbackResult
{
    public Guid Id { get; set; }
    public string FeedbackNo { get; set; } = string.Empty;

    /// <summary>关联工单单号（可能为 null）。</summary>
    public string? TicketNo { get; set; }
}

/// <summary>工单详情上下文中嵌入的反馈快照。</summary>
public class SupportTicketFeedbackDto
{
    /// <summary>
    /// Same fields as SupportFeedbackDto without TicketId and TicketNo, and IpAddress is nullable
    /// here instead of defaulting to empty.
    /// </summary>
    public Guid Id { get; set; }
    public string FeedbackNo { get; set; } = string.Empty;
    public string Kind { get; set; } = SupportFeedbackKinds.Other;
    public string KindDisplayName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? Contact { get; set; }
    public string? PagePath { get; set; }
    public string? Language { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public int Status { get; set; }
    public string StatusDisplayName { get; set; } = string.Empty;
    public string? AdminNote { get; set; }
    public DateTime CreationTime { get; set; }
}

public class UpdateSupportFeedbackInput
{
    /// <summary>状态：0=新反馈 1=处理中 2=已解决 3=已忽略。</summary>
    public int Status { get; set; }

    /// <summary>管理员备注（选填）。</summary>
    [StringLength(SupportFeedbackConsts.MaxNoteLength)]
    public string? Note { get; set; }
}

/// <summary>
/// Extends the ABP paged and sorted request, so SkipCount, MaxResultCount and Sorting arrive
/// alongside Status, Kind and Filter; Kind is free text with no attribute check.
/// </summary>
public class GetSupportFeedbackInput : Volo.Abp.Application.Dtos.PagedAndSortedResultRequestDto
{
    /// <summary>按状态过滤；null 表示全部。</summary>
    public int? Status { get; set; }

    /// <summary>按类型过滤；null 表示全部。</summary>
    public string? Kind { get; set; }

    /// <summary>模糊搜索关键字。</summary>
    public string? Filter { get; set; }
}
