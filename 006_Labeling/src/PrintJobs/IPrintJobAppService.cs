/*
 * Contract for print jobs: listing, reading by Guid id, creation, and state transitions through
 * claim, complete, fail and retry.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;

namespace Labeling.PrintJobs;

/// <summary>
/// 打印作业服务契约。
/// </summary>
public interface IPrintJobAppService : IApplicationService
{
    Task<PagedResultDto<PrintJobDto>> GetListAsync(GetPrintJobListInput input);

    Task<PrintJobDto> GetAsync(Guid id);

    Task<PrintJobDto> ClaimAsync(Guid id, ClaimPrintJobDto input);

    Task<PrintJobDto> CompleteAsync(Guid id, CompletePrintJobDto input);

    Task<PrintJobDto> FailAsync(Guid id, FailPrintJobDto input);

    /// <summary>
    /// Unlike the other transitions, retry takes no input beyond the job id.
    /// </summary>
    Task<PrintJobDto> RetryAsync(Guid id);

    Task<PrintJobDto> CreateAsync(CreatePrintJobDto input);
}
