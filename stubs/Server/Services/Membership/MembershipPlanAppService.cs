// Stand-in for the backend's membership plans (002_Membership): plans seeded at start, one or more per
// paid level of MemberLevels, and the benefit matrix computed from the entitlement levels of
// MembershipOptions. The admin members (get, create, update, delete) are not called by the app.
using Membership;
using Membership.Entitlements;
using Membership.Membership;
using Volo.Abp.Application.Dtos;

namespace BelreLia.StandIn.Server.Services.Membership;

public sealed class MembershipPlanAppService : IMembershipPlanAppService
{
    /// <summary>Rows of the benefit matrix: every entitlement key with its display name.</summary>
    public static readonly IReadOnlyList<(string Key, string Name)> Entitlements =
    [
        (EntitlementKeys.AiSpecificationParse, "AI 规格解析"),
        (EntitlementKeys.AiAssistant, "AI 对话 / AI 助理"),
        (EntitlementKeys.DesignerFonts, "设计器字体"),
        (EntitlementKeys.ExternalDataSources, "外部数据源"),
        (EntitlementKeys.PrintRecords, "打印记录"),
        (EntitlementKeys.ComplianceReport, "合规检测报告"),
        (EntitlementKeys.CustomerApiKeys, "客户端 API Key"),
        (EntitlementKeys.EnterpriseSpace, "企业空间"),
    ];

    private readonly MembershipState _membership;
    private readonly List<MembershipPlanDto> _plans;

    public MembershipPlanAppService(MembershipState membership)
    {
        _membership = membership;
        _plans =
        [
            Plan("member-month", "普通会员 月卡", MemberLevels.Member, 19.9m, null, 200, 30, 10),
            Plan("member-year", "普通会员 年卡", MemberLevels.Member, 99m, 238.8m, 1000, 365, 11),
            Plan("member-trial", "普通会员 体验卡（已下架）", MemberLevels.Member, 1m, null, 0, 7, 12, isActive: false),
            Plan("pro-year", "高级会员 年卡", MemberLevels.Professional, 299m, null, 5000, 365, 20),
            Plan("enterprise-year", "企业会员 年卡", MemberLevels.Enterprise, 1999m, null, 20000, 365, 30, maxSeats: 20),
        ];
    }

    public MembershipPlanDto? Find(Guid id) => _plans.FirstOrDefault(p => p.Id == id);

    /// <summary>The seat cap of a level: the largest of its active plans', else the site default (null: none).</summary>
    public int? MaxSeatsFor(int level) =>
        _plans.Where(p => p.IsActive && p.Level == level).Max(p => p.MaxSeats) ?? _membership.Options.MaxSeats.For(level);

