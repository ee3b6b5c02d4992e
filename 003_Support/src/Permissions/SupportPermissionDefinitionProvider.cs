/*
 * Registers the Support permission group with a ticket permission and a child management
 * permission, both available on host and tenant sides, enabled by default, and with display names
 * localized through SupportResource.
 */
using Support.Localization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;

namespace Support.Permissions;

/// <summary>
/// Support 模块权限定义。
/// </summary>
public class SupportPermissionDefinitionProvider : PermissionDefinitionProvider
{
    public override void Define(IPermissionDefinitionContext context)
    {
        context.AddGroup("Support", L("Permission:Support"))
            .AddPermission("Support.Tickets", L("Permission:Tickets"), MultiTenancySides.Both, true)
            .AddChild("Support.Tickets.Manage", L("Permission:Tickets.Manage"), MultiTenancySides.Both, true);
    }

    private static LocalizableString L(string name) => LocalizableString.Create<SupportResource>(name);
}
