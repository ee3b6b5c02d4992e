/*
 * Service contract for listing the caller's enterprises, reading the active one, and creating or
 * updating an enterprise.
 */
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Enterprise.Enterprises;

public interface IEnterpriseAppService : IApplicationService
{
    /// <summary>当前用户所属的全部企业。</summary>
    Task<ListResultDto<MyEnterpriseDto>> GetMyListAsync();

    /// <summary>当前激活企业的详情（取自 X-Enterprise-Id 上下文）。</summary>
    Task<EnterpriseDto> GetCurrentAsync();

    /// <summary>创建企业。</summary>
    Task<EnterpriseDto> CreateAsync(CreateEnterpriseDto input);

    /// <summary>
    /// Takes the enterprise id as an argument instead of from the request header context.
    /// </summary>
    Task<EnterpriseDto> UpdateAsync(System.Guid id, UpdateEnterpriseDto input);
}
