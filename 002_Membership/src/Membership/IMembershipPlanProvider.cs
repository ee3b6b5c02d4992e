namespace Membership.Membership;

/// <summary>
/// 会员方案查询契约 —— 供其它模块在不接触会员实体的情况下查询方案数据。
/// </summary>
public interface IMembershipPlanProvider
{
    /// <summary>按 ID 查询方案；找不到返回 null。</summary>
    Task<MembershipPlanDto?> FindAsync(Guid planId, CancellationToken cancellationToken = default);

    /// <summary>按会员等级解析协作席位上限；null = 沿用站点默认。</summary>
    Task<int?> FindMaxSeatsForLevelAsync(int memberLevel, CancellationToken cancellationToken = default);
}
