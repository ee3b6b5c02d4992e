/*
 * Four authentication choices for an MCP server, fixed at 0 to 3, with None as 0.
 */
namespace AIManagement.McpServers;

public enum McpServerAuthenticationType
{
    None = 0,
    ApiKey = 1,
    BearerToken = 2,
    CustomHeader = 3
}
