/*
 * Wraps a membership plan DTO for display, turning its price, duration, bonus points, description
 * and features into formatted text and visibility flags.
 */
using Membership.Membership;

namespace BelreLia.Models;

public sealed class MembershipPlanCard
{
    public MembershipPlanCard(MembershipPlanDto plan) => Plan = plan;

    public MembershipPlanDto Plan { get; }
    public string Name => Plan.Name;
    public string LevelName => Plan.LevelDisplayName;
    public string PriceText => $"¥{Plan.PriceYuan:0.##}";
    /// <summary>
    /// Shown only when an original price exists and exceeds the current price.
    /// </summary>
    public bool HasOriginalPrice => Plan.OriginalPriceYuan is { } original && original > Plan.PriceYuan;
    public string OriginalPriceText => HasOriginalPrice ? $"¥{Plan.OriginalPriceYuan:0.##}" : string.Empty;
    public string DurationText => Plan.DurationDays > 0
        ? $"{Plan.DurationDays} 天有效期" : "不含会员时长";
    /// <summary>
    /// Long periods use 365-day years and shorter ones 30-day months: 365 days gives 12 months and
    /// 90 gives 3. Math.Round rounds halves to even, so 75 days gives 2. Zero or negative durations
    /// fall back to the plan name.
    /// </summary>
    public string DurationTitle => Plan.DurationDays switch
    {
        >= 300 => $"{Math.Max(1, (int)Math.Round(Plan.DurationDays / 365d * 12))} 个月",
        >= 28 => $"{Math.Max(1, (int)Math.Round(Plan.DurationDays / 30d))} 个月",
        > 0 => $"{Plan.DurationDays} 天",
        _ => Name
    };
    public string BonusText => Plan.BonusPoints > 0
        ? $"含 {Plan.BonusPoints:N0} 积分" : string.Empty;
    public bool HasBonus => Plan.BonusPoints > 0;
    public string Description => Plan.Description ?? string.Empty;
    public bool HasDescription => !string.IsNullOrWhiteSpace(Plan.Description);
    public string FeatureText => string.Join("\n", Plan.Features);
    public bool HasFeatures => Plan.Features.Count > 0;
    /// <summary>
    /// Plans at level 3 or higher are flagged for contact, and CanBuy turns false for them.
    /// </summary>
    public bool RequiresContact => Plan.Level >= 3;
    public bool CanBuy => !RequiresContact;
}
