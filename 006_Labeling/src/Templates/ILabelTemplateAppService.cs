using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;

namespace Labeling.Templates;

/// <summary>
/// 标签模板库服务契约：模板元数据 + 内嵌 DD 的 CRUD、矢量预览与套用。
/// </summary>
public interface ILabelTemplateAppService : IApplicationService
{
    // ===== 分类 =====

    /// <summary>
    /// 分类列表（按排序）。
    /// </summary>
    Task<ListResultDto<LabelTemplateCategoryDto>> GetCategoriesAsync();

    // ===== 模板列表 / 详情 =====

    Task<PagedResultDto<LabelTemplateDto>> GetListAsync(GetLabelTemplateListInput input);

    /// <summary>
    /// The detail includes the embedded DD design, not just metadata.
    /// </summary>
    Task<LabelTemplateDetailDto> GetAsync(Guid id);

    // ===== 图片预览（服务端 SVG 渲染）=====

    /// <summary>
    /// 批量获取图片预览（单次最多 <see cref="LabelTemplateConsts.MaxThumbnailBatchSize"/>），
    /// 已渲染过的直接复用缓存，未渲染的按需现渲染并缓存。
    /// </summary>
    Task<ListResultDto<LabelTemplateThumbnailDto>> GetThumbnailsAsync(GetLabelTemplateThumbnailsInput input);

    /// <summary>
    /// 单个模板的大尺寸（弹窗）预览。
    /// </summary>
    Task<LabelTemplateThumbnailDto> GetPreviewAsync(Guid id);

    // ===== 套用 =====

    /// <summary>
    /// 按模板新建一份文档（写入设计快照）。
    /// </summary>
    Task<Documents.LabelDocumentDto> ApplyAsync(Guid id, ApplyLabelTemplateDto input);

    // ===== CRUD =====

    Task<LabelTemplateDetailDto> CreateAsync(CreateLabelTemplateDto input);

    /// <summary>
    /// Content is capped at MaxContentLength, 4 * 1024 * 1024 = 4,194,304 characters.
    /// RegenerateThumbnailAsync and RefreshMetadataAsync are the calls meant to follow a design
    /// save.
    /// </summary>
    Task<LabelTemplateDetailDto> UpdateAsync(Guid id, UpdateLabelTemplateDto input);

    Task DeleteAsync(Guid id);

    /// <summary>
    /// 主动重新生成图片预览（设计器保存后调用，确保缩略图同步）。
    /// </summary>
    Task<LabelTemplateDetailDto> RegenerateThumbnailAsync(Guid id);

    /// <summary>
    /// 由当前设计重算模板库元数据（宽×高、块数、字数），用于带 DD 保存模板时同步。
    /// </summary>
    Task<LabelTemplateDetailDto> RefreshMetadataAsync(Guid id);

    /// <summary>
    /// Category code and name are each limited to 40 characters.
    /// </summary>
    Task<LabelTemplateCategoryDto> CreateCategoryAsync(CreateLabelTemplateCategoryDto input);

    Task<LabelTemplateCategoryDto> UpdateCategoryAsync(Guid id, UpdateLabelTemplateCategoryDto input);

    Task DeleteCategoryAsync(Guid id);
}
