/*
 * Paged, sorted workspace query with optional text and active-state filters.
 */
using Volo.Abp.Application.Dtos;

namespace AIManagement.Workspaces;

public class GetWorkspaceListInput : PagedAndSortedResultRequestDto
{
    public string? Filter { get; set; }
    public bool? IsActive { get; set; }
}
