/*
 * Permission name constants built by dot-joining, so each name extends its parent's, for example
 * Membership.MembershipPlans.Create.
 */
namespace Membership.Permissions;

public static class MembershipPermissions
{
    public const string GroupName = "Membership";

    public static class MembershipPlans
    {
        public const string Default = GroupName + ".MembershipPlans";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
    }

    public static class UserPoints
    {
        public const string Default = GroupName + ".UserPoints";
        /// <summary>
        /// Resolves to Membership.UserPoints.Adjust.
        /// </summary>
        public const string Adjust = Default + ".Adjust";
    }
}
