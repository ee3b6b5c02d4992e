/*
 * Registers the LabelSpecification group with one Specifications permission and five children:
 * Create, Parse, Update, Delete and Download. All display names are resolved through
 * LabelSpecificationResource.
 */
using Labeling.Localization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Localization;

namespace Labeling.Permissions;

/// <summary>
/// 标签规范相关权限定义。
///
/// 和标签库 / 标签模板一致：只定义权限，不做授权检查。
/// </summary>
public class LabelSpecificationPermissionDefinitionProvider : PermissionDefinitionProvider
{
    public override void Define(IPermissionDefinitionContext context)
    {
        // The group and its single parent both use the display key Permission:LabelSpecifications,
        // so they show the same text.
        var group = context.AddGroup("LabelSpecification", L("Permission:LabelSpecifications"));

        var permission = group.AddPermission("LabelSpecification.Specifications", L("Permission:LabelSpecifications"));
        permission.AddChild("LabelSpecification.Specifications.Create", L("Permission:Create"));
        // Parse and Download use specification-scoped keys, while Create, Update and Delete use
        // the shared generic keys.
        permission.AddChild("LabelSpecification.Specifications.Parse", L("Permission:LabelSpecifications.Parse"));
        permission.AddChild("LabelSpecification.Specifications.Update", L("Permission:Update"));
        permission.AddChild("LabelSpecification.Specifications.Delete", L("Permission:Delete"));
        permission.AddChild("LabelSpecification.Specifications.Download", L("Permission:LabelSpecifications.Download"));
    }

    private static LocalizableString L(string name) =>
        LocalizableString.Create<LabelSpecificationResource>(name);
}
