/*
 * Agent flow service contract with Guid-keyed CRUD over flows, plus RunAsync, which takes a flow
 * id and run input and returns a run result.
 */
using System;
using System.Threading.Tasks;
using AIManagement.Agents;
using Volo.Abp.Application.Services;

namespace AIManagement.Agents;

public interface IAgentFlowAppService :
    ICrudAppService<
        AgentFlowDto,
        Guid,
        GetAgentFlowListInput,
        CreateAgentFlowDto,
        UpdateAgentFlowDto>
{
    Task<AgentFlowRunResultDto> RunAsync(Guid id, AgentFlowRunInputDto input);
}
