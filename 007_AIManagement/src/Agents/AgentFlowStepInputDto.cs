/*
 * Step definition sent when creating or updating a flow. Its text lengths are capped by
 * AgentConsts limits, and an agent and an output key are required.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AIManagement.Agents;

public class AgentFlowStepInputDto
{
    /// <summary>
    /// Nullable, so a step may be sent without an id.
    /// </summary>
    public Guid? Id { get; set; }
    public int Order { get; set; }

    [Required]
    public Guid AgentId { get; set; }

    public AgentFlowStepMode Mode { get; set; }

    [StringLength(AgentConsts.MaxInputTemplateLength)]
    public string? InputTemplate { get; set; }

    [Required]
    [StringLength(AgentConsts.MaxOutputKeyLength)]
    public string OutputKey { get; set; } = null!;

    [StringLength(AgentConsts.MaxConditionLength)]
    public string? Condition { get; set; }
}
