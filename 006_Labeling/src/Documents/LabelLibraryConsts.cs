using Volo.Abp.DynamicProxy;
using Volo.Abp.Reflection;

namespace Labeling.Documents;

/// <summary>
/// 标签库（连续型 DD 文档）模块的领域常量（共享给 Application.Contracts 和 EF Core）。
/// </summary>
public static class LabelLibraryConsts
{
    /// <summary>
    /// 文档名称最大长度。
    /// </summary>
    public const int MaxNameLength = 200;

    /// <summary>
    /// 文件夹名称最大长度。
    /// </summary>
    public const int MaxFolderNameLength = 100;

    /// <summary>
    /// 文档列表默认分页大小。
    /// </summary>
    public const int DefaultPageSize = 60;

    /// <summary>
    /// 单个文档保存的 DD 内容（JSON）的最大长度，防止无限膨胀。
    /// </summary>
    public const int MaxContentLength = 4 * 1024 * 1024;
}
