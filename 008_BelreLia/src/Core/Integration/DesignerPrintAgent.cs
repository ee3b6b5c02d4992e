/*
 * Runs a polling loop that pulls print jobs for this agent from the server and handles each job in
 * turn. For each job it loads the attached label content into one shared MainViewModel, selects
 * the category and template, and binds the job's data as a data source. It then renders the page
 * and prints it, either straight to a configured label printer or through the platform print
 * service. Every outcome, success or failure, is sent back through ReportAsync. The loop ends when
 * cancellation is requested, or after one cycle in Once mode.
 */
using BelreLia.Core.Export;
using BelreLia.Core.Printing;
using BelreLia.Hosting;
using BelreLia.Models;
using BelreLia.Core.Persistence;
using BelreLia.Core.Preferences;
using BelreLia.Services.Hosting;
using BelreLia.ViewModels;
using Avalonia.Media.Imaging;
using Labeling.PrintJobs;

namespace BelreLia.Core.Integration;

/// <summary>
/// <c>--agent</c> 模式：循环从服务端打印队列拉取任务并出纸。
/// <para>每条任务先把附带的标签内容体载入（<see cref="MainViewModel.ApplyDocumentFile"/>）、
/// 选中目标标签、灌入业务数据作数据源，再栅格化交本机打印。任务逐条顺序处理。</para>
/// </summary>
public static class DesignerPrintAgent
{
    public static async Task RunAsync(CancellationToken ct)
    {
        var service = PrintingIntegration.Agent;
        // Without a registered agent service there is nothing to poll, so the method returns
        // before preferences load.
        if (service == null) { Console.WriteLine("[Agent] 未连接后端（服务未注册），退出。"); return; }

        // A blank agent name falls back to the machine name; otherwise surrounding whitespace is
        // trimmed.
        var agentName = string.IsNullOrWhiteSpace(DesignerAgentArgs.AgentName)
            ? Environment.MachineName
            : DesignerAgentArgs.AgentName.Trim();
        Console.WriteLine($"[Agent] 启动：{agentName}，每 {Math.Max(1, DesignerAgentArgs.IntervalSeconds)}s 拉一次" +
                          $"（单次最多 {DesignerAgentArgs.MaxCount} 条）。");

        // 第一次领取前等偏好（打印机配置）载入，首批任务才能发到配置的标签机。
        await DesignerPreferenceStore.LoadAsync();
        // The view model is created on the first job and reused afterwards. Each job replaces its
        // contents through ApplyDocumentFile.
        MainViewModel? vm = null;
        do
        {
            try
            {
                var pulled = await service.PullAsync(new PullPrintJobsInput
                {
                    AgentName = agentName,
                    MaxCount = DesignerAgentArgs.MaxCount
                });
                foreach (var job in pulled.Jobs)
                {
                    vm ??= new MainViewModel();
                    await ProcessAsync(service, vm, job);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Console.WriteLine("[Agent] 拉取任务失败：" + PrintingIntegration.Describe(ex)); }

            // Once mode runs a single pull cycle, even if that pull failed.
            if (DesignerAgentArgs.Once) break;
            // The interval is clamped to at least 1 second, so an IntervalSeconds of 0 waits 1s.
            // Cancelling during the wait exits the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, DesignerAgentArgs.IntervalSeconds)), ct); }
            catch (OperationCanceledException) { break; }
        }
        while (!ct.IsCancellationRequested);

        Console.WriteLine("[Agent] 已停止。");
    }

    private static async Task ProcessAsync(IPrintJobAgentAppService service, MainViewModel vm, AgentPrintJobDto job)
    {
        // printerUsed is set through the PrintAsync callback, so the catch block can still report
        // the printer that was reached before an exception.
        string? printerUsed = null;
        string? error;
        try
        {
            // A resolve error from the server is reported as a failure, and no printing is
            // attempted.
            if (!string.IsNullOrWhiteSpace(job.ResolveError))
            {
                await ReportAsync(service, job.JobId, false, null, job.ResolveError);
                Console.WriteLine($"[Agent] 任务 {job.JobId} 无法解析标签：{job.ResolveError}");
                return;
            }
            if (string.IsNullOrWhiteSpace(job.LabelContentJson))
            {
                await ReportAsync(service, job.JobId, false, null, "服务端未返回标签内容。");
                return;
            }

            // 把附带的标签内容体灌给本机画布。
            var doc = DocumentStore.LoadFromJson(job.LabelContentJson);
            vm.ApplyDocumentFile(doc);

            // The category is matched by trimmed name, ignoring case. If no name matches, the
            // first document is used, so the search fails only when the content holds no
            // documents.
            var target = vm.Documents.FirstOrDefault(d =>
                             string.Equals(d.Name.Trim(), job.LabelCategory.Trim(), StringComparison.OrdinalIgnoreCase))
                         ?? vm.Documents.FirstOrDefault();
            if (target == null)
            {
                await ReportAsync(service, job.JobId, false, null, "标签内容里没有任何标签分类。");
                return;
            }
            // The name fallback applies only when the category has exactly one template. With two
            // templates and no name match, the job is reported as failed.
            var template = target.PageTemplates.FirstOrDefault(t =>
                               string.Equals(t.Name.Trim(), job.LabelName.Trim(), StringComparison.OrdinalIgnoreCase))
                           ?? (target.PageTemplates.Count == 1 ? target.PageTemplates[0] : null);
            if (template == null)
            {
                await ReportAsync(service, job.JobId, false, null,
                    $"标签分类「{job.LabelCategory}」里没有标签「{job.LabelName}」。");
                return;
            }

            // The active document is set before switching, because the template belongs to that
            // document.
            vm.ActiveDocument = target;
            vm.SwitchTemplate(template);

            // 业务数据作本次打印的数据源。
            var ds = vm.DataSourceService.CreateFromRecords(
                "任务 " + (job.ExternalId ?? job.JobId.ToString()[..8]),
                Core.DataSource.DataSourceType.ExternalApi,
                job.Data.Keys,
                new[] { job.Data },
                null,
                job.CustomerName,
                true,
                true);
            // The data source above is named from ExternalId, or else from the first 8 characters
            // of the job Guid. It holds the single job.Data record, with that record's keys as
            // fields.
            vm.BindRuntimeDataSourceToCard(ds);

            // A printer named in the job takes priority over the agent's command-line printer.
            var printer = string.IsNullOrWhiteSpace(job.PrinterName) ? DesignerAgentArgs.PrinterName : job.PrinterName;
            // PrintAsync returns null on success and an error message otherwise.
            error = await PrintAsync(vm, template.WidthMm, template.HeightMm, printer, job.Copies,
                used => printerUsed = used);
            if (error == null)
            {
                await ReportAsync(service, job.JobId, true, printerUsed, null);
                Console.WriteLine($"[Agent] 已打印：{job.LabelCategory}/{job.LabelName} ×{job.Copies}（{printerUsed ?? "系统默认打印机"}）");
            }
            else
            {
                await ReportAsync(service, job.JobId, false, printerUsed, error);
                Console.WriteLine($"[Agent] 打印失败：{error}");
            }
        }
        catch (Exception ex)
        {
            // Any unexpected exception is reported as a failure, with whatever printer was
            // resolved so far.
            error = PrintingIntegration.Describe(ex);
            await ReportAsync(service, job.JobId, false, printerUsed, error);
            Console.WriteLine($"[Agent] 处理任务 {job.JobId} 出错：{error}");
        }
    }

    /// <summary>栅格化当前画布并送本机打印服务。</summary>
    private static async Task<string?> PrintAsync(MainViewModel vm, double widthMm, double heightMm, string? printerName, int copies,
        Action<string> onResolved)
    {
        // The elements are copied to a list, so rendering works from a fixed list of the current
        // canvas elements.
        var elements = vm.Elements.ToList();
        // Copies are clamped to at least 1.
        var copiesValue = Math.Max(1, copies);

        // 工业标签机直打：未指定打印机且已绑定标签机设备 → 发固件指令。
        if (string.IsNullOrWhiteSpace(printerName)
            && PrinterConfig.HasPrinter
            && PrinterTransport.Current.IsSupported)
        {
            // This path runs only when no printer name is given, a label printer is configured and
            // the transport is supported. The page is rendered at the printer's DPI, converted to
            // monochrome, encoded in the printer's language and sent. The result of the send is
            // returned as the error value.
            try
            {
                var dpi = PrinterConfig.Dpi;
                using var page = PngExporter.Render(elements, widthMm, heightMm, dpi);
                var image = RasterCommands.ToMonochrome(page);
                var data = RasterCommands.ForLanguage(PrinterConfig.Language, image, widthMm, heightMm, dpi, copiesValue);
                var sent = await PrinterTransport.Current.SendAsync(PrinterConfig.DeviceId, data, CancellationToken.None);
                onResolved(PrinterConfig.DeviceName ?? PrinterConfig.DeviceId);
                return sent;
            }
            catch (Exception ex) { return "发送标签机失败：" + UserFacingError.Describe(ex); }
        }

        // Otherwise the platform print service is used. If it is unsupported, an error message is
        // returned instead of throwing.
        var service = PrintService.Current;
        if (!service.IsSupported) return "当前平台不支持直接打印（请在桌面端运行代理）。";
        try
        {
            using var rtb = PngExporter.Render(elements, widthMm, heightMm, PrinterConfig.Dpi);
            // printerName may be null here, and ProcessAsync then logs the system default printer.
            onResolved(printerName);
            return service.Print(rtb, widthMm, heightMm, printerName, copiesValue);
        }
        catch (Exception ex) { return "打印失败：" + UserFacingError.Describe(ex); }
    }

    /// <summary>
    /// Exceptions are caught and logged here, so a failed write-back does not stop the caller from
    /// handling later jobs.
    /// </summary>
    private static async Task ReportAsync(IPrintJobAgentAppService service, Guid jobId, bool success, string? printer, string? error)
    {
        try
        {
            await service.ReportAsync(new ReportAgentPrintJobInput
            {
                JobId = jobId,
                Success = success,
                PrinterName = printer,
                ErrorMessage = error
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Agent] 回写任务 {jobId} 失败：{PrintingIntegration.Describe(ex)}");
        }
    }
}
