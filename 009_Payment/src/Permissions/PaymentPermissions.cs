/*
 * Declares the payment permission names and registers them with ABP under one group: an orders
 * permission with mark-paid and refund children, and a settings permission, all available on host
 * and tenant side. Display names come from PaymentResource keys.
 */
using Payment.Localization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Localization;

namespace Payment.Permissions;

public static class PaymentPermissions
{
    public const string GroupName = "Payment";

    /// <summary>充值订单管理（查看列表与单笔）。</summary>
    public static class Orders
    {
        /// <summary>
        /// Names nest by concatenation: "Payment.Orders", then "Payment.Orders.MarkPaid" and
        /// "Payment.Orders.Refund".
        /// </summary>
        public const string Default = GroupName + ".Orders";
        public const string MarkPaid = Default + ".MarkPaid";
        public const string Refund = Default + ".Refund";
    }

    /// <summary>支付配置管理（系统设置菜单下）。</summary>
    public static class Settings
    {
        public const string Default = GroupName + ".Settings";
    }
}

public class PaymentPermissionDefinitionProvider : PermissionDefinitionProvider
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = context.AddGroup(PaymentPermissions.GroupName, L("Permission:Payment"));

        var orders = group.AddPermission(
            PaymentPermissions.Orders.Default,
            L("Permission:Orders"),
            multiTenancySide: MultiTenancySides.Both);

        // Added as children of the orders permission, so they sit beneath it in the permission
        // tree.
        orders.AddChild(
            PaymentPermissions.Orders.MarkPaid,
            L("Permission:MarkOrderPaid"),
            multiTenancySide: MultiTenancySides.Both);

        orders.AddChild(
            PaymentPermissions.Orders.Refund,
            L("Permission:Refund"),
            multiTenancySide: MultiTenancySides.Both);

        group.AddPermission(
            PaymentPermissions.Settings.Default,
            L("Permission:Settings"),
            multiTenancySide: MultiTenancySides.Both);
    }

    /// <summary>
    /// Wraps a key such as "Permission:Orders" in a localizable string that is resolved against
    /// PaymentResource when displayed.
    /// </summary>
    private static LocalizableString L(string name)
        => LocalizableString.Create<PaymentResource>(name);
}
