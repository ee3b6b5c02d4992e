using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AIManagement.Agents;

public class CreateAgentFlowDto
{
    [Required]
    [StringLength(128)]
    public string Name { get; set; } = null!;

    [StringLength(512)]
    public string? Description { get; set; }

    /// <summary>
    /// Capped at 64, matching AgentFlowStepInputDto.OutputKey.
    /// </summary>
    [StringLength(64)]
    public string? FinalOutputKey { get; set; }

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Defaults to empty, so a flow with no steps passes validation.
    /// </summary>
    public List<AgentFlowStepInputDto> Steps { get; set; } = [];
}
