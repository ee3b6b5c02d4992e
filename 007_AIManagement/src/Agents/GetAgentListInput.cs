/*
 * Paged, sorted agent list query, filterable by text and workspace.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace AIManagement.Agents;

public class GetAgentListInput : PagedAndSortedResultRequestDto
{
    public string? Filter { get; set; }
    public Guid? WorkspaceId { get; set; }
}
