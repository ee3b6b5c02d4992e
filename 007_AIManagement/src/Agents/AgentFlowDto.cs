/*
 * Read model of an agent flow: its name, description and enabled flag, the key whose value becomes
 * the final output, its ordered steps and its creation time.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace AIManagement.Agents;

public class AgentFlowDto : EntityDto<Guid>
{
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public string? FinalOutputKey { get; set; }
    public bool IsEnabled { get; set; } = true;
    public List<AgentFlowStepDto> Steps { get; set; } = [];
    public DateTime CreationTime { get; set; }
}
