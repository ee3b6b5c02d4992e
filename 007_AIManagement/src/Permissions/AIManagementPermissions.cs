/*
 * Permission name constants built by concatenation from GroupName; for example, Agents.Create is
 * "AIManagement.Agents.Create". Nested static classes group the names per area. GetAll collects
 * every public constant through reflection.
 */
using Volo.Abp.Reflection;

namespace AIManagement.Permissions;

public static class AIManagementPermissions
{
    public const string GroupName = "AIManagement";

    /// <summary>
    /// Spelled out in full rather than built from GroupName, so it does not share the
    /// "AIManagement." prefix.
    /// </summary>
    public const string WorkspaceConsume = "Volo.AIManagement.Workspaces.Workspace.Consume";

    /// <summary>
    /// Returns every public constant of this class and its nested classes. That includes GroupName
    /// ("AIManagement") and WorkspaceConsume along with the permission names, so any public const
    /// added here also joins the result.
    /// </summary>
    public static string[] GetAll()
    {
        return ReflectionHelper.GetPublicConstantsRecursively(typeof(AIManagementPermissions));
    }

    public static class AgentFlows
    {
        /// <summary>
        /// Default is the parent name, and each child appends a suffix, as in
        /// "AIManagement.AgentFlows.Run".
        /// </summary>
        public const string Default = GroupName + ".AgentFlows";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
        public const string Run = Default + ".Run";
    }

    public static class Agents
    {
        public const string Default = GroupName + ".Agents";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
    }

    public static class McpServers
    {
        public const string Default = GroupName + ".McpServers";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
    }

    public static class WorkspaceDataSources
    {
        public const string Default = GroupName + ".WorkspaceDataSources";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
        public const string Download = Default + ".Download";
        public const string ReIndex = Default + ".ReIndex";
    }

    public static class Workspaces
    {
        public const string Default = GroupName + ".Workspaces";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
        public const string Playground = Default + ".Playground";
        public const string ManagePermissions = Default + ".ManagePermissions";
    }
}
