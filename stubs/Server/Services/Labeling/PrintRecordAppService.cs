// Stand-in for the backend's print records (Labeling module): the designer writes one record per
// printed label; kept in memory per user and enterprise space (Caller.OwnerKey). Needs the
// PrintRecords entitlement. The app only writes records, so listing and reading are not served.
using System.Collections.Concurrent;
using System.Text.Json;
using BelreLia.StandIn.Server.Rpc;
using Labeling.PrintRecords;
using Membership.Entitlements;
using Volo.Abp.Application.Dtos;

namespace BelreLia.StandIn.Server.Services.Labeling;

/// <summary>
/// CreateAsync requires a signed-in user and the PrintRecords entitlement, then checks the fields:
/// the label category and name must be non-blank and are trimmed, and the other strings are
/// length-checked but kept as sent. It parses DataJson only to reject invalid JSON, queues a Record
/// tagged with the caller's OwnerKey and returns a new PrintRecordDto with none of those values
/// filled in.
/// </summary>
public sealed class PrintRecordAppService(CurrentCall call, IMemberEntitlementGuard entitlements) : IPrintRecordAppService
{
    private sealed record Record(
        Guid Id, string Owner, Guid CreatorId, DateTime CreationTime, string LabelCategory, string LabelName, string? PrinterName, int Copies,
        string Result, string? ErrorMessage, string? DataJson, Guid? IntegrationId, string? IntegrationName, Guid? ComplianceCheckLogId,
        bool? CompliancePassed, string? Remark);

    private readonly ConcurrentQueue<Record> _records = new();

    /// <summary>The number of records kept so far, for a test to read.</summary>
    public int Count => _records.Count;

    public Task<PagedResultDto<PrintRecordDto>> GetListAsync(GetPrintRecordListInput input) => throw new NotSupportedException();

    public Task<PrintRecordDto> GetAsync(Guid id) => throw new NotSupportedException();

    /// <summary>
    /// Checks the PrintRecordConsts limits: label category and name required, Result Success or
    /// Failed, Copies at least 1, DataJson JSON when given.
    /// </summary>
    public async Task<PrintRecordDto> CreateAsync(CreatePrintRecordDto input)
    {
        var caller = call.Caller;
        var userId = caller.RequireUser().Id;
        await entitlements.EnsureAsync(EntitlementKeys.PrintRecords, userId);

        var category = Required(input.LabelCategory, PrintRecordConsts.MaxLabelCategoryLength, nameof(input.LabelCategory));
        var name = Required(input.LabelName, PrintRecordConsts.MaxLabelNameLength, nameof(input.LabelName));
        var result = new[] { PrintRecordConsts.Results.Success, PrintRecordConsts.Results.Failed }
                         .FirstOrDefault(r => r.Equals(input.Result?.Trim(), StringComparison.OrdinalIgnoreCase))
                     ?? throw RemoteError.Invalid("Result must be Success or Failed.", nameof(input.Result));
        if (input.Copies < 1)
        {
            throw RemoteError.Invalid("Copies must be at least 1.", nameof(input.Copies));
        }

        Optional(input.PrinterName, PrintRecordConsts.MaxPrinterNameLength, nameof(input.PrinterName));
        Optional(input.ErrorMessage, PrintRecordConsts.MaxErrorMessageLength, nameof(input.ErrorMessage));
        Optional(input.IntegrationName, PrintRecordConsts.MaxIntegrationNameLength, nameof(input.IntegrationName));
        Optional(input.Remark, PrintRecordConsts.MaxRemarkLength, nameof(input.Remark));
        if (Optional(input.DataJson, PrintRecordConsts.MaxDataJsonLength, nameof(input.DataJson)) is { } dataJson)
        {
            try
            {
                JsonDocument.Parse(dataJson).Dispose();
            }
            catch (JsonException)
            {
                throw RemoteError.Invalid("DataJson is not valid JSON.", nameof(input.DataJson));
            }
        }

        _records.Enqueue(new Record(
            Guid.NewGuid(), caller.OwnerKey, userId, DateTime.UtcNow, category, name, input.PrinterName, input.Copies, result, input.ErrorMessage,
            input.DataJson, input.IntegrationId, input.IntegrationName, input.ComplianceCheckLogId, input.CompliancePassed, input.Remark));
        return new PrintRecordDto();
    }

    private static string Required(string? value, int maxLength, string member) =>
        string.IsNullOrWhiteSpace(value) ? throw RemoteError.Invalid($"{member} must not be empty.", member) : Optional(value.Trim(), maxLength, member)!;

    private static string? Optional(string? value, int maxLength, string member) =>
        value == null || value.Length <= maxLength ? value : throw RemoteError.Invalid($"{member} is longer than {maxLength} characters.", member);
}
