using Volo.Abp.Application.Services;
using Volo.Abp.Application.Dtos;

namespace Membership.Points;

/// <summary>积分账本管理（管理端）。</summary>
public interface IPointAppService : IApplicationService
{
    /// <summary>分页查询用户积分列表。</summary>
    Task<PagedResultDto<UserPointDto>> GetUserPointsAsync(GetUserPointListInput input);

    /// <summary>获取指定用户的积分账户。</summary>
    Task<UserPointDto> GetUserPointAsync(Guid userId);

    /// <summary>分页查询积分流水。</summary>
    Task<PagedResultDto<PointTransactionDto>> GetTransactionsAsync(GetPointTransactionListInput input);

    /// <summary>管理员调整积分（正 = 赠送 / 负 = 扣除）。</summary>
    Task<UserPointDto> AdjustAsync(AdjustUserPointsDto input);
}
