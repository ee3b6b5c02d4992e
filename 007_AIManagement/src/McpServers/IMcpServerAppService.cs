/*
 * MCP server service contract with Guid-keyed CRUD, plus TestConnectionAsync, which takes a server
 * id and returns a test result object.
 */
using System;
using System.Threading.Tasks;
using AIManagement.McpServers;
using Volo.Abp.Application.Services;

namespace AIManagement.McpServers;

public interface IMcpServerAppService :
    ICrudAppService<
        McpServerDto,
        Guid,
        GetMcpServerListInput,
        CreateMcpServerDto,
        UpdateMcpServerDto>
{
    Task<McpServerTestResultDto> TestConnectionAsync(Guid id);
}
