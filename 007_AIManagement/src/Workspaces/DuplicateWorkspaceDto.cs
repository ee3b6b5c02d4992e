/*
 * Name for a workspace copy, checked like a workspace name: required, length-capped and free of
 * whitespace.
 */
using System.ComponentModel.DataAnnotations;

namespace AIManagement.Workspaces;

public class DuplicateWorkspaceDto
{
    [Required]
    [StringLength(WorkspaceConsts.MaxNameLength, MinimumLength = 1)]
    [RegularExpression(@"^\S+$", ErrorMessage = "Workspace name cannot contain spaces.")]
    public string Name { get; set; } = null!;
}
