// Stand-in for the backend's compliance report (Labeling module): a text file in Markdown form
// written from the label's size, volume, H/P statements and the findings sent. Needs the
// ComplianceReport entitlement.
using System.Globalization;
using System.Text;
using BelreLia.StandIn.Server.Rpc;
using Labeling.Compliance;
using Membership.Entitlements;

namespace BelreLia.StandIn.Server.Services.Labeling;

public sealed class ComplianceReportAppService(CurrentCall call, IMemberEntitlementGuard entitlements) : IComplianceReportAppService
{
    private static readonly string[] Severities = ["Error", "Warn", "Info"];

    /// <summary>The findings grouped Error, Warn, Info; the verdict is "passed" when none is an Error.</summary>
    public async Task<ComplianceReportDto> IssueAsync(IssueComplianceReportInput input)
    {
        var user = call.Caller.RequireUser();
        await entitlements.EnsureAsync(EntitlementKeys.ComplianceReport, user.Id);
        if (input.WidthMm <= 0 || input.HeightMm <= 0)
        {
            throw RemoteError.Invalid("WidthMm and HeightMm must be above 0.", nameof(input.WidthMm), nameof(input.HeightMm));
        }

        var items = input.Items.Select(i => (
                Severity: Severities.FirstOrDefault(s => s.Equals(i.Severity?.Trim(), StringComparison.OrdinalIgnoreCase))
                          ?? throw RemoteError.Invalid($"Severity '{i.Severity}' is not Error, Warn or Info.", "Items"),
                Code: (i.Code ?? "").Trim(),
                Message: (i.Message ?? "").Trim()))
            .OrderBy(i => Array.IndexOf(Severities, i.Severity)).ThenBy(i => i.Code, StringComparer.Ordinal)
            .ToList();
        var now = DateTime.UtcNow;
        int Count(string severity) => items.Count(i => i.Severity == severity);

        var text = new StringBuilder();
        text.AppendLine("# 标签合规报告").AppendLine();
        text.AppendLine(CultureInfo.InvariantCulture, $"- 生成时间：{now:yyyy-MM-dd HH:mm:ss} UTC");
        text.AppendLine(CultureInfo.InvariantCulture, $"- 生成人：{user.Name}");
        text.AppendLine(CultureInfo.InvariantCulture, $"- 标签尺寸：{input.WidthMm:0.##} × {input.HeightMm:0.##} mm");
        text.AppendLine($"- 容量：{Or(input.Volume)}");
        text.AppendLine($"- 危险说明（H）：{Or(input.HCodes)}");
        text.AppendLine($"- 防范说明（P）：{Or(input.PCodes)}");
        text.AppendLine($"- 结论：{(Count("Error") == 0 ? "通过" : "不通过")}（Error {Count("Error")} / Warn {Count("Warn")} / Info {Count("Info")}）");
        text.AppendLine();
        if (items.Count == 0)
        {
            text.AppendLine("未发现问题。");
        }
        else
        {
            text.AppendLine("| 级别 | 代码 | 说明 |").AppendLine("|---|---|---|");
            foreach (var (severity, code, message) in items)
            {
                text.AppendLine($"| {severity} | {Cell(code)} | {Cell(message)} |");
            }
        }

        return new ComplianceReportDto { FileName = $"compliance-{now:yyyyMMdd-HHmmss}.txt", Content = text.ToString() };
    }

    private static string Or(string? value) => string.IsNullOrWhiteSpace(value) ? "（未填）" : value.Trim();

    private static string Cell(string value) => value.Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");
}
