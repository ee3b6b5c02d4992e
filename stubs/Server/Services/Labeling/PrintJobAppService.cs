// Stand-in for the backend's print-job console (Labeling module): the designer's list of the
// space's jobs and its claim / complete / fail / retry, on PrintJobQueue. Needs the CustomerApiKeys
// entitlement (checked by RemoteServiceDispatcher).
using BelreLia.StandIn.Server.Rpc;
using Labeling.PrintJobs;
using Volo.Abp.Application.Dtos;
using Statuses = Labeling.PrintJobs.PrintJobConsts.Statuses;

namespace BelreLia.StandIn.Server.Services.Labeling;

public sealed class PrintJobAppService(CurrentCall call, PrintJobQueue queue) : IPrintJobAppService
{
    private static readonly string[] AllStatuses = [Statuses.Pending, Statuses.Printing, Statuses.Completed, Statuses.Failed];

    /// <summary>
    /// Filters: Status (one of PrintJobConsts.Statuses), Filter (part of the customer, external
    /// id, label or a data value), LabelCategory / LabelName / CustomerName (whole, ignoring case),
    /// From / To (creation time). Sorting "CreationTime" or "Priority", "asc"/"desc" (default:
    /// newest first). Items carry Data but no DataJson.
    /// </summary>
    public Task<PagedResultDto<PrintJobDto>> GetListAsync(GetPrintJobListInput input)
    {
        var owner = call.Caller.OwnerKey;
        var status = string.IsNullOrWhiteSpace(input.Status) ? null
            : AllStatuses.FirstOrDefault(s => s.Equals(input.Status.Trim(), StringComparison.OrdinalIgnoreCase))
              ?? throw RemoteError.Invalid($"Status must be one of {string.Join(", ", AllStatuses)}.", nameof(input.Status));
        var filter = input.Filter?.Trim();
        lock (queue.Gate)
        {
            var query = queue.Of(owner)
                .Where(j => status == null || j.Status == status)
                .Where(j => Same(input.LabelCategory, j.LabelCategory) && Same(input.LabelName, j.LabelName) && Same(input.CustomerName, j.CustomerName))
                .Where(j => (input.From == null || j.CreationTime >= input.From) && (input.To == null || j.CreationTime <= input.To))
                .Where(j => string.IsNullOrEmpty(filter)
                            || new[] { j.CustomerName, j.ExternalId, j.LabelCategory, j.LabelName }.Concat(j.Data.Values)
                                .Any(v => v?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true));

            var parts = (input.Sorting ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool ascending = parts.Length > 1 && parts[1].Equals("asc", StringComparison.OrdinalIgnoreCase);
            var sorted = parts.FirstOrDefault()?.Equals("priority", StringComparison.OrdinalIgnoreCase) == true
                ? (ascending ? query.OrderBy(j => j.Priority) : query.OrderByDescending(j => j.Priority)).ThenByDescending(j => j.CreationTime)
                : ascending ? query.OrderBy(j => j.CreationTime) : query.OrderByDescending(j => j.CreationTime);

            var matches = sorted.ToList();
            int take = input.MaxResultCount <= 0 ? 10 : Math.Min(input.MaxResultCount, 1000);
            var page = matches.Skip(Math.Max(0, input.SkipCount)).Take(take).Select(j => PrintJobQueue.ToDto(j, withDataJson: false)).ToList();
            return Task.FromResult(new PagedResultDto<PrintJobDto>(matches.Count, page));
        }
    }

    public Task<PrintJobDto> GetAsync(Guid id) => throw new NotSupportedException();

    public Task<PrintJobDto> CreateAsync(CreatePrintJobDto input) => throw new NotSupportedException();

    /// <summary>Pending -> Printing, claimed by ClientName (else the user's name).</summary>
    public Task<PrintJobDto> ClaimAsync(Guid id, ClaimPrintJobDto input)
    {
        var caller = call.Caller;
        return Change(id, job =>
        {
            PrintJobQueue.Move(job, Statuses.Printing, Statuses.Pending);
            job.ClaimedBy = string.IsNullOrWhiteSpace(input.ClientName) ? caller.RequireUser().UserName : input.ClientName.Trim();
        });
    }

    /// <summary>Printing -> Completed; the printer used is kept.</summary>
    public Task<PrintJobDto> CompleteAsync(Guid id, CompletePrintJobDto input) => Change(id, job =>
    {
        PrintJobQueue.Move(job, Statuses.Completed, Statuses.Printing);
        job.PrinterName = string.IsNullOrWhiteSpace(input.PrinterName) ? job.PrinterName : input.PrinterName.Trim();
        job.Remark = input.Remark ?? job.Remark;
    });

    /// <summary>Pending or Printing -> Failed, with the error message.</summary>
    public Task<PrintJobDto> FailAsync(Guid id, FailPrintJobDto input) => Change(id, job =>
    {
        PrintJobQueue.Move(job, Statuses.Failed, Statuses.Pending, Statuses.Printing);
        job.ErrorMessage = string.IsNullOrWhiteSpace(input.ErrorMessage) ? "打印失败" : input.ErrorMessage.Trim();
        job.Remark = input.Remark ?? job.Remark;
    });

    /// <summary>Failed -> Pending: the claim and the error are cleared.</summary>
    public Task<PrintJobDto> RetryAsync(Guid id) => Change(id, job => PrintJobQueue.Move(job, Statuses.Pending, Statuses.Failed));

    private Task<PrintJobDto> Change(Guid id, Action<PrintJobQueue.Job> change)
    {
        var owner = call.Caller.OwnerKey;
        lock (queue.Gate)
        {
            var job = queue.Find(owner, id);
            change(job);
            return Task.FromResult(PrintJobQueue.ToDto(job, withDataJson: true));
        }
    }

    private static bool Same(string? wanted, string? value) =>
        string.IsNullOrWhiteSpace(wanted) || string.Equals(wanted.Trim(), value?.Trim(), StringComparison.OrdinalIgnoreCase);
}
