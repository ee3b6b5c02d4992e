using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Support.Chat;

/// <summary>
/// 公开聊天 API（匿名）：供前端访客直接调用。
/// </summary>
public interface IPublicSupportChatAppService : IApplicationService
{
    /// <summary>访客发起会话。</summary>
    Task<StartSupportChatResult> StartAsync(StartSupportChatInput input);

    /// <summary>访客发送消息（须持 token）。</summary>
    Task<SupportChatMessageDto> SendAsync(Guid sessionId, VisitorSendMessageInput input);

    /// <summary>轮询增量消息。</summary>
    Task<PollSupportChatResult> PollAsync(Guid sessionId, string token, long afterTicks);

    /// <summary>访客主动结束聊天。</summary>
    Task CloseAsync(Guid sessionId, string token);

    /// <summary>页面浏览心跳：上报当前页面路径 + 访客ID，返回在线访客与排队统计。</summary>
    Task<SupportHeartbeatResult> HeartbeatAsync(SupportHeartbeatInput input);
}
