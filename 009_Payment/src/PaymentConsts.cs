/*
 * Defines the string codes stored for payment channels, order statuses and order types, each with
 * a lookup that turns a code into a Chinese display label, plus shared length limits and defaults.
 * The DTOs' display-name properties call these lookups, so a code added here also needs a switch
 * arm or it is shown raw.
 */
namespace Payment;

public static class PaymentChannels
{
    public const string Alipay = "Alipay";
    public const string WeChatPay = "WeChatPay";
    public const string Mock = "Mock";

    /// <summary>
    /// All lists the three channels in declaration order; a channel constant added above but not
    /// here is left out of it.
    /// </summary>
    public static readonly string[] All = { Alipay, WeChatPay, Mock };

    /// <summary>
    /// Matching is exact and case-sensitive: "alipay" or any unknown code falls through to the
    /// discard and comes back unchanged, and null comes back as null.
    /// </summary>
    public static string GetDisplayName(string channel) =>
        channel switch
        {
            Alipay => "支付宝",
            WeChatPay => "微信支付",
            Mock => "模拟支付",
            _ => channel
        };
}

public static class OrderStatus
{
    public const string Pending = "Pending";
    public const string Paid = "Paid";
    public const string Closed = "Closed";
    public const string Failed = "Failed";

    public static string GetDisplayName(string status) =>
        status switch
        {
            Pending => "待支付",
            Paid => "已支付",
            Closed => "已关闭",
            Failed => "支付失败",
            _ => status
        };
}

public static class OrderTypes
{
    public const string PointRecharge = "PointRecharge";
    public const string Membership = "Membership";

    public static string GetDisplayName(string type) =>
        type switch
        {
            PointRecharge => "积分充值",
            Membership => "会员购买",
            _ => type
        };
}

public static class PaymentConsts
{
    /// <summary>默认 1 元换 100 积分（无充值方案时的兜底）。</summary>
    public const int DefaultPointsPerYuan = 100;

    public const int MaxOrderNoLength = 64;
    public const int MaxPlanNameLength = 128;
    public const int MaxRemarkLength = 512;
    public const int MaxExternalTradeNoLength = 128;
    public const int MaxSubjectLength = 256;

    /// <summary>待支付订单过期时间（分钟）。</summary>
    public const int OrderExpireMinutes = 30;

    /// <summary>默认充值档位（元）。</summary>
    public static readonly decimal[] DefaultRechargePresets = { 10m, 50m, 100m, 500m, 1000m };
}
