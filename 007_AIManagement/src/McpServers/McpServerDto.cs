/*
 * Read model of an MCP server with full audit fields. It mirrors the create and update request:
 * transport, active flag, command, arguments and environment, URL, authentication header settings
 * and timeout.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace AIManagement.McpServers;

public class McpServerDto : FullAuditedEntityDto<Guid>
{
    public string Name { get; set; } = null!;
    public McpServerTransportType TransportType { get; set; }
    public bool IsActive { get; set; }

    public string? Command { get; set; }
    public string[] Arguments { get; set; } = [];
    public Dictionary<string, string> EnvironmentVariables { get; set; } = new();

    public string? Url { get; set; }

    public McpServerAuthenticationType AuthenticationType { get; set; }
    public string? AuthHeaderName { get; set; }
    public string? AuthHeaderValue { get; set; }

    public int? TimeoutMs { get; set; }
}
