/*
 * Source tags recorded on point transactions, with Chinese display names.
 */
namespace Membership;

/// <summary>
/// 积分流水来源标识 —— 写入 UserPoint.Source / PointTransactions.source。
/// </summary>
public static class PointSources
{
    public const string Recharge = "Recharge";
    public const string MembershipBonus = "MembershipBonus";
    public const string Consume = "Consume";
    public const string AdminAdjust = "AdminAdjust";
    public const string Refund = "Refund";
    public const string Welcome = "Welcome";
    public const string Expire = "Expire";

    /// <summary>
    /// An unrecognized tag such as "Foo" is returned unchanged, so a source missing from this list
    /// still shows its raw tag instead of failing.
    /// </summary>
    public static string GetDisplayName(string source) => source switch
    {
        Recharge => "积分充值",
        MembershipBonus => "会员赠送",
        Consume => "AI 消费",
        AdminAdjust => "管理员调整",
        Refund => "退款回滚",
        Welcome => "注册赠送",
        Expire => "积分过期",
        _ => source
    };
}
