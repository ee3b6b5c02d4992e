using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;

namespace Labeling.Specifications.Assistant;

/// <summary>
/// 模板辅助 AI 服务契约：
///   - <see cref="GetWorkspacesAsync"/> 返回当前租户可选工作区
///   - <see cref="ChatAsync"/> 服务器代理对话
///   - <see cref="RefineAsync"/> 单次 refine
/// </summary>
public interface ILabelTemplateAssistantAppService : IApplicationService
{
    Task<List<AssistantWorkspaceDto>> GetWorkspacesAsync();

    /// <summary>
    /// The server relays the conversation and returns one complete reply object, not a stream.
    /// </summary>
    Task<AssistantChatReplyDto> ChatAsync(AssistantChatInput input);

    /// <summary>
    /// 服务器端 refine 入口。
    /// </summary>
    Task<LabelTemplateRefineResult> RefineAsync(LabelTemplateRefineRequest input);
}
