/*
 * Transfer objects for the admin point ledger: account and transaction read models, paged query
 * inputs, the admin adjustment input, and the business exception raised when a balance cannot
 * cover a charge.
 */
using Volo.Abp;
using Volo.Abp.Application.Dtos;

namespace Membership.Points;

/// <summary>用户积分账户（含会员信息）。</summary>
public class UserPointDto : EntityDto<Guid>
{
    public Guid UserId { get; set; }
    public string? UserName { get; set; }
    public int Balance { get; set; }
    public int TotalRecharged { get; set; }
    public int TotalConsumed { get; set; }
    public int TotalExpired { get; set; }
    public int MemberLevel { get; set; }
    /// <summary>
    /// Computed from MemberLevel on each read; any level outside 1–3 shows the free-tier name.
    /// </summary>
    public string MemberLevelDisplayName => MemberLevels.GetDisplayName(MemberLevel);
    public DateTime? MemberExpireTime { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>积分流水。</summary>
public class PointTransactionDto : EntityDto<Guid>
{
    public Guid UserId { get; set; }
    public string? UserName { get; set; }

    /// <summary>正数 = 收入，负数 = 支出。</summary>
    public int Amount { get; set; }

    public int BalanceAfter { get; set; }
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// Derived from Source; an unknown tag is shown as the raw tag itself.
    /// </summary>
    public string SourceDisplayName => PointSources.GetDisplayName(Source);
    public string? Remark { get; set; }
    public Guid? OrderId { get; set; }
    public string? OrderNo { get; set; }

    /// <summary>
    /// 积分的过期时间（null = 不过期）。
    /// 为前端「XX年XX月XX日到期」提示提供明细行的到期时间。
    /// </summary>
    public DateTime? ExpiresAt { get; set; }

    public DateTime CreationTime { get; set; }
}

/// <summary>查询积分流水的入参。</summary>
public class GetPointTransactionListInput : PagedAndSortedResultRequestDto
{
    public Guid? UserId { get; set; }
    public string? Source { get; set; }
}

/// <summary>查询用户积分列表的入参。</summary>
public class GetUserPointListInput : PagedAndSortedResultRequestDto
{
    /// <summary>用户名关键字。</summary>
    public string? Filter { get; set; }
}

/// <summary>管理员调整积分的入参（正数赠送 / 负数扣除）。</summary>
public class AdjustUserPointsDto
{
    public Guid UserId { get; set; }
    public int Amount { get; set; }
    public string? Remark { get; set; }
}

/// <summary>积分余额不足。</summary>
public class PointsInsufficientException : BusinessException
{
    /// <summary>
    /// Uses the same code as MembershipErrorCodes.InsufficientPoints and logs at Warning instead of
    /// Error. For example, a balance of 40 against a required 1000 produces data entries balance=40
    /// and required=1000.
    /// </summary>
    public PointsInsufficientException(int balance, int required, string? message = null)
        : base("Membership:InsufficientPoints", message, logLevel: Microsoft.Extensions.Logging.LogLevel.Warning)
    {
        Balance = balance;
        Required = required;
        // WithData stores the values in Exception.Data, where ABP can use them as named arguments
        // when localizing this code's message.
        WithData("balance", balance);
        WithData("required", required);
    }

    /// <summary>
    /// Also exposed as typed properties, so in-process callers can read both numbers without going
    /// through the Data dictionary.
    /// </summary>
    public int Balance { get; }
    public int Required { get; }
}
