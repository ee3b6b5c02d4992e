// Stand-in for the backend's membership accounts (002_Membership): each user's member level and
// point balance, in memory, and the entitlement guard (IMemberEntitlementGuard) that every module's
// gated calls go through. Everyone is at the free level (0) with 0 points. No start option, setting,
// file or remote call raises a level or adds points: only a test's own in-process call to SetLevel or
// GrantPoints does.
using System.Collections.Concurrent;
using Membership;
using Membership.Entitlements;
using Membership.Points;
using Volo.Abp;

namespace BelreLia.StandIn.Server.Services.Membership;

public sealed class MembershipState : IMemberEntitlementGuard
{
    private sealed class Account
    {
        public int Level;
        public int Balance;
        public int TotalRecharged;
        public int TotalConsumed;
    }

    private readonly ConcurrentDictionary<Guid, Account> _accounts = new();

    /// <summary>The defaults of 002_Membership: entitlement levels and point charge rates.</summary>
    public MembershipOptions Options { get; } = new();

    /// <summary>For tests only: sets the user's member level (see MemberLevels).</summary>
    public void SetLevel(Guid userId, int level)
    {
        var account = AccountOf(userId);
        lock (account) account.Level = level;
    }

    /// <summary>For tests only: adds points to the user's balance.</summary>
    public void GrantPoints(Guid userId, int points)
    {
        if (points <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(points));
        }

        var account = AccountOf(userId);
        lock (account)
        {
            account.Balance += points;
            account.TotalRecharged += points;
        }
    }

    public int LevelOf(Guid userId)
    {
        var account = AccountOf(userId);
        lock (account) return account.Level;
    }

    public PointAccountSnapshot Snapshot(Guid userId)
    {
        var account = AccountOf(userId);
        lock (account)
        {
            return new PointAccountSnapshot
            {
                Balance = account.Balance, TotalRecharged = account.TotalRecharged, TotalConsumed = account.TotalConsumed,
                MemberLevel = account.Level,
            };
        }
    }

    public Task<int> GetLevelAsync(Guid userId, CancellationToken cancellationToken = default) => Task.FromResult(LevelOf(userId));

    public Task EnsureAsync(string entitlementKey, Guid userId, CancellationToken cancellationToken = default)
    {
        Ensure(entitlementKey, userId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Refuses (403 Membership:MemberLevelRequired) when the user's level is below the one
    /// EntitlementOptions names for the key.
    /// </summary>
    public void Ensure(string entitlementKey, Guid userId)
    {
        int required = Options.Entitlements.For(entitlementKey);
        if (LevelOf(userId) < required)
        {
            throw new BusinessException(
                    MembershipErrorCodes.MemberLevelRequired,
                    $"当前会员等级不可用该功能（需要 {MemberLevels.GetDisplayName(required)} 及以上）")
                .WithData("entitlement", entitlementKey)
                .WithData("requiredLevel", required);
        }
    }

    /// <summary>Takes points off the balance; a balance below them is refused (Membership:InsufficientPoints).</summary>
    public void Charge(Guid userId, int points, string remark)
    {
        var account = AccountOf(userId);
        lock (account)
        {
            if (account.Balance < points)
            {
                throw new PointsInsufficientException(account.Balance, points, $"积分不足：{remark}需要 {points} 积分，当前余额 {account.Balance}。");
            }

            account.Balance -= points;
            account.TotalConsumed += points;
        }
    }

    private Account AccountOf(Guid userId) => _accounts.GetOrAdd(userId, _ => new Account());
}
