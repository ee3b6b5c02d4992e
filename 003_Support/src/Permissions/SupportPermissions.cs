/*
 * Constant permission names for the Support group's ticket features, built as dot-separated
 * strings.
 */
namespace Support.Permissions;

public static class SupportPermissions
{
    public const string GroupName = "Support";

    public static class Tickets
    {
        public const string Default = "Support.Tickets";

        /// <summary>
        /// Evaluates to "Support.Tickets.Manage".
        /// </summary>
        public const string Manage = Default + ".Manage";
    }
}
