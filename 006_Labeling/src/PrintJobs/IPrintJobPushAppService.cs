/*
 * Contract with a single operation that pushes a print job and returns a push result.
 */
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;

namespace Labeling.PrintJobs;

/// <summary>
/// 推送打印作业服务契约。
/// </summary>
public interface IPrintJobPushAppService : IApplicationService
{
    Task<PushPrintJobResultDto> PushAsync(PushPrintJobInput input);
}
