/*
 * Single-operation contract that runs server-side rendering of print jobs from a run input and
 * returns the run result.
 */
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;

namespace Labeling.PrintJobs;

/// <summary>
/// 服务器端渲染 & 转发打印作业接口（不依赖 ABP 后台任务队列模块）。
/// </summary>
public interface IPrintJobServerRenderAppService : IApplicationService
{
    Task<RunServerRenderResultDto> RunAsync(RunServerRenderInput input);
}
