/*
 * Transfer objects for managing membership plans. They include a read model, create and update
 * inputs (update reuses create's shape), a paged query input with keyword and active-only filters,
 * and the benefit matrix, which pairs a list of tier columns with feature rows that each hold
 * their own list of cells.
 */
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Membership.Membership;

/// <summary>
/// Read model for one plan; Id comes from EntityDto&lt;Guid&gt;.
/// </summary>
public class MembershipPlanDto : EntityDto<Guid>
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Level { get; set; }
    /// <summary>
    /// Computed from Level on every read and has no setter, so it tracks Level automatically; a
    /// level outside 1–3 shows the free-tier name.
    /// </summary>
    public string LevelDisplayName => MemberLevels.GetDisplayName(Level);
    /// <summary>
    /// Prices are decimal amounts in yuan; the optional original price is null when none is
    /// recorded.
    /// </summary>
    public decimal PriceYuan { get; set; }
    public decimal? OriginalPriceYuan { get; set; }
    public int BonusPoints { get; set; }
    public int DurationDays { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so callers can add features or iterate without a
    /// null check.
    /// </summary>
    public List<string> Features { get; set; } = new();
    public int Sort { get; set; }
    /// <summary>
    /// Plan-level active flag; the error code for inactive plans describes such plans as not
    /// purchasable.
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>方案自带的协作席位上限（null = 沿用站点默认 Membership:MaxSeats）。</summary>
    public int? MaxSeats { get; set; }
}

/// <summary>新建会员方案的入参。</summary>
public class CreateMembershipPlanDto
{
    /// <summary>
    /// Text fields default to an empty string, so an unset code or name arrives as "" rather than
    /// null.
    /// </summary>
    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public int Level { get; set; }

    public decimal PriceYuan { get; set; }

    public decimal? OriginalPriceYuan { get; set; }

    /// <summary>
    /// Bonus points granted with the plan, in whole points.
    /// </summary>
    public int BonusPoints { get; set; }

    /// <summary>有效天数；默认 365。</summary>
    public int DurationDays { get; set; } = 365;

    public string? Description { get; set; }

    /// <summary>
    /// Empty by default, so posting a plan without features yields an empty list.
    /// </summary>
    public List<string> Features { get; set; } = new();

    public int Sort { get; set; }

    /// <summary>
    /// New plans are active unless the caller explicitly sends false.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>更新会员方案的入参（与 Create 同结构，故继承）。</summary>
public class UpdateMembershipPlanDto : CreateMembershipPlanDto
{
}

/// <summary>查询会员方案的入参。</summary>
public class GetMembershipPlanListInput : PagedAndSortedResultRequestDto
{
    /// <summary>方案名称/编码关键字过滤。</summary>
    public string? Filter { get; set; }

    /// <summary>true = 仅返回启用的方案。</summary>
    public bool OnlyActive { get; set; }
}

/// <summary>会员权益矩阵（功能权益-行 × 会员等级-列）。</summary>
public class MembershipBenefitMatrixDto
{
    /// <summary>
    /// Column headers of the matrix, one per member level.
    /// </summary>
    public List<MembershipBenefitTierDto> Tiers { get; set; } = new();
    /// <summary>
    /// Feature rows; each row carries its own cell list for the tier columns.
    /// </summary>
    public List<MembershipBenefitRowDto> Rows { get; set; } = new();
}

/// <summary>会员矩阵的列（功能等级维度，如 免费版/普通会员/高级会员/企业会员）。</summary>
public class MembershipBenefitTierDto
{
    /// <summary>
    /// Holds a MemberLevels value (0–3) identifying the column.
    /// </summary>
    public int Level { get; set; }

    /// <summary>等级显示名（与后台会员等级对齐）。</summary>
    public string LevelDisplayName { get; set; } = string.Empty;

    /// <summary>列说明（如「标准版」）。</summary>
    public string? Description { get; set; }
}

/// <summary>矩阵的一行（功能权益，如 积分充值/AI 对话）。</summary>
public class MembershipBenefitRowDto
{
    /// <summary>功能权益名称。</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Cells for this row across the tier columns.
    /// </summary>
    public List<MembershipBenefitCellDto> Cells { get; set; } = new();
}

/// <summary>单元格：是否支持/展示文本。</summary>
public class MembershipBenefitCellDto
{
    /// <summary>
    /// Included marks whether the tier supports the feature; Text, when set, is what the cell
    /// displays instead of a plain mark.
    /// </summary>
    public bool Included { get; set; }
    public string? Text { get; set; }
}
