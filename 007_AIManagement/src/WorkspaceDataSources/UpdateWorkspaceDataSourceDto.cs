using System.ComponentModel.DataAnnotations;

namespace AIManagement.WorkspaceDataSources;

public class UpdateWorkspaceDataSourceDto
{
    /// <summary>
    /// Only the name can be changed through this DTO, capped at 256 characters.
    /// </summary>
    [Required]
    [StringLength(256)]
    public string Name { get; set; } = null!;
}
