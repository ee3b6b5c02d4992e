namespace Membership.Points;

/// <summary>
/// 积分费率配置 —— 各场景消耗的点数。
/// 数据来源：配置 Membership:Points:ChatPerMessage / :SpecificationParse / :TemplateAssist。
/// </summary>
public class PointChargeRates
{
    /// <summary>每次标准/实验模式 AI 对话的点数。</summary>
    public int ChatPerMessage { get; set; } = 10;

    /// <summary>每次规格清单 AI 解析的点数。</summary>
    public int SpecificationParse { get; set; } = 1000;

    /// <summary>每次 AI 模板辅助（按标签生成）的点数。</summary>
    public int TemplateAssist { get; set; } = 50;

    /// <summary>每次执行完整 Agent 流水线的点数。</summary>
    public int AgentFlowRun { get; set; } = 50;
}
