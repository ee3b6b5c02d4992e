using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Labeling.PrintJobs;

/// <summary>
/// 打印作业渲染服务（桌面打印端拉取时调用）：用关联的 DD 模板 + 数据快照渲染一份标签文件，
/// 按 <c>PrintJob.Format</c> 分派到 PNG 或 ZPL 渲染器。
/// <see cref="RenderOnDemandAsync"/> 让桌面打印端在拿到作业后按需渲染。
/// </summary>
public interface IPrintJobRenderAppService : IApplicationService
{
    /// <summary>
    /// Output follows PrintJob.Format, either "png" or "zpl" from PrintJobRenderFormats. ZPL output
    /// is sent to the printer RAW.
    /// </summary>
    Task<RenderLabelOutput> RenderJobAsync(RenderAgentJobInput input);

    /// <summary>
    /// 按作业当下的数据与模板按需渲染一份标签文件（桌面打印端调用）。
    /// </summary>
    Task<RenderLabelOutput> RenderOnDemandAsync(RenderOnDemandInput input);
}
