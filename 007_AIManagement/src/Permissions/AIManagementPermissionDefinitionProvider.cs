/*
 * Registers this module's permission tree with ABP under one AIManagement group. The group holds
 * parent permissions for workspaces, MCP servers, workspace data sources, agents and agent flows.
 * Each parent has create, update and delete children plus extras such as playground, manage
 * permissions, download, re-index and run. Names come from AIManagementPermissions, and display
 * texts are localization keys resolved through AIManagementResource via L. A separate
 * workspace-consume permission is also added but disabled.
 */
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Localization;

namespace AIManagement.Permissions;

public class AIManagementPermissionDefinitionProvider : PermissionDefinitionProvider
{
    public override void Define(IPermissionDefinitionContext context)
    {
        // Permission names and display keys are independent, so one "Permission:Create" key labels
        // every Create child.
        var group = context.AddGroup(AIManagementPermissions.GroupName, L("Permission:AIManagement"));

        var workspaces = group.AddPermission(AIManagementPermissions.Workspaces.Default, L("Permission:Workspaces"));
        workspaces.AddChild(AIManagementPermissions.Workspaces.Create, L("Permission:Create"));
        workspaces.AddChild(AIManagementPermissions.Workspaces.Update, L("Permission:Update"));
        workspaces.AddChild(AIManagementPermissions.Workspaces.Delete, L("Permission:Delete"));
        workspaces.AddChild(AIManagementPermissions.Workspaces.Playground, L("Permission:Workspaces.Playground"));
        workspaces.AddChild(AIManagementPermissions.Workspaces.ManagePermissions, L("Permission:Workspaces.ManagePermissions"));

        var workspaceConsume = group.AddPermission(AIManagementPermissions.WorkspaceConsume, L("Permission:WorkspaceConsume"));
        // ABP treats a disabled permission as not granted. Its name does not start with GroupName,
        // unlike the others, yet it is defined in this group.
        workspaceConsume.IsEnabled = false;

        var mcpServers = group.AddPermission(AIManagementPermissions.McpServers.Default, L("Permission:McpServers"));
        mcpServers.AddChild(AIManagementPermissions.McpServers.Create, L("Permission:Create"));
        mcpServers.AddChild(AIManagementPermissions.McpServers.Update, L("Permission:Update"));
        mcpServers.AddChild(AIManagementPermissions.McpServers.Delete, L("Permission:Delete"));

        var dataSources = group.AddPermission(AIManagementPermissions.WorkspaceDataSources.Default, L("Permission:WorkspaceDataSources"));
        dataSources.AddChild(AIManagementPermissions.WorkspaceDataSources.Create, L("Permission:Create"));
        dataSources.AddChild(AIManagementPermissions.WorkspaceDataSources.Update, L("Permission:Update"));
        dataSources.AddChild(AIManagementPermissions.WorkspaceDataSources.Delete, L("Permission:Delete"));
        dataSources.AddChild(AIManagementPermissions.WorkspaceDataSources.Download, L("Permission:WorkspaceDataSources.Download"));
        dataSources.AddChild(AIManagementPermissions.WorkspaceDataSources.ReIndex, L("Permission:WorkspaceDataSources.ReIndex"));

        var agents = group.AddPermission(AIManagementPermissions.Agents.Default, L("Permission:Agents"));
        agents.AddChild(AIManagementPermissions.Agents.Create, L("Permission:Create"));
        agents.AddChild(AIManagementPermissions.Agents.Update, L("Permission:Update"));
        agents.AddChild(AIManagementPermissions.Agents.Delete, L("Permission:Delete"));

        var agentFlows = group.AddPermission(AIManagementPermissions.AgentFlows.Default, L("Permission:AgentFlows"));
        agentFlows.AddChild(AIManagementPermissions.AgentFlows.Create, L("Permission:Create"));
        agentFlows.AddChild(AIManagementPermissions.AgentFlows.Update, L("Permission:Update"));
        agentFlows.AddChild(AIManagementPermissions.AgentFlows.Delete, L("Permission:Delete"));
        // Run is a separate child from Update, so granting one does not grant the other.
        agentFlows.AddChild(AIManagementPermissions.AgentFlows.Run, L("Permission:AgentFlows.Run"));
    }

    /// <summary>
    /// Wraps a key as a localizable string bound to AIManagementResource; it is resolved to text at
    /// display time.
    /// </summary>
    private static LocalizableString L(string name)
    {
        return LocalizableString.Create<Localization.AIManagementResource>(name);
    }
}
