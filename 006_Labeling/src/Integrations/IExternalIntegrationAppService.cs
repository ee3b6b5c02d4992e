/*
 * Contract for external integration configurations: paged listing, a lookup list, and read,
 * create, update and delete by Guid id. Its fetch calls pull data either through a saved
 * configuration or through an explicitly supplied URL.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;

namespace Labeling.Integrations;

/// <summary>
/// 外部数据对接配置服务契约：CRUD + 抓取预览。
/// </summary>
public interface IExternalIntegrationAppService : IApplicationService
{
    Task<PagedResultDto<ExternalIntegrationDto>> GetListAsync(GetExternalIntegrationListInput input);

    /// <summary>
    /// Both parameters are optional; onlyActive defaults to true and kind to null.
    /// </summary>
    Task<ListResultDto<ExternalIntegrationLookupDto>> GetLookupAsync(bool onlyActive = true,
        string? kind = null);

    Task<ExternalIntegrationDto> GetAsync(Guid id);

    Task<ExternalIntegrationDto> CreateAsync(CreateExternalIntegrationDto input);

    Task<ExternalIntegrationDto> UpdateAsync(Guid id, UpdateExternalIntegrationDto input);

    Task DeleteAsync(Guid id);

    Task<ExternalDataResultDto> FetchAsync(Guid id, FetchExternalDataInput input);

    /// <summary>
    /// Paged counterpart of FetchAsync, with its own page input and page result.
    /// </summary>
    Task<ExternalDataPageDto> FetchPageAsync(Guid id, FetchExternalDataPageInput input);

    /// <summary>
    /// 按显式传入的 URL 配置抓取一次数据，供「数据填充」联调：
    /// 只填 URL 也能看到返回的数据。
    /// </summary>
    Task<ExternalDataResultDto> FetchUrlAsync(FetchExternalUrlInput input);
}
