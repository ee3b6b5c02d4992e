/*
 * The workspace fields are the model provider and model name with an optional API key and base
 * URL, plus the prompt, temperature and description. They also set activation, a required
 * permission name, and whether to override system configuration with the embedder and vector store
 * settings. The request also lists linked MCP server ids.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AIManagement.Workspaces;

/// <summary>
/// Shared shape for create/update workspace requests.
/// </summary>
public abstract class CreateUpdateWorkspaceDtoBase
{
    [Required]
    [StringLength(WorkspaceConsts.MaxNameLength, MinimumLength = 1)]
    [RegularExpression(@"^\S+$", ErrorMessage = "Workspace name cannot contain spaces.")]
    public string Name { get; set; } = null!;

    [Required]
    [StringLength(WorkspaceConsts.MaxProviderLength)]
    public string Provider { get; set; } = null!;

    [Required]
    [StringLength(WorkspaceConsts.MaxModelNameLength)]
    public string ModelName { get; set; } = null!;

    [StringLength(WorkspaceConsts.MaxApiKeyLength)]
    public string? ApiKey { get; set; }

    [StringLength(WorkspaceConsts.MaxApiBaseUrlLength)]
    [Url]
    public string? ApiBaseUrl { get; set; }

    [StringLength(WorkspaceConsts.MaxSystemPromptLength)]
    public string? SystemPrompt { get; set; }

    /// <summary>
    /// When set, must be 0 to 2, which is narrower than the agent request's -1 to 2; null passes.
    /// </summary>
    [Range(0f, 2f)]
    public float? Temperature { get; set; }

    [StringLength(WorkspaceConsts.MaxDescriptionLength)]
    public string? Description { get; set; }

    public bool IsActive { get; set; } = true;

    [StringLength(WorkspaceConsts.MaxRequiredPermissionNameLength)]
    public string? RequiredPermissionName { get; set; }

    public bool OverrideSystemConfiguration { get; set; }

    /// <summary>
    /// The embedder and vector store provider lengths use literal limits, while VectorStoreSettings
    /// uses a WorkspaceConsts value.
    /// </summary>
    [StringLength(64)]
    public string? EmbedderProvider { get; set; }

    [StringLength(128)]
    public string? EmbedderModelName { get; set; }

    [StringLength(1024)]
    public string? EmbedderApiKey { get; set; }

    [StringLength(512)]
    public string? EmbedderApiBaseUrl { get; set; }

    [StringLength(64)]
    public string? VectorStoreProvider { get; set; }

    [StringLength(WorkspaceConsts.MaxVectorStoreSettingsLength)]
    public string? VectorStoreSettings { get; set; }

    public List<Guid> McpServerIds { get; set; } = [];
}

/// <summary>
/// Create and update add nothing to the base and share all its checks.
/// </summary>
public class CreateWorkspaceDto : CreateUpdateWorkspaceDtoBase;

public class UpdateWorkspaceDto : CreateUpdateWorkspaceDtoBase;
