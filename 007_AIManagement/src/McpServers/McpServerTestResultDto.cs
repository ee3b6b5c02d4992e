/*
 * Outcome of an MCP server test: a success flag, an error message and a list of tool names.
 */
using System.Collections.Generic;

namespace AIManagement.McpServers;

public class McpServerTestResultDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<string> Tools { get; set; } = [];
}
