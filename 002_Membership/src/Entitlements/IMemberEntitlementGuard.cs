using System.Threading;
using System.Threading.Tasks;

namespace Membership.Entitlements;

/// <summary>
/// 会员权益校验 —— 各模块调用的统一门控服务。
/// 各模块只和本契约交互。
/// </summary>
public interface IMemberEntitlementGuard
{
    /// <summary>获取用户当前有效会员等级（见 <see cref="MemberLevels"/>）。</summary>
    Task<int> GetLevelAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>校验会员等级是否开放该功能。</summary>
    Task EnsureAsync(string entitlementKey, Guid userId,
        CancellationToken cancellationToken = default);
}
