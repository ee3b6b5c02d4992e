namespace Membership.Points;

/// <summary>
/// 积分账户契约 —— Membership 对外公开的积分账户查询 / 发放接口。
/// 其它模块通过它查余额、发放积分，不接触 `PointTransaction`、`UserPoint` 等账户实体。
/// </summary>
public interface IPointAccountProvider
{
    /// <summary>查询积分账户快照（用户不存在返回 null）。</summary>
    Task<PointAccountSnapshot?> FindAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 向用户发放积分（来源见 <see cref="PointSources"/>，可关联订单）。
    /// </summary>
    Task CreditAsync(Guid userId, int points, string source, string remark,
        Guid? orderId = null, string? orderNo = null, CancellationToken cancellationToken = default);

    /// <summary>开通会员：设置会员等级与有效天数。</summary>
    Task ApplyMembershipAsync(Guid userId, int memberLevel, int durationDays,
        CancellationToken cancellationToken = default);
}
