/*
 * Result of one step in a flow run: its order, agent, output key and mode, whether and why it was
 * skipped, its rendered input and output, tool calls, timing and any error.
 */
using System.Collections.Generic;

namespace AIManagement.Agents;

public class AgentFlowRunStepResultDto
{
    public int Order { get; set; }
    public string? AgentName { get; set; }
    public string? OutputKey { get; set; }
    public AgentFlowStepMode Mode { get; set; }
    public bool Skipped { get; set; }
    public string? SkipReason { get; set; }
    public string? RenderedInput { get; set; }
    public string? Output { get; set; }
    public List<string> ToolCalls { get; set; } = [];
    public long ElapsedMs { get; set; }
    public string? Error { get; set; }
}
