/*
 * Three transport kinds for reaching an MCP server, numbered 0 to 2, with Stdio as 0.
 */
namespace AIManagement.McpServers;

public enum McpServerTransportType
{
    Stdio = 0,
    Sse = 1,
    StreamableHttp = 2
}
