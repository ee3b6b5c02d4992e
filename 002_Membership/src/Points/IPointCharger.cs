namespace Membership.Points;

/// <summary>
/// 积分消费契约 —— Membership 对外公开的扣费 / 余额查询 / 退款接口。
/// 调用方只依赖本契约，不接触积分账户实体。
/// </summary>
public interface IPointCharger
{
    /// <summary>当前积分费率（按配置 Membership:Points 读取）—— 不是余额。</summary>
    PointChargeRates Rates { get; }

    /// <summary>查询积分余额。</summary>
    Task<int> GetBalanceAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 扣除积分（AI 对话 / 模板辅助 / 工作流等均消耗积分）。
    /// 余额不足抛 <see cref="PointsInsufficientException"/>。
    /// </summary>
    Task ChargeAsync(Guid userId, int points, string source, string remark,
        Guid? orderId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 先执行 <paramref name="action"/>，成功后再扣除积分；返回 <paramref name="action"/> 的结果。
    /// </summary>
    Task<T> ChargeAfterAsync<T>(Guid userId, int points, string source, string remark,
        Func<Task<T>> action, CancellationToken cancellationToken = default);

    /// <summary>退款回滚积分。</summary>
    Task RefundAsync(Guid userId, int points, string remark,
        CancellationToken cancellationToken = default);
}
