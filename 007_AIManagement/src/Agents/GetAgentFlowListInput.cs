/*
 * Paged, sorted flow list query with an optional text filter.
 */
using Volo.Abp.Application.Dtos;

namespace AIManagement.Agents;

public class GetAgentFlowListInput : PagedAndSortedResultRequestDto
{
    public string? Filter { get; set; }
}
