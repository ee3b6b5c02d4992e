// Stand-in for the backend's print-agent queue (Labeling module): the desktop agent (X-Api-Key, see
// Identity/AgentApiKey.cs) pulls the space's Pending jobs of PrintJobQueue, each with the DD content
// of its label from the label library (LabelDocumentAppService), and reports how each went. Needs the
// CustomerApiKeys entitlement (checked by RemoteServiceDispatcher).
using System.Text.Json;
using BelreLia.StandIn.Server.Rpc;
using Labeling.Documents;
using Labeling.PrintJobs;
using Statuses = Labeling.PrintJobs.PrintJobConsts.Statuses;

namespace BelreLia.StandIn.Server.Services.Labeling;

public sealed class PrintJobAgentAppService(CurrentCall call, PrintJobQueue queue, LabelDocumentAppService labels) : IPrintJobAgentAppService
{
    /// <summary>
    /// Claims up to MaxCount (1-100) Pending jobs, highest priority then oldest first, for
    /// AgentName. A job whose label can't be found comes with ResolveError instead of content.
    /// </summary>
    public async Task<PullPrintJobsResultDto> PullAsync(PullPrintJobsInput input)
    {
        var owner = call.Caller.OwnerKey;
        if (string.IsNullOrWhiteSpace(input.AgentName))
        {
            throw RemoteError.Invalid("AgentName must not be empty.", nameof(input.AgentName));
        }

        var agent = PrintJobQueue.Optional(input.AgentName.Trim(), PrintJobConsts.MaxClaimedByLength, nameof(input.AgentName))!;
        List<PrintJobQueue.Job> claimed;
        lock (queue.Gate)
        {
            claimed = queue.Of(owner).Where(j => j.Status == Statuses.Pending)
                .OrderByDescending(j => j.Priority).ThenBy(j => j.CreationTime)
                .Take(Math.Clamp(input.MaxCount <= 0 ? 10 : input.MaxCount, 1, 100))
                .ToList();
            foreach (var job in claimed)
            {
                PrintJobQueue.Move(job, Statuses.Printing, Statuses.Pending);
                job.ClaimedBy = agent;
            }
        }

        var result = new PullPrintJobsResultDto();
        foreach (var job in claimed)
        {
            var (content, error) = await ResolveLabelAsync(job.LabelCategory, job.LabelName);
            result.Jobs.Add(new AgentPrintJobDto
            {
                JobId = job.Id, ExternalId = job.ExternalId, CustomerName = job.CustomerName, LabelCategory = job.LabelCategory,
                LabelName = job.LabelName, LabelContentJson = content, ResolveError = error, Data = new Dictionary<string, string>(job.Data),
                PrinterName = job.PrinterName, Copies = job.Copies,
            });
        }

        return result;
    }

    /// <summary>Printing -> Completed (Success) or Failed (with ErrorMessage).</summary>
    public Task ReportAsync(ReportAgentPrintJobInput input)
    {
        var owner = call.Caller.OwnerKey;
        PrintJobQueue.Optional(input.PrinterName, PrintJobConsts.MaxPrinterNameLength, nameof(input.PrinterName));
        PrintJobQueue.Optional(input.ErrorMessage, PrintJobConsts.MaxErrorMessageLength, nameof(input.ErrorMessage));
        lock (queue.Gate)
        {
            var job = queue.Find(owner, input.JobId);
            PrintJobQueue.Move(job, input.Success ? Statuses.Completed : Statuses.Failed, Statuses.Printing);
            job.PrinterName = string.IsNullOrWhiteSpace(input.PrinterName) ? job.PrinterName : input.PrinterName.Trim();
            job.ErrorMessage = input.Success ? null : string.IsNullOrWhiteSpace(input.ErrorMessage) ? "打印代理报告失败" : input.ErrorMessage.Trim();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The library document named as the category (else as the label), whose content has a label
    /// document of that category (or only one) holding a page template of that name (or only one).
    /// </summary>
    private async Task<(string? Content, string? Error)> ResolveLabelAsync(string category, string name)
    {
        LabelDocumentWithContentDto? found = null;
        foreach (var wanted in new[] { category, name })
        {
            var list = await labels.GetListAsync(new GetLabelDocumentListInput { Keyword = wanted.Trim(), MaxResultCount = 1000 });
            var match = list.Items.FirstOrDefault(d => string.Equals(d.Name.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                found = await labels.GetWithContentAsync(match.Id);
                break;
            }
        }

        if (found == null)
        {
            return (null, $"标签库里没有名为「{category}」的标签。");
        }

        using var document = JsonDocument.Parse(found.ContentJson);
        var documents = Items(document.RootElement, "Documents");
        var target = documents.FirstOrDefault(d => Same(NameOf(d, "未命名"), category)) is { ValueKind: JsonValueKind.Object } byName ? byName
            : documents.Count == 1 ? documents[0] : default;
        if (target.ValueKind != JsonValueKind.Object)
        {
            return (null, $"标签「{found.Name}」里没有标签分类「{category}」。");
        }

        var templates = Items(target, "Templates");
        bool hasTemplate = templates.Any(t => Same(NameOf(t, "主标签"), name)) || templates.Count == 1;
        return hasTemplate ? (found.ContentJson, null) : (null, $"标签分类「{category}」里没有标签「{name}」。");
    }

    private static List<JsonElement> Items(JsonElement owner, string property) =>
        owner.ValueKind == JsonValueKind.Object
        && owner.EnumerateObject().FirstOrDefault(p => p.Name.Equals(property, StringComparison.OrdinalIgnoreCase)).Value
            is { ValueKind: JsonValueKind.Array } array
            ? array.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList()
            : [];

    /// <summary>The element's Name, or the app's default when the file leaves it out.</summary>
    private static string NameOf(JsonElement element, string fallback) =>
        element.EnumerateObject().FirstOrDefault(p => p.Name.Equals("Name", StringComparison.OrdinalIgnoreCase)).Value
            is { ValueKind: JsonValueKind.String } value ? value.GetString()! : fallback;

    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
