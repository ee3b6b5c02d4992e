using Volo.Abp.DynamicProxy;
using Volo.Abp.Reflection;

namespace Labeling.Templates;

/// <summary>
/// 标签模板库模块常量。
/// </summary>
public static class LabelTemplateConsts
{
    /// <summary>
    /// 模板编号最大长度。
    /// </summary>
    public const int MaxCodeLength = 80;

    /// <summary>
    /// 模板名称最大长度。
    /// </summary>
    public const int MaxNameLength = 120;

    /// <summary>
    /// 模板说明最大长度。
    /// </summary>
    public const int MaxDescriptionLength = 600;

    /// <summary>
    /// 标签名称最大长度。
    /// </summary>
    public const int MaxTagsLength = 200;

    /// <summary>
    /// 分类编号最大长度。
    /// </summary>
    public const int MaxCategoryCodeLength = 40;

    /// <summary>
    /// 分类名称最大长度。
    /// </summary>
    public const int MaxCategoryNameLength = 40;

    /// <summary>
    /// 模板 DD 内容（JSON）最大长度。
    /// </summary>
    public const int MaxContentLength = 4 * 1024 * 1024;

    /// <summary>
    /// 单个图片预览最大字节数（验证用）。
    /// </summary>
    public const int MaxThumbnailBytes = 2 * 1024 * 1024;

    /// <summary>
    /// 列表默认分页大小。
    /// </summary>
    public const int DefaultPageSize = 120;

    /// <summary>
    /// 列表项预览分辨率（DPI）—— 列表卡片缩略图，限制像素数以保持列表渲染性能。
    /// </summary>
    public const int ThumbnailDpi = 96;

    /// <summary>
    /// 详情弹窗预览目标长边像素数。
    /// </summary>
    public const int PreviewTargetPixels = 1400;

    /// <summary>
    /// 详情弹窗预览渲染 DPI 上限，压住超宽模板的计算量。
    /// </summary>
    public const int PreviewMaxDpi = 600;

    /// <summary>
    /// 批量取预览时单次最多请求数量。
    /// </summary>
    public const int MaxThumbnailBatchSize = 200;

    /// <summary>
    /// 单次批量请求里允许现渲染（而非命中缓存）的上限。
    /// </summary>
    public const int MaxThumbnailRenderPerRequest = 24;
}
