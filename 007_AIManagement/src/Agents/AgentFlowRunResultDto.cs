/*
 * Outcome of one flow run: the flow, its input, the final output and its key, per-step results, a
 * success flag with an error message, and elapsed milliseconds.
 */
using System;
using System.Collections.Generic;

namespace AIManagement.Agents;

public class AgentFlowRunResultDto
{
    public Guid FlowId { get; set; }
    public string? FlowName { get; set; }
    public string? Input { get; set; }
    public string? FinalOutput { get; set; }
    public string? FinalOutputKey { get; set; }
    public List<AgentFlowRunStepResultDto> Steps { get; set; } = [];
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public long ElapsedMs { get; set; }
}
