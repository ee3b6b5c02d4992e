/*
 * Contract for label specifications: upload options, uploading a file to create a specification or
 * adding files to an existing one, listing and reading, fetching the parsed and Ldproj JSON,
 * parsing within a given workspace, updating and deleting.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Content;

namespace Labeling.Specifications;

/// <summary>
/// 标签规范服务契约。
/// </summary>
public interface ILabelSpecificationAppService : IApplicationService
{
    Task<LabelSpecificationUploadOptionsDto> GetUploadOptionsAsync();

    Task<LabelSpecificationDto> UploadAsync(IRemoteStreamContent file);

    Task<LabelSpecificationDto> AddFileAsync(Guid id, IRemoteStreamContent file);

    Task<PagedResultDto<LabelSpecificationDto>> GetListAsync(GetLabelSpecificationListInput input);

    Task<LabelSpecificationDto> GetAsync(Guid id);

    /// <summary>
    /// Returns a nullable string, so callers must handle null.
    /// </summary>
    Task<string?> GetParsedJsonAsync(Guid id);

    Task<string?> GetLdprojJsonAsync(Guid id);

    Task<LabelSpecificationDto> ParseAsync(Guid id, Guid workspaceId);

    Task<LabelSpecificationDto> UpdateAsync(Guid id, UpdateLabelSpecificationDto input);

    Task DeleteAsync(Guid id);
}
