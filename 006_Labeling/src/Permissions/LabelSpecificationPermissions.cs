/*
 * Permission name constants for label specifications, each formed as GroupName plus a section plus
 * an operation.
 */
using Volo.Abp.Authorization;
using Volo.Abp.Localization;
using Volo.Abp.Reflection;

namespace Labeling.Permissions;

/// <summary>
/// 标签规范模块权限常量。
/// </summary>
public static class LabelSpecificationPermissions
{
    public const string GroupName = "LabelSpecification";

    public static class Specifications
    {
        public const string Default = GroupName + ".Specifications";
        public const string Create = Default + ".Create";
        /// <summary>
        /// Parse and Download sit beside the CRUD names; Parse resolves to
        /// "LabelSpecification.Specifications.Parse".
        /// </summary>
        public const string Parse = Default + ".Parse";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
        public const string Download = Default + ".Download";
    }
}
