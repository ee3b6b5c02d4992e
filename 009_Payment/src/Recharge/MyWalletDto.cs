/*
 * Wallet summary for the current user: point balance and totals, membership level and expiry, and
 * the recharge options allowed by payment settings.
 */
using Membership;
using Volo.Abp.Application.Dtos;

namespace Payment.Recharge;

public class MyWalletDto
{
    public int Balance { get; set; }

    public int TotalRecharged { get; set; }

    public int TotalConsumed { get; set; }

    public int TotalExpired { get; set; }

    /// <summary>即将过期时间（无则为 null）。</summary>
    public DateTime? NextExpireTime { get; set; }

    /// <summary>即将过期的积分数量。</summary>
    public int NextExpirePoints { get; set; }

    public int MemberLevel { get; set; }

    /// <summary>
    /// Computed on each read from MemberLevel, so it has no setter and follows MemberLevel whenever
    /// that changes.
    /// </summary>
    public string MemberLevelDisplayName => MemberLevels.GetDisplayName(MemberLevel);

    public DateTime? MemberExpireTime { get; set; }

    /// <summary>1 元兑换积分数（展示用）。</summary>
    public int PointsPerYuan { get; set; }

    /// <summary>当前支付配置下可用渠道。</summary>
    public List<string> AvailableChannels { get; set; } = new();

    public List<decimal> RechargePresets { get; set; } = new();

    /// <summary>是否允许自定义金额（在线渠道）。</summary>
    public bool AllowCustomAmount { get; set; } = true;

    /// <summary>
    /// The defaults of 1 and 100000 yuan apply whenever nothing else is assigned.
    /// </summary>
    public decimal MinRechargeYuan { get; set; } = 1m;

    public decimal MaxRechargeYuan { get; set; } = 100000m;
}
