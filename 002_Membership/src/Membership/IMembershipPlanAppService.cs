using Volo.Abp.Application.Services;
using Volo.Abp.Application.Dtos;

namespace Membership.Membership;

/// <summary>会员方案管理（管理端 CRUD）。</summary>
public interface IMembershipPlanAppService : IApplicationService
{
    /// <summary>分页查询会员方案（方案管理）。</summary>
    Task<PagedResultDto<MembershipPlanDto>> GetListAsync(GetMembershipPlanListInput input);

    /// <summary>获取单个会员方案详情。</summary>
    Task<MembershipPlanDto> GetAsync(Guid id);

    /// <summary>根据编码获取会员方案。</summary>
    Task<MembershipPlanDto> GetByCodeAsync(string code);

    /// <summary>会员权益矩阵 —— 功能权益-行 × 会员等级-列。</summary>
    Task<MembershipBenefitMatrixDto> GetBenefitMatrixAsync();

    /// <summary>创建会员方案（管理员）。</summary>
    Task<MembershipPlanDto> CreateAsync(CreateMembershipPlanDto input);

    /// <summary>更新会员方案（管理员）。</summary>
    Task<MembershipPlanDto> UpdateAsync(Guid id, UpdateMembershipPlanDto input);

    /// <summary>删除会员方案（管理员）。</summary>
    Task DeleteAsync(Guid id);
}
