// Stand-in for the backend's print-job store (Labeling module): jobs in memory, per user and
// enterprise space (Caller.OwnerKey), with the status machine of PrintJobConsts.Statuses:
// Pending -> Printing (claim) -> Completed / Failed; Failed -> Pending (retry). Jobs come in
// through the admin route POST /stand-in/print-jobs (StandInServicesPartB).
using System.Text.Json;
using BelreLia.StandIn.Server.Rpc;
using Labeling.PrintJobs;
using Volo.Abp;

namespace BelreLia.StandIn.Server.Services.Labeling;

/// <summary>A job for the admin route: the label (category = label document, name = page template) and its data.</summary>
public sealed record StandInPrintJobInput(
    string LabelCategory,
    string LabelName,
    Dictionary<string, string>? Data = null,
    int Copies = 1,
    int Priority = 0,
    string? PrinterName = null,
    string? CustomerName = null,
    string? ExternalId = null,
    string? Remark = null,
    Guid? EnterpriseId = null);

public sealed class PrintJobQueue
{
    public sealed class Job
    {
        public required Guid Id { get; init; }
        public required string Owner { get; init; }
        public required DateTime CreationTime { get; init; }
        public Guid? CreatorId { get; init; }
        public required string LabelCategory { get; init; }
        public required string LabelName { get; init; }
        public required Dictionary<string, string> Data { get; init; }
        public string? CustomerName { get; init; }
        public string? ExternalId { get; init; }
        public string? PrinterName { get; set; }
        public int Priority { get; init; }
        public int Copies { get; init; }
        public string? Remark { get; set; }
        public string Status { get; set; } = PrintJobConsts.Statuses.Pending;
        public string? ClaimedBy { get; set; }
        public DateTime? ClaimedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public string? ErrorMessage { get; set; }
    }

    private static readonly JsonSerializerOptions DataJsonOptions = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly List<Job> _jobs = [];

    /// <summary>Held while reading or changing jobs.</summary>
    public object Gate { get; } = new();

    /// <summary>Queues a Pending job for <paramref name="owner"/> after checking the lengths and ranges of PrintJobConsts.</summary>
    public Job Add(string owner, Guid? creatorId, StandInPrintJobInput input)
    {
        var data = input.Data ?? [];
        string category = Required(input.LabelCategory, PrintJobConsts.MaxLabelCategoryLength, "LabelCategory");
        string name = Required(input.LabelName, PrintJobConsts.MaxLabelNameLength, "LabelName");
        Optional(input.PrinterName, PrintJobConsts.MaxPrinterNameLength, "PrinterName");
        Optional(input.CustomerName, PrintJobConsts.MaxCustomerNameLength, "CustomerName");
        Optional(input.ExternalId, PrintJobConsts.MaxExternalIdLength, "ExternalId");
        Optional(input.Remark, PrintJobConsts.MaxRemarkLength, "Remark");
        if (input.Copies is < 1 or > 10000 || input.Priority is < 0 or > 1000)
        {
            throw RemoteError.Invalid("Copies must be 1-10000 and Priority 0-1000.", "Copies", "Priority");
        }

        if (JsonSerializer.Serialize(data, DataJsonOptions).Length > PrintJobConsts.MaxDataJsonLength)
        {
            throw RemoteError.Invalid($"Data is longer than {PrintJobConsts.MaxDataJsonLength} characters as JSON.", "Data");
        }

        var job = new Job
        {
            Id = Guid.NewGuid(), Owner = owner, CreatorId = creatorId, CreationTime = DateTime.UtcNow, LabelCategory = category, LabelName = name,
            Data = new Dictionary<string, string>(data), CustomerName = input.CustomerName, ExternalId = input.ExternalId,
            PrinterName = input.PrinterName, Priority = input.Priority, Copies = input.Copies, Remark = input.Remark,
        };
        lock (Gate)
        {
            _jobs.Add(job);
        }

        return job;
    }

    /// <summary>The owner's jobs (call under Gate).</summary>
    public IEnumerable<Job> Of(string owner) => _jobs.Where(j => j.Owner == owner);

    /// <summary>The owner's job (call under Gate).</summary>
    public Job Find(string owner, Guid id) =>
        _jobs.FirstOrDefault(j => j.Id == id && j.Owner == owner)
        ?? throw RemoteError.NotFound("LabelPrinting:PrintJobNotFound", $"There is no print job with id {id}.");

    /// <summary>Moves the job on when its status is one of <paramref name="from"/> (call under Gate).</summary>
    public static void Move(Job job, string to, params string[] from)
    {
        if (!from.Contains(job.Status))
        {
            throw new BusinessException("LabelPrinting:PrintJobStatusInvalid",
                $"任务当前状态为 {job.Status}，不能改为 {to}（只能从 {string.Join(" / ", from)} 改）。");
        }

        job.Status = to;
        switch (to)
        {
            case PrintJobConsts.Statuses.Pending:
                (job.ClaimedBy, job.ClaimedAt, job.CompletedAt, job.ErrorMessage) = (null, null, null, null);
                break;
            case PrintJobConsts.Statuses.Printing:
                job.ClaimedAt = DateTime.UtcNow;
                break;
            default:
                job.CompletedAt = DateTime.UtcNow;
                break;
        }
    }

    public static PrintJobDto ToDto(Job job, bool withDataJson) => new()
    {
        Id = job.Id, CreationTime = job.CreationTime, CreatorId = job.CreatorId, CustomerName = job.CustomerName, ExternalId = job.ExternalId,
        LabelCategory = job.LabelCategory, LabelName = job.LabelName, Data = new Dictionary<string, string>(job.Data),
        DataJson = withDataJson ? JsonSerializer.Serialize(job.Data, DataJsonOptions) : null, PrinterName = job.PrinterName, Priority = job.Priority,
        Copies = job.Copies, Status = job.Status, ClaimedBy = job.ClaimedBy, ClaimedAt = job.ClaimedAt, CompletedAt = job.CompletedAt,
        ErrorMessage = job.ErrorMessage, Remark = job.Remark,
    };

    public static string? Optional(string? value, int maxLength, string member) =>
        value == null || value.Length <= maxLength ? value : throw RemoteError.Invalid($"{member} is longer than {maxLength} characters.", member);

    private static string Required(string? value, int maxLength, string member) =>
        string.IsNullOrWhiteSpace(value) ? throw RemoteError.Invalid($"{member} must not be empty.", member) : Optional(value.Trim(), maxLength, member)!;
}
