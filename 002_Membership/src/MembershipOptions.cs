using Membership.Entitlements;
using Membership.Points;

namespace Membership;

/// <summary>
/// 站点会员/积分运行时选项 —— 从配置节 Membership 加载。
/// 标签配额、席位上限按会员等级分别配置（null = 未配置）；
/// 布尔型权益按功能配置所需的会员等级（见 <see cref="EntitlementOptions"/>）。
/// </summary>
public class MembershipOptions
{
    /// <summary>配置节名称：Membership。</summary>
    public const string SectionName = "Membership";

    /// <summary>
    /// 注册赠送积分 —— 每个新用户获得的初始积分数（从配置 Membership:WelcomePoints 读取，默认 1000）。
    /// 赠送流水 source = Welcome, 过期时间 = 获得时刻 + WelcomePointsValidityMonths 个月。
    /// </summary>
    public int WelcomePoints { get; set; } = 1000;

    /// <summary>
    /// 注册赠送积分的有效期（月）—— 从获得时刻起算（默认 3 个月）。
    /// </summary>
    public int WelcomePointsValidityMonths { get; set; } = 3;

    /// <summary>
    /// 购买所得积分（会员赠送点数 + 积分充值）的统一有效期（月）—— 从**获得时刻**起算（默认 24 个月）。
    /// 注册赠送积分的有效期见 <see cref="WelcomePointsValidityMonths"/>。
    /// </summary>
    public int PurchasedPointsValidityMonths { get; set; } = 24;

    /// <summary>
    /// 各场景扣费点数（配置 Membership:Points）。
    /// </summary>
    public PointChargeRates Points { get; set; } = new();

    /// <summary>每个会员等级的**标签数量上限**（null = 未配置）。</summary>
    public LabelQuotaOptions MaxLabels { get; set; } = new();

    /// <summary>**布尔开关式权益**各自开放所需的会员等级（配置 Membership:Entitlements）。</summary>
    public EntitlementOptions Entitlements { get; set; } = new();

    /// <summary>每个会员等级的协作席位（Seat）**数量上限**（null = 未配置）。</summary>
    public SeatQuotaOptions MaxSeats { get; set; } = new();

    /// <summary>
    /// 企业方案是否**必须先联系销售才能使用**。
    /// - true（默认）：企业方案(Enterprise)无法直接购买使用。
    /// - false：企业方案与其它方案一样可直接购买使用。
    /// 配置键：Membership:EnterpriseRequiresContact。
    /// </summary>
    public bool EnterpriseRequiresContact { get; set; } = true;

    /// <summary>
    /// 企业方案“联系销售”的跳转路径（相对路径，可带查询串）。当 <see cref="EnterpriseRequiresContact"/> = true 且前端需要引导用户走线下咨询时，跳到该路径。
    /// 配置键：Membership:SalesContactPath；默认 `/contact?topic=enterprise`。
    /// </summary>
    public string SalesContactPath { get; set; } = "/contact?topic=enterprise";

}

/// <summary>
/// **标签数量**按会员等级的上限表（全可空 —— null = 未配置）。
/// 绝对数量，不是点数/百分比。等级高于企业版时按企业版取值。
/// </summary>
public class LabelQuotaOptions
{
    public int? Normal { get; set; }
    public int? Member { get; set; }
    public int? Professional { get; set; }
    public int? Enterprise { get; set; }

    /// <summary>
    /// Levels above Enterprise map to Enterprise, and every other unmatched level falls back to
    /// Normal. For example, level 5 returns Enterprise and level -1 returns Normal.
    /// </summary>
    public int? For(int level) => level switch
    {
        MemberLevels.Member => Member,
        MemberLevels.Professional => Professional,
        >= MemberLevels.Enterprise => Enterprise,
        _ => Normal
    };
}

/// <summary>
/// **布尔开关式权益**按 <see cref="EntitlementKeys"/> 逐项配置所需的会员等级（见 <see cref="MemberLevels"/>）。
/// 未知键返回 0。
/// </summary>
public class EntitlementOptions
{
    /// <summary>
    /// Each default is the minimum level: 1 = Member, 2 = Professional, 3 = Enterprise.
    /// AiSpecificationParse is 0, the Normal level.
    /// </summary>
    public int AiAssistant { get; set; } = 1;
    public int AiSpecificationParse { get; set; }
    public int ExternalDataSources { get; set; } = 2;
    public int PrintRecords { get; set; } = 2;
    public int ComplianceReport { get; set; } = 2;
    public int CustomerApiKeys { get; set; } = 3;
    public int EnterpriseSpace { get; set; } = 3;
    public int DesignerFonts { get; set; } = 1;

    /// <summary>
    /// An unknown or misspelt key returns 0, the Normal level, so a new key needs a case here and a
    /// property to get any other level.
    /// </summary>
    public int For(string entitlementKey) => entitlementKey switch
    {
        EntitlementKeys.AiAssistant => AiAssistant,
        EntitlementKeys.AiSpecificationParse => AiSpecificationParse,
        EntitlementKeys.ExternalDataSources => ExternalDataSources,
        EntitlementKeys.PrintRecords => PrintRecords,
        EntitlementKeys.ComplianceReport => ComplianceReport,
        EntitlementKeys.CustomerApiKeys => CustomerApiKeys,
        EntitlementKeys.EnterpriseSpace => EnterpriseSpace,
        EntitlementKeys.DesignerFonts => DesignerFonts,
        _ => 0
    };
}

/// <summary>
/// 协作席位（Seat）**数量上限**按会员等级的上限表（全可空 —— null = 未配置）。
/// 绝对数量（席位个数），不是点数/百分比。等级高于企业版时按企业版取值。
/// </summary>
public class SeatQuotaOptions
{
    public int? Normal { get; set; }
    public int? Member { get; set; }
    public int? Professional { get; set; }
    public int? Enterprise { get; set; }

    /// <summary>
    /// This uses the same mapping as LabelQuotaOptions.For. A null result means the level has no
    /// configured seat cap.
    /// </summary>
    public int? For(int level) => level switch
    {
        MemberLevels.Member => Member,
        MemberLevels.Professional => Professional,
        >= MemberLevels.Enterprise => Enterprise,
        _ => Normal
    };
}
