/*
 * Registers the Enterprise permission group with two parent permissions, one for enterprises with
 * create, update and delete children and one for members with manage and reset-password children.
 * Every permission is marked for both host and tenant sides, and every display name is a key
 * resolved from EnterpriseResource.
 */
using Enterprise.Localization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;

namespace Enterprise.Permissions;

public class EnterprisePermissionDefinitionProvider : PermissionDefinitionProvider
{
    public override void Define(IPermissionDefinitionContext context)
    {
        // The group and the enterprises parent permission share the Permission:Enterprise text, so
        // both show the same label.
        var enterpriseGroup = context.AddGroup(
            EnterprisePermissions.GroupName,
            L("Permission:Enterprise"));

        // MultiTenancySides.Both lets the permission be granted on the host side as well as inside
        // a tenant; the children below set the same value.
        var enterprisesPermission = enterpriseGroup.AddPermission(
            EnterprisePermissions.Enterprises.Default,
            L("Permission:Enterprise"),
            multiTenancySides: MultiTenancySides.Both);
        enterprisesPermission.AddChild(
            EnterprisePermissions.Enterprises.Create,
            L("Permission:Create"),
            multiTenancySides: MultiTenancySides.Both);
        enterprisesPermission.AddChild(
            EnterprisePermissions.Enterprises.Update,
            L("Permission:Update"),
            multiTenancySides: MultiTenancySides.Both);
        enterprisesPermission.AddChild(
            EnterprisePermissions.Enterprises.Delete,
            L("Permission:Delete"),
            multiTenancySides: MultiTenancySides.Both);

        var membersPermission = enterpriseGroup.AddPermission(
            EnterprisePermissions.Members.Default,
            L("Permission:EnterpriseMembers"),
            multiTenancySides: MultiTenancySides.Both);
        // Manage reuses the generic Permission:Update text, so it shows the same label as the
        // enterprise Update child.
        membersPermission.AddChild(
            EnterprisePermissions.Members.Manage,
            L("Permission:Update"),
            multiTenancySides: MultiTenancySides.Both);
        membersPermission.AddChild(
            EnterprisePermissions.Members.ResetPassword,
            L("Permission:ResetPassword"),
            multiTenancySides: MultiTenancySides.Both);
    }

    /// <summary>
    /// Wraps a key as text resolved later from EnterpriseResource, so labels are translated when
    /// shown, not when defined.
    /// </summary>
    private static LocalizableString L(string name)
    {
        return LocalizableString.Create<EnterpriseResource>(name);
    }
}
