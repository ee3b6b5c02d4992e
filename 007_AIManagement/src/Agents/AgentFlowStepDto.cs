/*
 * Read model of one flow step: its order, the agent it runs, its mode, input template, output key
 * and optional condition.
 */
using System;

namespace AIManagement.Agents;

public class AgentFlowStepDto
{
    public Guid Id { get; set; }
    public int Order { get; set; }
    public Guid AgentId { get; set; }
    public string? AgentName { get; set; }
    public AgentFlowStepMode Mode { get; set; }
    public string? InputTemplate { get; set; }
    public string OutputKey { get; set; } = null!;
    public string? Condition { get; set; }
}
