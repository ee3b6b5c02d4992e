using System.Text.Json;
using BelreLia.Hosting;
using Labeling.Integrations;
using Labeling.PrintJobs;
using Labeling.PrintRecords;

namespace BelreLia.Core.Integration;

/// <summary>
/// 打印与外部数据接入：打印作业、打印代理、打印记录、外部接口与数据库查询解析自 <c>ServiceLocator</c>。
/// </summary>
public static class PrintingIntegration
{
    /// <summary>解析自 <c>ServiceLocator</c>；未注册时为 null。</summary>
    public static IPrintJobAppService? Jobs => ServiceLocator.TryGetService<IPrintJobAppService>();

    /// <summary>解析自 <c>ServiceLocator</c>；未注册时为 null。</summary>
    public static IPrintJobAgentAppService? Agent => ServiceLocator.TryGetService<IPrintJobAgentAppService>();

    /// <summary>解析自 <c>ServiceLocator</c>；未注册时为 null。</summary>
    public static IPrintRecordAppService? Records => ServiceLocator.TryGetService<IPrintRecordAppService>();

    /// <summary>解析自 <c>ServiceLocator</c>；未注册时为 null。</summary>
    public static IExternalIntegrationAppService? Integrations => ServiceLocator.TryGetService<IExternalIntegrationAppService>();

    /// <summary>解析自 <c>ServiceLocator</c>；未注册时为 null。</summary>
    public static IDatabaseQueryAppService? DatabaseQueries => ServiceLocator.TryGetService<IDatabaseQueryAppService>();

    /// <summary>
    /// Uses the same user-facing message formatting as the other integrations.
    /// </summary>
    public static string Describe(Exception ex) => UserFacingError.Describe(ex);

    /// <summary>
    /// 解析参数文本：JSON 对象（{"pageSize": 10}，值取原文），或 "k=v;k2=v2"（分号或换行分隔）。
    /// 空文本得到空字典；同名键后者覆盖前者。
    /// </summary>
    public static Dictionary<string, string> ParseParameters(string? text)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(text)) return result;
        var trimmed = text.Trim();
        if (trimmed.StartsWith('{'))
        {
            using var document = JsonDocument.Parse(trimmed);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                result[property.Name] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()!
                    : property.Value.GetRawText();
            }
            return result;
        }

        foreach (var pair in trimmed.Split([';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = pair.IndexOf('=');
            // A part without '=' or with an empty key is skipped.
            if (eq <= 0) continue;
            result[pair[..eq].Trim()] = pair[(eq + 1)..].Trim();
        }
        return result;
    }
}
