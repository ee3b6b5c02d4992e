/*
 * Agent service contract with Guid-keyed CRUD from the framework's ICrudAppService, plus a lookup
 * that returns agent lookup items in a list result.
 */
using System;
using System.Threading.Tasks;
using AIManagement.Agents;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace AIManagement.Agents;

public interface IAgentAppService :
    ICrudAppService<AgentDto, Guid, GetAgentListInput, CreateAgentDto, UpdateAgentDto>
{
    Task<ListResultDto<AgentLookupDto>> GetLookupAsync();
}
