/*
 * Declares the application-service contract for label documents kept in a folder tree: paged
 * listing, a read that includes content, folder create, rename, move and delete, and document
 * create, update, copy and delete, each addressed by Guid id.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;

namespace Labeling.Documents;

/// <summary>
/// 标签库（连续型 DD 文档）服务契约：文件夹树 + 文档 CRUD。
/// </summary>
public interface ILabelDocumentAppService : IApplicationService
{
    Task<PagedResultDto<LabelDocumentDto>> GetListAsync(GetLabelDocumentListInput input);

    /// <summary>
    /// Unlike GetListAsync, this returns the document together with its stored content.
    /// </summary>
    Task<LabelDocumentWithContentDto> GetWithContentAsync(Guid id);

    Task<ListResultDto<LabelFolderDto>> GetFoldersAsync();

    Task<LabelFolderDto> CreateFolderAsync(CreateLabelFolderDto input);

    Task<LabelFolderDto> RenameFolderAsync(Guid id, RenameLabelFolderDto input);

    Task DeleteFolderAsync(Guid id);

    Task<LabelFolderDto> MoveFolderAsync(Guid id, MoveLabelFolderDto input);

    Task<LabelDocumentDto> CreateAsync(CreateLabelDocumentDto input);

    Task<LabelDocumentDto> UpdateAsync(Guid id, UpdateLabelDocumentDto input);

    Task<LabelDocumentDto> CopyAsync(Guid id, CopyLabelDocumentDto input);

    Task DeleteAsync(Guid id);
}
