using Volo.Abp.DynamicProxy;
using Volo.Abp.Reflection;

namespace Labeling.Specifications;

/// <summary>
/// 标签规范模块领域常量。
/// </summary>
public static class LabelSpecificationConsts
{
    /// <summary>
    /// 标签规范名称最大长度。
    /// </summary>
    public const int MaxNameLength = 256;

    /// <summary>
    /// 规范版本最大长度。
    /// </summary>
    public const int MaxVersionLength = 64;

    /// <summary>
    /// 原始文件名最大长度。
    /// </summary>
    public const int MaxFileNameLength = 256;

    /// <summary>
    /// 内容类型最大长度。
    /// </summary>
    public const int MaxContentTypeLength = 128;

    /// <summary>
    /// Blob 名称最大长度。
    /// </summary>
    public const int MaxBlobNameLength = 128;

    /// <summary>
    /// 错误信息最大长度。
    /// </summary>
    public const int MaxErrorMessageLength = 1024;

    /// <summary>
    /// 模型名称最大长度。
    /// </summary>
    public const int MaxModelNameLength = 128;

    /// <summary>
    /// 标签名称最大长度。
    /// </summary>
    public const int MaxLabelNameLength = 128;

    /// <summary>
    /// 解析 JSON 最大长度。
    /// </summary>
    public const int MaxParsedJsonLength = 4000000;
}
