/*
 * Name, transport type and authentication type are required. Command, arguments and environment
 * variables sit beside an optional URL, optional auth header name and value, and a bounded
 * timeout.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AIManagement.McpServers;

/// <summary>
/// Shared shape for create/update MCP server requests.
/// </summary>
public abstract class CreateUpdateMcpServerDtoBase
{
    [Required]
    [StringLength(McpServerConsts.MaxNameLength)]
    public string Name { get; set; } = null!;

    [Required]
    public McpServerTransportType TransportType { get; set; }

    public bool IsActive { get; set; } = true;

    [StringLength(McpServerConsts.MaxCommandLength)]
    public string? Command { get; set; }

    public string[] Arguments { get; set; } = [];

    public Dictionary<string, string> EnvironmentVariables { get; set; } = new();

    /// <summary>
    /// When present, must be an absolute http, https or ftp URL; null passes.
    /// </summary>
    [StringLength(McpServerConsts.MaxUrlLength)]
    [Url]
    public string? Url { get; set; }

    [Required]
    public McpServerAuthenticationType AuthenticationType { get; set; }

    [StringLength(McpServerConsts.MaxAuthHeaderNameLength)]
    public string? AuthHeaderName { get; set; }

    [StringLength(McpServerConsts.MaxAuthHeaderValueLength)]
    public string? AuthHeaderValue { get; set; }

    /// <summary>
    /// When set, must be 1,000 to 600,000 milliseconds, which is 1 second to 10 minutes; null
    /// passes.
    /// </summary>
    [Range(1_000, 600_000)]
    public int? TimeoutMs { get; set; }
}

public class CreateMcpServerDto : CreateUpdateMcpServerDtoBase;

/// <summary>
/// Update derives from create, so it inherits every field and check.
/// </summary>
public class UpdateMcpServerDto : CreateMcpServerDto;
