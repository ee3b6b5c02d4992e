/*
 * Module-wide limits for tickets and the string error codes that the Support module raises. Every
 * code is the Prefix "Support:" followed by a four-digit number, the namespace that
 * SupportContractsModule maps to SupportResource, so each full code is looked up as a localization
 * key in that resource.
 */
using Volo.Abp;

namespace Support;

/// <summary>
/// 业务常量。
/// </summary>
public static class SupportConsts
{
    /// <summary>
    /// Caps used by ticket DTO attributes, e.g. MaxTitleLength 200 on CreateSupportTicketDto.Title
    /// and MaxContentLength 4000 on ticket content, replies and status notes.
    /// </summary>
    public const int MaxTicketNoLength = 32;
    public const int MaxTitleLength = 200;
    public const int MaxCategoryLength = 32;
    public const int MaxContentLength = 4000;
    public const int MaxPreviewLength = 200;
    public const int MaxOriginLength = 32;
    public const int MaxContactLength = 128;

    /// <summary>会员同时存在的未关闭工单上限。</summary>
    public const int MaxOpenTicketsPerUser = 10;

    public const int DefaultPageSize = 20;
    public const int MaxPageSize = 100;
}

/// <summary>
/// Support 模块业务异常错误码。
/// 格式 {Namespace}:{Number}，对应 Localization/Support/zh-Hans.json 中的条目。
/// </summary>
public static class SupportErrorCodes
{
    /// <summary>
    /// Shared start of every code below; it must stay in step with the "Support" namespace mapped
    /// in SupportContractsModule and the keys in the localization JSON.
    /// </summary>
    public const string Prefix = "Support:";

    /// <summary>工单不存在。</summary>
    public const string TicketNotFound = "Support:0001";

    /// <summary>工单已关闭，不能再回复。</summary>
    public const string TicketClosed = "Support:0002";

    /// <summary>未关联会员等级。</summary>
    public const string MemberLevelRequired = "Support:0003";

    /// <summary>当前会员同时存在的未关闭工单已达上限。</summary>
    public const string TooManyOpenTickets = "Support:0004";

    /// <summary>无效的工单分类。</summary>
    public const string InvalidCategory = "Support:0005";

    /// <summary>无效的优先级。</summary>
    public const string InvalidPriority = "Support:0006";

    /// <summary>无效的工单状态。</summary>
    public const string InvalidStatus = "Support:0007";

    /// <summary>无权操作该工单。</summary>
    public const string NotTicketOwner = "Support:0008";

    /// <summary>回复内容为空。</summary>
    public const string EmptyReply = "Support:0009";

    /// <summary>聊天会话不存在。</summary>
    public const string ChatSessionNotFound = "Support:0010";

    /// <summary>聊天会话已结束，不能再发言。</summary>
    public const string ChatClosed = "Support:0011";

    /// <summary>聊天会话凭证无效。</summary>
    public const string ChatTokenInvalid = "Support:0012";

    /// <summary>消息内容为空。</summary>
    public const string ChatEmptyMessage = "Support:0013";

    /// <summary>未结束的聊天会话过多。</summary>
    public const string ChatTooManyOpen = "Support:0014";

    /// <summary>反馈不存在。</summary>
    public const string FeedbackNotFound = "Support:0015";

    /// <summary>提交反馈时标题和内容都为空。</summary>
    public const string FeedbackEmpty = "Support:0016";
}
