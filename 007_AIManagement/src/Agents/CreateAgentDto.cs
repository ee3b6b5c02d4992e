/*
 * Request to create an agent, which the update request also inherits. Name and workspace are
 * required, and text fields are capped by AgentConsts limits. MCP server and data source ids
 * default to empty lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AIManagement.Agents;

public class CreateAgentDto
{
    [Required]
    [StringLength(AgentConsts.MaxNameLength)]
    public string Name { get; set; } = null!;

    [StringLength(AgentConsts.MaxDescriptionLength)]
    public string? Description { get; set; }

    [Required]
    public Guid WorkspaceId { get; set; }

    [StringLength(AgentConsts.MaxSystemPromptLength)]
    public string? SystemPrompt { get; set; }

    /// <summary>
    /// When set, must lie between -1 and 2 inclusive; null skips the range check.
    /// </summary>
    [Range(-1, 2)]
    public float? Temperature { get; set; }

    public bool UseKnowledgeBase { get; set; } = true;

    public bool IsEnabled { get; set; } = true;

    public List<Guid> McpServerIds { get; set; } = [];

    public List<Guid> DataSourceIds { get; set; } = [];
}
