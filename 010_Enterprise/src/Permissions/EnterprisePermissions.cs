/*
 * Permission name constants built by dotted joining; for example Members.Manage is
 * Enterprise.Members.Manage, and each child extends its parent's Default string.
 */
namespace Enterprise.Permissions;

public static class EnterprisePermissions
{
    /// <summary>
    /// Also passed as the permission group name when the provider registers the group.
    /// </summary>
    public const string GroupName = "Enterprise";

    public static class Enterprises
    {
        public const string Default = GroupName + ".Enterprises";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
    }

    public static class Members
    {
        public const string Default = GroupName + ".Members";
        public const string Manage = Default + ".Manage";
        public const string ResetPassword = Default + ".ResetPassword";
    }
}
