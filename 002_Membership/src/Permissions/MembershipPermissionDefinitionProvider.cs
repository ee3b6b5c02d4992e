/*
 * Registers the Membership permission group. It holds a plan-management permission with create,
 * update and delete children, and a user-points permission with an adjust child, all labeled from
 * the Membership resource.
 */
using Membership.Localization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Localization;

namespace Membership.Permissions;

public class MembershipPermissionDefinitionProvider : PermissionDefinitionProvider
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = context.AddGroup(MembershipPermissions.GroupName, L("Permission:Membership"));

        var plans = group.AddPermission(
            MembershipPermissions.MembershipPlans.Default,
            L("Permission:MembershipPlans"));
        // The child permissions are nested under the plan permission in ABP's permission tree, so
        // they appear beneath it when permissions are granted.
        plans.AddChild(MembershipPermissions.MembershipPlans.Create, L("Permission:Create"));
        plans.AddChild(MembershipPermissions.MembershipPlans.Update, L("Permission:Update"));
        plans.AddChild(MembershipPermissions.MembershipPlans.Delete, L("Permission:Delete"));

        var points = group.AddPermission(
            MembershipPermissions.UserPoints.Default,
            L("Permission:UserPoints"));
        points.AddChild(MembershipPermissions.UserPoints.Adjust, L("Permission:AdjustPoints"));
    }

    /// <summary>
    /// Wraps a key as a LocalizableString of MembershipResource, resolved later in the current
    /// culture rather than at definition time.
    /// </summary>
    private static LocalizableString L(string name)
        => LocalizableString.Create<MembershipResource>(name);
}
