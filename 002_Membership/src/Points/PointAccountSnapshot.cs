namespace Membership.Points;

/// <summary>
/// 积分账户快照（Membership 定义的公共契约）。
/// 给下游模块做配额判定的只读视图 —— 它们不碰 UserPoint / PointTransaction 实体，
/// 全靠 Membership 提供这个快照，保持边界干净。
/// </summary>
public class PointAccountSnapshot
{
    /// <summary>当前积分余额（不含已过期）。</summary>
    public int Balance { get; set; }

    /// <summary>累计充值积分。</summary>
    public int TotalRecharged { get; set; }

    /// <summary>累计消费积分。</summary>
    public int TotalConsumed { get; set; }

    /// <summary>累计过期积分。</summary>
    public int TotalExpired { get; set; }

    /// <summary>会员等级（见 <see cref="MemberLevels"/>）。</summary>
    public int MemberLevel { get; set; }

    /// <summary>会员到期时间（null = 非会员）。</summary>
    public DateTime? MemberExpireTime { get; set; }

    /// <summary>
    /// 最早一笔即将过期的积分的过期时刻；与 <see cref="NextExpirePoints"/> 同缺省（null = 无即将过期的积分）。
    /// </summary>
    public DateTime? NextExpireTime { get; set; }

    /// <summary>
    /// 最早一笔即将过期的积分的点数；<c>&gt; 0</c> = 用户当前有即将过期的积分，0 = 无。
    /// 字段为数值而非 bool，方便前端直接显示「即将过期 N 分」。
    /// </summary>
    public int NextExpirePoints { get; set; }
}
