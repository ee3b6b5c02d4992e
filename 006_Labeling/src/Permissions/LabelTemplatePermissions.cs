/*
 * Permission name constants for the label template library, composed from GroupName by
 * concatenation.
 */
using Volo.Abp.Authorization;
using Volo.Abp.Localization;
using Volo.Abp.Reflection;

namespace Labeling.Permissions;

/// <summary>
/// 标签模板模块权限常量。
/// </summary>
public static class LabelTemplatePermissions
{
    public const string GroupName = "LabelTemplates";

    public static class Templates
    {
        public const string Default = GroupName + ".Templates";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
        /// <summary>
        /// Category management is a single name, "LabelTemplates.Templates.ManageCategories",
        /// rather than separate create, update and delete names.
        /// </summary>
        public const string ManageCategories = Default + ".ManageCategories";
    }
}
