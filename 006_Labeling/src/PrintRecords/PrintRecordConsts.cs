using Volo.Abp.DynamicProxy;
using Volo.Abp.Reflection;

namespace Labeling.PrintRecords;

/// <summary>
/// 打印记录模块的领域常量（共享给 Application.Contracts 和 EF Core）。
/// </summary>
public static class PrintRecordConsts
{
    /// <summary>
    /// 标签分类名称最大长度。
    /// </summary>
    public const int MaxLabelCategoryLength = 128;

    /// <summary>
    /// 标签名称最大长度。
    /// </summary>
    public const int MaxLabelNameLength = 128;

    /// <summary>
    /// 对接配置名称最大长度。
    /// </summary>
    public const int MaxIntegrationNameLength = 128;

    /// <summary>
    /// DataJson 最大长度。
    /// </summary>
    public const int MaxDataJsonLength = 16 * 1024;

    /// <summary>
    /// 打印机名称最大长度。
    /// </summary>
    public const int MaxPrinterNameLength = 256;

    /// <summary>
    /// 打印结果最大长度。
    /// </summary>
    public const int MaxResultLength = 32;

    /// <summary>
    /// 错误信息最大长度。
    /// </summary>
    public const int MaxErrorMessageLength = 1024;

    /// <summary>
    /// 备注最大长度。
    /// </summary>
    public const int MaxRemarkLength = 512;

    /// <summary>
    /// 客户名称最大长度。
    /// </summary>
    public const int MaxCustomerNameLength = 128;

    /// <summary>
    /// 标签模板编号最大长度。
    /// </summary>
    public const int MaxTemplateCodeLength = 128;

    /// <summary>
    /// 模板内容 SHA-256 十六进制最大长度。
    /// </summary>
    public const int MaxTemplateContentHashLength = 64;

    /// <summary>
    /// 打印结果字典值。
    /// </summary>
    public static class Results
    {
        /// <summary>
        /// Only these two outcomes are defined. They are stored within MaxResultLength of 32
        /// characters. The template content hash column is 64 wide because SHA-256 is 32 bytes, or
        /// 64 hex digits.
        /// </summary>
        public const string Success = "Success";
        public const string Failed = "Failed";
    }
}
