/*
 * Data shapes for live chat. A visitor's start request returns a session id, a token and the first
 * messages, and later polls and heartbeats return status, counters and a long cursor. Back-office
 * views get session summaries, full transcripts and a dashboard of online visitors. Session states
 * and sender kinds are plain ints, and every string cap in the validation attributes comes from
 * SupportChatConsts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Support.Chat;

/// <summary>会话状态。</summary>
public static class SupportChatStatuses
{
    public const int Waiting = 0; // 等待接入
    public const int Active = 1;  // 服务中
    public const int Closed = 2;  // 已结束

    /// <summary>
    /// Range check over the three state codes: 0, 1 and 2 pass, while -1 or 3 fail, so any state
    /// added after Closed needs this upper bound moved.
    /// </summary>
    public static bool IsValid(int status) => status is >= Waiting and <= Closed;
}

/// <summary>
/// Summary row for a session; IpAddress and StatusDisplayName default to empty strings and are
/// non-null even when unset, while the other text fields may be null.
/// </summary>
public class SupportChatSessionDto
{
    public Guid Id { get; set; }
    public string SessionNo { get; set; } = string.Empty;
    public string? VisitorName { get; set; }
    public string? VisitorContact { get; set; }

    /// <summary>IP 地址。</summary>
    public string IpAddress { get; set; } = string.Empty;
    public string? Language { get; set; }
    public string? EntryPath { get; set; }
    public string? UserAgent { get; set; }
    public int Status { get; set; }
    public string StatusDisplayName { get; set; } = string.Empty;
    public DateTime CreationTime { get; set; }
    public DateTime LastActivityTime { get; set; }
    public int MessageCount { get; set; }
    public string? LastMessagePreview { get; set; }
    public string? AgentName { get; set; }
    public DateTime? ClosedTime { get; set; }
}

/// <summary>
/// One chat line; IsFromVisitor is computed from Sender on every read, so a message with Sender 1
/// (agent) and one with Sender 2 (system) both report false.
/// </summary>
public class SupportChatMessageDto
{
    public Guid Id { get; set; }
    public Guid SessionId { get; set; }

    /// <summary>会话内消息序号。</summary>
    public long Seq { get; set; }

    /// <summary>发送者：0=访客 1=客服 2=系统。</summary>
    public int Sender { get; set; }

    /// <summary>是否来自访客。</summary>
    public bool IsFromVisitor => Sender == SupportChatSenders.Visitor;

    public string Content { get; set; } = string.Empty;
    public string? AuthorName { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Session summary plus its messages; Messages starts as an empty list, so a session with no
/// messages gives an empty collection rather than null.
/// </summary>
public class SupportChatSessionDetailDto : SupportChatSessionDto
{
    public List<SupportChatMessageDto> Messages { get; set; } = new();
}

/// <summary>
/// Only Message is Required, which by default also rejects an empty or whitespace-only string;
/// every other field is optional and only length-capped, e.g. a 65-character VisitorName fails the
/// 64 limit.
/// </summary>
public class StartSupportChatInput
{
    /// <summary>访客姓名（可选）。</summary>
    [StringLength(SupportChatConsts.MaxNameLength)]
    public string? VisitorName { get; set; }

    /// <summary>联系方式（可选）。</summary>
    [StringLength(SupportChatConsts.MaxContactLength)]
    public string? Contact { get; set; }

    /// <summary>首条消息。</summary>
    [Required]
    [StringLength(SupportChatConsts.MaxContentLength)]
    public string Message { get; set; } = string.Empty;

    /// <summary>访客匿名标识。</summary>
    [StringLength(SupportChatConsts.MaxVisitorIdLength)]
    public string? VisitorId { get; set; }

    /// <summary>发起页面语言。</summary>
    [StringLength(SupportChatConsts.MaxLanguageLength)]
    public string? Language { get; set; }

    /// <summary>发起时的页面路径。</summary>
    [StringLength(SupportChatConsts.MaxPathLength)]
    public string? EntryPath { get; set; }

    /// <summary>IP。</summary>
    [StringLength(SupportChatConsts.MaxIpLength)]
    public string? IpAddress { get; set; }

    /// <summary>浏览器 User-Agent。</summary>
    [StringLength(SupportChatConsts.MaxUserAgentLength)]
    public string? UserAgent { get; set; }
}

/// <summary>
/// The visitor passes Token back to SendAsync, PollAsync and CloseAsync; Cursor is a long, the same
/// type as PollAsync's afterTicks parameter.
/// </summary>
public class StartSupportChatResult
{
    public Guid SessionId { get; set; }
    public string Token { get; set; } = string.Empty;
    public string SessionNo { get; set; } = string.Empty;
    public int Status { get; set; }

    /// <summary>首批消息。</summary>
    public List<SupportChatMessageDto> Messages { get; set; } = new();

    /// <summary>轮询增量游标。</summary>
    public long Cursor { get; set; }
}

/// <summary>
/// Agent reply body taken by ReplyAsync; Required rejects empty or whitespace-only content and the
/// cap is 4000 characters.
/// </summary>
public class SendSupportChatMessageInput
{
    [Required]
    [StringLength(SupportChatConsts.MaxContentLength)]
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// Poll response: state with its display text, the agent name if any, the new messages and a Cursor
/// for the next call.
/// </summary>
public class PollSupportChatResult
{
    public int Status { get; set; }
    public string StatusDisplayName { get; set; } = string.Empty;
    public string? AgentName { get; set; }
    public List<SupportChatMessageDto> Messages { get; set; } = new();
    public long Cursor { get; set; }
}

/// <summary>
/// VisitorId is the only required field; SessionId is a nullable Guid and stays null while the
/// visitor has no chat open.
/// </summary>
public class SupportHeartbeatInput
{
    /// <summary>访客匿名标识。</summary>
    [Required]
    [StringLength(SupportChatConsts.MaxVisitorIdLength)]
    public string VisitorId { get; set; } = string.Empty;

    /// <summary>当前页面路径。</summary>
    [StringLength(SupportChatConsts.MaxPathLength)]
    public string? Path { get; set; }

    /// <summary>页面语言。</summary>
    [StringLength(SupportChatConsts.MaxLanguageLength)]
    public string? Language { get; set; }

    /// <summary>当前聊天会话。</summary>
    public Guid? SessionId { get; set; }

    /// <summary>IP。</summary>
    [StringLength(SupportChatConsts.MaxIpLength)]
    public string? IpAddress { get; set; }

    /// <summary>浏览器 User-Agent。</summary>
    [StringLength(SupportChatConsts.MaxUserAgentLength)]
    public string? UserAgent { get; set; }
}

public class SupportHeartbeatResult
{
    public int OnlineVisitors { get; set; }
    public int OnlineChatters { get; set; }
    public int WaitingSessions { get; set; }

    /// <summary>访客侧聊天增量游标。</summary>
    public long Cursor { get; set; }
}

/// <summary>实时在线访客展示（后台只读看板）。</summary>
public class OnlineVisitorDto
{
    /// <summary>访客匿名标识。</summary>
    public string VisitorId { get; set; } = string.Empty;

    /// <summary>IP 地址。</summary>
    public string IpAddress { get; set; } = string.Empty;
    public string? Path { get; set; }
    public string? Language { get; set; }
    public string? UserAgent { get; set; }
    public Guid? SessionId { get; set; }

    /// <summary>是否正在聊天中。</summary>
    public bool IsChatting => SessionId.HasValue;
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
    /// <summary>
    /// Whole seconds between FirstSeen and LastSeen, truncated by the int cast and clamped at zero:
    /// 90.7 seconds gives 90, and a LastSeen earlier than FirstSeen gives 0.
    /// </summary>
    public int DwellSeconds => (int)Math.Max(0, (LastSeen - FirstSeen).TotalSeconds);
}

/// <summary>实时客户支持总览。</summary>
public class SupportLiveDashboardDto
{
    public int OnlineVisitors { get; set; }
    public int OnlineChatters { get; set; }
    public int WaitingSessions { get; set; }
    public int ActiveSessions { get; set; }

    /// <summary>今日新会话数。</summary>
    public int TodaySessions { get; set; }
    /// <summary>
    /// Per-visitor rows behind the counts above; starts empty rather than null.
    /// </summary>
    public List<OnlineVisitorDto> Visitors { get; set; } = new();
}

/// <summary>
/// Paging and sorting come from the ABP base request; a non-null Status restricts the list to that
/// single state code.
/// </summary>
public class GetSupportChatSessionsInput : Volo.Abp.Application.Dtos.PagedAndSortedResultRequestDto
{
    /// <summary>按状态过滤；null 表示全部。</summary>
    public int? Status { get; set; }

    /// <summary>模糊搜索关键字。</summary>
    public string? Filter { get; set; }
}
