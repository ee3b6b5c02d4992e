/*
 * Request to create a flow, which the update request inherits. The name is required and capped,
 * and FinalOutputKey shares the output-key length limit. Steps default to an empty list.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AIManagement.Agents;

public class CreateAgentFlowDto
{
    [Required]
    [StringLength(AgentConsts.MaxNameLength)]
    public string Name { get; set; } = null!;

    [StringLength(AgentConsts.MaxDescriptionLength)]
    public string? Description { get; set; }

    [StringLength(AgentConsts.MaxOutputKeyLength)]
    public string? FinalOutputKey { get; set; }

    public bool IsEnabled { get; set; } = true;

    public List<AgentFlowStepInputDto> Steps { get; set; } = [];
}
