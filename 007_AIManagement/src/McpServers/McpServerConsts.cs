/*
 * Length limits for MCP server fields, ranging from 128 for the name up to 4096 for environment
 * variables, the largest.
 */
namespace AIManagement.McpServers;

public static class McpServerConsts
{
    public const int MaxNameLength = 128;
    public const int MaxCommandLength = 512;
    public const int MaxArgumentsLength = 2048;
    public const int MaxEnvironmentVariablesLength = 4096;
    public const int MaxUrlLength = 512;
    public const int MaxAuthHeaderNameLength = 128;
    public const int MaxAuthHeaderValueLength = 2048;
}
