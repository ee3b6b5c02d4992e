using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace FontManagement.Fonts;

/// <summary>
/// 设计器字体库：上传、列表、下载字体文件、删除。
/// </summary>
public interface IFontAppService : IApplicationService
{
    /// <summary>
    /// The family name is read from the font file unless familyName is given.
    /// </summary>
    Task<DesignerFontDto> UploadAsync(IRemoteStreamContent file, string? familyName, string? remark);

    Task<ListResultDto<DesignerFontDto>> GetListAsync(GetDesignerFontListInput input);

    Task<DesignerFontFileDto> GetFileAsync(Guid id);

    Task DeleteAsync(Guid id);
}
