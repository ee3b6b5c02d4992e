/*
 * Registers the LabelTemplates group with one Templates permission and four children, including
 * ManageCategories. All display names are resolved through LabelTemplateResource.
 */
using Labeling.Localization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Localization;

namespace Labeling.Permissions;

/// <summary>
/// 标签模板相关权限定义。
///
/// 仅定义权限，不做任何授权检查。
/// </summary>
public class LabelTemplatePermissionDefinitionProvider : PermissionDefinitionProvider
{
    public override void Define(IPermissionDefinitionContext context)
    {
        // The group and its parent reuse the key Permission:LabelTemplates, so both display the
        // same text.
        var group = context.AddGroup("LabelTemplates", L("Permission:LabelTemplates"));

        var permission = group.AddPermission("LabelTemplates.Templates", L("Permission:LabelTemplates"));
        // Every child here uses a template-scoped display key instead of the shared
        // Permission:Create style keys.
        permission.AddChild("LabelTemplates.Templates.Create", L("Permission:LabelTemplates.Create"));
        permission.AddChild("LabelTemplates.Templates.Update", L("Permission:LabelTemplates.Update"));
        permission.AddChild("LabelTemplates.Templates.Delete", L("Permission:LabelTemplates.Delete"));
        permission.AddChild("LabelTemplates.Templates.ManageCategories", L("Permission:LabelTemplates.ManageCategories"));
    }

    private static LocalizableString L(string name) =>
        LocalizableString.Create<LabelTemplateResource>(name);
}
