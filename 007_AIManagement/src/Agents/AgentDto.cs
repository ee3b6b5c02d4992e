/*
 * Read model of an agent. It carries its workspace reference and display names, prompt and
 * temperature settings, and its knowledge-base and enabled flags. It also lists the ids and names
 * of attached MCP servers and data sources.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace AIManagement.Agents;

public class AgentDto : EntityDto<Guid>
{
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public Guid WorkspaceId { get; set; }
    public string? WorkspaceName { get; set; }
    public string? WorkspaceModelName { get; set; }
    public string? SystemPrompt { get; set; }
    public float? Temperature { get; set; }

    public bool UseKnowledgeBase { get; set; } = true;

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Ids and names come as separate lists; AgentDto itself does not tie their positions together.
    /// </summary>
    public List<Guid> McpServerIds { get; set; } = [];
    public List<string> McpServerNames { get; set; } = [];

    public List<Guid> DataSourceIds { get; set; } = [];
    public List<string> DataSourceNames { get; set; } = [];

    public DateTime CreationTime { get; set; }
}
