/*
 * Back-office contract for running chat sessions: list, open, reply as an agent, close and read
 * the live dashboard, each keyed by session Id rather than a visitor token.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Support.Chat;

/// <summary>实时聊天管理（后台，需授权）。</summary>
public interface ISupportLiveChatAppService : IApplicationService
{
    Task<PagedResultDto<SupportChatSessionDto>> GetListAsync(GetSupportChatSessionsInput input);
    Task<SupportChatSessionDetailDto> GetAsync(Guid id);
    Task<SupportChatMessageDto> ReplyAsync(Guid id, SendSupportChatMessageInput input);
    Task CloseAsync(Guid id);

    /// <summary>实时总览：在线访客数 + 排队/服务中会话数。</summary>
    Task<SupportLiveDashboardDto> GetDashboardAsync();
}
