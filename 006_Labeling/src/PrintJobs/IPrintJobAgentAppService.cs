/*
 * Contract for the desktop print agent to pull print jobs and report their outcome.
 */
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Labeling.PrintJobs;

/// <summary>
/// 桌面打印端接口：拉取 / 反馈。
/// </summary>
public interface IPrintJobAgentAppService : IApplicationService
{
    Task<PullPrintJobsResultDto> PullAsync(PullPrintJobsInput input);

    Task ReportAsync(ReportAgentPrintJobInput input);
}