    /// <summary>
    /// OnlyActive: active plans only. Filter: part of the code or name, ignoring case. Sorting:
    /// "Sort", "PriceYuan", "Level" or "Name", then "asc"/"desc" (default: Sort, then price).
    /// </summary>
    public Task<PagedResultDto<MembershipPlanDto>> GetListAsync(GetMembershipPlanListInput input)
    {
        IEnumerable<MembershipPlanDto> query = _plans;
        if (input.OnlyActive)
        {
            query = query.Where(p => p.IsActive);
        }

        if (!string.IsNullOrWhiteSpace(input.Filter))
        {
            var filter = input.Filter.Trim();
            query = query.Where(p => p.Code.Contains(filter, StringComparison.OrdinalIgnoreCase) || p.Name.Contains(filter, StringComparison.OrdinalIgnoreCase));
        }

        var parts = (input.Sorting ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool descending = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
        Func<MembershipPlanDto, object>? key = parts.FirstOrDefault()?.ToLowerInvariant() switch
        {
            "priceyuan" => p => p.PriceYuan,
            "level" => p => p.Level,
            "name" => p => p.Name,
            "sort" => p => p.Sort,
            _ => null,
        };
        var sorted = key == null ? query.OrderBy(p => p.Sort).ThenBy(p => p.PriceYuan)
            : descending ? query.OrderByDescending(key) : query.OrderBy(key);

        var matches = sorted.ToList();
        int take = input.MaxResultCount <= 0 ? 10 : Math.Min(input.MaxResultCount, 1000);
        var page = matches.Skip(Math.Max(0, input.SkipCount)).Take(take).ToList();
        return Task.FromResult(new PagedResultDto<MembershipPlanDto>(matches.Count, page));
    }

    /// <summary>Tiers free..enterprise; one row per entitlement, included from its configured level up.</summary>
    public Task<MembershipBenefitMatrixDto> GetBenefitMatrixAsync()
    {
        int[] levels = [MemberLevels.Normal, MemberLevels.Member, MemberLevels.Professional, MemberLevels.Enterprise];
        var matrix = new MembershipBenefitMatrixDto();
        foreach (var level in levels)
        {
            var plans = _plans.Where(p => p.IsActive && p.Level == level).ToList();
            matrix.Tiers.Add(new MembershipBenefitTierDto
            {
                Level = level,
                LevelDisplayName = MemberLevels.GetDisplayName(level),
                Description = plans.Count == 0 ? "免费" : $"¥{plans.Min(p => p.PriceYuan):0.##} 起",
            });
        }

        foreach (var (key, name) in Entitlements)
        {
            int required = _membership.Options.Entitlements.For(key);
            matrix.Rows.Add(new MembershipBenefitRowDto
            {
                Name = name,
                Cells = levels.Select(level => new MembershipBenefitCellDto { Included = level >= required }).ToList(),
            });
        }

        var rates = _membership.Options.Points;
        matrix.Rows.Add(new MembershipBenefitRowDto
        {
            Name = "AI 扣费（积分/次）",
            Cells = levels.Select(_ => new MembershipBenefitCellDto
            {
                Included = true, Text = $"对话 {rates.ChatPerMessage}，模板辅助 {rates.TemplateAssist}，规格解析 {rates.SpecificationParse}",
            }).ToList(),
        });
        return Task.FromResult(matrix);
    }

    public Task<MembershipPlanDto> GetAsync(Guid id) => throw new NotSupportedException();

    public Task<MembershipPlanDto> GetByCodeAsync(string code) => throw new NotSupportedException();

    public Task<MembershipPlanDto> CreateAsync(CreateMembershipPlanDto input) => throw new NotSupportedException();

    public Task<MembershipPlanDto> UpdateAsync(Guid id, UpdateMembershipPlanDto input) => throw new NotSupportedException();

    public Task DeleteAsync(Guid id) => throw new NotSupportedException();

    /// <summary>A plan whose features are the entitlements its level opens, its bonus points and seats.</summary>
    private MembershipPlanDto Plan(string code, string name, int level, decimal price, decimal? originalPrice, int bonusPoints,
        int durationDays, int sort, bool isActive = true, int? maxSeats = null)
    {
        var features = Entitlements
            .Where(e => _membership.Options.Entitlements.For(e.Key) is var required && required > MemberLevels.Normal && required <= level)
            .Select(e => e.Name)
            .ToList();
        if (bonusPoints > 0)
        {
            features.Add($"赠送 {bonusPoints:N0} 积分");
        }

        if (maxSeats is { } seats)
        {
            features.Add($"{seats} 个协作席位");
        }

        return new MembershipPlanDto
        {
            Id = Guid.NewGuid(), Code = code, Name = name, Level = level, PriceYuan = price, OriginalPriceYuan = originalPrice,
            BonusPoints = bonusPoints, DurationDays = durationDays, Description = $"{MemberLevels.GetDisplayName(level)}，有效期 {durationDays} 天",
            Features = features, Sort = sort, IsActive = isActive, MaxSeats = maxSeats,
        };
    }
}
