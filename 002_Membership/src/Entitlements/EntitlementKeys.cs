namespace Membership.Entitlements;

/// <summary>
/// 会员权益键名 —— 各模块按键查询「当前会员等级是否开放该功能」。
/// </summary>
public static class EntitlementKeys
{
    /// <summary>AI 对话 / AI 助理。</summary>
    public const string AiAssistant = "AiAssistant";

    /// <summary>AI 规格解析。</summary>
    public const string AiSpecificationParse = "AiSpecificationParse";

    /// <summary>外部数据源（数据库 API 接口取数）。</summary>
    public const string ExternalDataSources = "ExternalDataSources";

    /// <summary>打印记录。</summary>
    public const string PrintRecords = "PrintRecords";

    /// <summary>合规检测报告。</summary>
    public const string ComplianceReport = "ComplianceReport";

    /// <summary>客户端 API Key（第三方 API 调用接入）。</summary>
    public const string CustomerApiKeys = "CustomerApiKeys";

    /// <summary>企业空间（多人/部门并行）。</summary>
    public const string EnterpriseSpace = "EnterpriseSpace";

    /// <summary>设计器字体。</summary>
    public const string DesignerFonts = "DesignerFonts";
}
