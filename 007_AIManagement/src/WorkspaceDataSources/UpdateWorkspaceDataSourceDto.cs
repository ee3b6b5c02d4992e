/*
 * Rename request for a workspace data source; the name is required and length-capped.
 */
using System.ComponentModel.DataAnnotations;

namespace AIManagement.WorkspaceDataSources;

public class UpdateWorkspaceDataSourceDto
{
    [Required]
    [StringLength(WorkspaceDataSourceConsts.MaxNameLength)]
    public string Name { get; set; } = null!;
}
