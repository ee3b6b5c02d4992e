/*
 * Paged, sorted MCP server list query with an optional text filter.
 */
using Volo.Abp.Application.Dtos;

namespace AIManagement.McpServers;

public class GetMcpServerListInput : PagedAndSortedResultRequestDto
{
    public string? Filter { get; set; }
}
