namespace Membership;

/// <summary>
/// 会员与支付模块常量。
/// </summary>
public static class MembershipConsts
{
    /// <summary>订单号最大长度。</summary>
    public const int MaxOrderNoLength = 64;

    /// <summary>会员方案编码最大长度。</summary>
    public const int MaxPlanCodeLength = 64;

    /// <summary>会员方案名称最大长度。</summary>
    public const int MaxPlanNameLength = 128;

    /// <summary>备注最大长度。</summary>
    public const int MaxRemarkLength = 512;
}
