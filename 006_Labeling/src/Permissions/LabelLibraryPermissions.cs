/*
 * Permission name constants for the label library. Each Default is GroupName plus a section, and
 * each operation name is Default plus a suffix.
 */
using Volo.Abp.Authorization;
using Volo.Abp.Localization;
using Volo.Abp.Reflection;

namespace Labeling.Permissions;

/// <summary>
/// 标签库模块权限常量。
/// </summary>
public static class LabelLibraryPermissions
{
    public const string GroupName = "LabelLibrary";

    public static class Documents
    {
        public const string Default = GroupName + ".Documents";
        /// <summary>
        /// Resolves to "LabelLibrary.Documents.Create"; Folders follows the same pattern, for
        /// example "LabelLibrary.Folders.Delete".
        /// </summary>
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
    }

    public static class Folders
    {
        public const string Default = GroupName + ".Folders";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
    }
}
