/*
 * Defines the module's error codes. Each code is a compile-time string constant made by appending
 * a four-digit number to a shared prefix. The first two digits group the codes by area:
 * workspaces, MCP servers, data sources, agents and agent flows. Because they are const strings,
 * any code that references them gets the values embedded when it is built.
 */
namespace AIManagement;

public static class AIManagementErrorCodes
{
    /// <summary>
    /// Every code below is built from this value, so changing it changes all of them at once; for
    /// example, DuplicateWorkspaceName becomes "AIManagement:0001".
    /// </summary>
    public const string Prefix = "AIManagement:";

    // ----- Workspace (0xxx) -----
    public const string DuplicateWorkspaceName = Prefix + "0001";
    public const string WorkspaceNameCannotContainSpaces = Prefix + "0002";
    public const string WorkspaceNotFound = Prefix + "0003";
    public const string WorkspaceIsInactive = Prefix + "0004";
    public const string WorkspaceProviderNotFound = Prefix + "0005";
    public const string CannotDeleteSystemWorkspace = Prefix + "0006";
    public const string SystemWorkspaceNameCannotChange = Prefix + "0007";
    public const string WorkspaceNotConsumable = Prefix + "0008";
    /// <summary>
    /// The compiler does not check these numbers for uniqueness, so a new code must take an unused
    /// number; the workspace group currently runs from 0001 to 0009.
    /// </summary>
    public const string ChatCompletionFailed = Prefix + "0009";

    // ----- MCP Server (010x) -----
    public const string DuplicateMcpServerName = Prefix + "0101";
    public const string McpServerNotFound = Prefix + "0102";
    public const string McpConnectionFailed = Prefix + "0103";

    // ----- Workspace Data Source / RAG (020x) -----
    public const string DataSourceNotFound = Prefix + "0201";
    public const string FileExtensionNotAllowed = Prefix + "0202";
    public const string FileTooLarge = Prefix + "0203";
    public const string EmbedderNotConfigured = Prefix + "0204";
    public const string VectorStoreNotConfigured = Prefix + "0205";
    public const string FileEmpty = Prefix + "0206";
    public const string InvalidOpenAiRequest = Prefix + "0207";

    // ----- Agent (030x) -----
    public const string DuplicateAgentName = Prefix + "0301";
    public const string AgentNotFound = Prefix + "0302";
    public const string AgentDisabled = Prefix + "0303";

    // ----- Agent Flow (040x) -----
    public const string DuplicateAgentFlowName = Prefix + "0401";
    public const string AgentFlowNotFound = Prefix + "0402";
    public const string AgentFlowStepRequired = Prefix + "0403";
    public const string AgentFlowStepOutputKeyDuplicated = Prefix + "0404";
    public const string AgentFlowConditionInvalid = Prefix + "0405";
    public const string AgentFlowOutputKeyNotFound = Prefix + "0406";


}
