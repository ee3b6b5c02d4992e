/*
 * Read model of a workspace with full audit fields. It returns the request's model, prompt,
 * embedder and vector store settings. It adds ApplicationName and IsSystem, which the create and
 * update requests do not set.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace AIManagement.Workspaces;

public class WorkspaceDto : FullAuditedEntityDto<Guid>
{
    public string Name { get; set; } = null!;
    public string Provider { get; set; } = null!;
    public string ModelName { get; set; } = null!;
    public string? ApiKey { get; set; }
    public string? ApiBaseUrl { get; set; }
    public string? SystemPrompt { get; set; }
    public float? Temperature { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public string ApplicationName { get; set; } = null!;
    public string? RequiredPermissionName { get; set; }
    public bool IsSystem { get; set; }

    public bool OverrideSystemConfiguration { get; set; }
    public string? EmbedderProvider { get; set; }
    public string? EmbedderModelName { get; set; }
    public string? EmbedderApiKey { get; set; }
    public string? EmbedderApiBaseUrl { get; set; }
    public string? VectorStoreProvider { get; set; }
    public string? VectorStoreSettings { get; set; }

    /// <summary>
    /// MCP servers appear as ids only, whereas AgentDto also lists their names.
    /// </summary>
    public List<Guid> McpServerIds { get; set; } = [];
}
