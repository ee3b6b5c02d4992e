using Volo.Abp.DynamicProxy;
using Volo.Abp.Reflection;

namespace Labeling.PrintJobs;

/// <summary>
/// 打印作业模块的领域常量（共享给 Application.Contracts 和 EF Core）。
/// </summary>
public static class PrintJobConsts
{
    /// <summary>
    /// 标签分类最大长度。
    /// </summary>
    public const int MaxLabelCategoryLength = 128;

    /// <summary>
    /// 标签名称最大长度。
    /// </summary>
    public const int MaxLabelNameLength = 128;

    /// <summary>
    /// 外部业务主键最大长度。
    /// </summary>
    public const int MaxExternalIdLength = 128;

    /// <summary>
    /// 客户名称最大长度。
    /// </summary>
    public const int MaxCustomerNameLength = 128;

    /// <summary>
    /// 打印机名称最大长度（自由文本）。
    /// </summary>
    public const int MaxPrinterNameLength = 256;

    /// <summary>
    /// 状态最大长度。
    /// </summary>
    public const int MaxStatusLength = 32;

    /// <summary>
    /// 领取人最大长度。
    /// </summary>
    public const int MaxClaimedByLength = 256;

    /// <summary>
    /// 错误信息最大长度。
    /// </summary>
    public const int MaxErrorMessageLength = 1024;

    /// <summary>
    /// 备注最大长度。
    /// </summary>
    public const int MaxRemarkLength = 512;

    /// <summary>
    /// DataJson（页面模板中正反面字段的实际值，JSON 序列化）最大长度。
    /// </summary>
    public const int MaxDataJsonLength = 32768;

    /// <summary>
    /// 一次服务器渲染入口最多渲染的副本数（防刷）。
    /// </summary>
    public const int MaxCopiesPerServerRender = 500;

    /// <summary>
    /// 状态机常量。
    /// </summary>
    public static class Statuses
    {
        /// <summary>
        /// Statuses are stored and compared as these exact strings, each within MaxStatusLength of
        /// 32 characters. Renaming one leaves existing rows holding the old value.
        /// </summary>
        public const string Pending = "Pending";
        public const string Printing = "Printing";
        public const string Completed = "Completed";
        /// <summary>
        /// The failure text kept with a job is limited to MaxErrorMessageLength, 1024 characters.
        /// </summary>
        public const string Failed = "Failed";
    }
}
