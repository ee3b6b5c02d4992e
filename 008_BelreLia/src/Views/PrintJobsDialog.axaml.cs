/*
 * Lists print jobs from the PrintingIntegration.Jobs service, filtered by status, and lets the
 * user claim and print one, mark it failed or put it back in the queue. Claiming first matches the
 * job's category and label name against the designer's open documents. It then switches the shared
 * MainViewModel to that template and binds the job's data as a one-record data source. Finally it
 * renders a bitmap and sends it to a printer. Each action reports its outcome through SetHint,
 * then reloads the list with keepHint so that message stays visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using BelreLia.Abp.Localization;
using BelreLia.Core.DataSource;
using BelreLia.Core.Export;
using BelreLia.Core.Integration;
using BelreLia.Core.Printing;
using BelreLia.Models;
using BelreLia.ViewModels;
using Labeling.PrintJobs;
using Labeling.PrintRecords;

namespace BelreLia.Views;

/// <summary>打印机任务大厅：第三方系统推来的打印请求（<see cref="PrintJobDto"/>），查看 / 领取并打印 / 标记失败 / 重新排队。</summary>
public partial class PrintJobsDialog : UserControl
{
    /// <summary>
    /// Null when the parameterless constructor is used; claim-and-print then returns at once, and
    /// hints only reach the hint text.
    /// </summary>
    private readonly MainViewModel? _vm;
    /// <summary>
    /// Replaced as a whole on each successful refresh and used as the list's ItemsSource.
    /// </summary>
    private List<JobRow> _rows = new();

    /// <summary>表格切到「紧凑行」的宽度阈值。</summary>
    public const double CompactMaxWidth = 720;

    public PrintJobsDialog()
    {
        InitializeComponent();
        if (JobRoot is { } jobRootPanel)
        {
            // Below 720 the root panel gets the "compact" class; at 720 or wider the class is
            // removed.
            jobRootPanel.SizeChanged += (_, e) => SetCompact(e.NewSize.Width < CompactMaxWidth);
        }
        // The task is discarded. Failures of the list request are caught inside RefreshAsync and
        // shown as a hint.
        Loaded += (_, _) => _ = RefreshAsync();
    }

    public PrintJobsDialog(MainViewModel vm) : this()
    {
        _vm = vm;
    }

    private void SetCompact(bool compact)
    {
        if (JobRoot is not { } jobRootPanel) return;
        // Skips the class update when the state is unchanged, since this runs on every size
        // change.
        if (jobRootPanel.Classes.Contains("compact") == compact) return;
        jobRootPanel.Classes.Set("compact", compact);
    }

    // ---------------- 数据源 ----------------

    private string SelectedStatusFilter()
    {
        // An empty selection gives "", which the status switch maps to null, the same as 全部.
        return (StatusCombo?.SelectedItem as string) ?? "";
    }

    private async Task RefreshAsync(bool keepHint = false)
    {
        // Returns quietly when the list control is missing. When the jobs service is missing, it
        // shows a hint instead.
        var list = this.FindControl<ListBox>("JobList");
        var summary = this.FindControl<TextBlock>("SummaryText");
        var hint = this.FindControl<TextBlock>("HintText");
        if (list is null)
        {
            return;
        }

        var svc = PrintingIntegration.Jobs;
        if (svc is null)
        {
            SetHint(Loc.T("Msg:PrintBackendNotConnectedJobsUnavailable"));
            return;
        }

        // 首次 Loaded 时初始化筛选下拉框的可选项
        var statusCombo = this.FindControl<ComboBox>("StatusCombo");
        // The first call with an empty combo only fills the options and selects the first one,
        // then returns without loading the list.
        if (statusCombo is not null && statusCombo.ItemCount == 0)
        {
            statusCombo.ItemsSource = new[] { "待打印", "打印中", "失败", "已完成", "全部" };
            statusCombo.SelectedIndex = 0;
            return;
        }

        try
        {
            var filter = SelectedStatusFilter();
            // Maps each display label to its server status value; 全部 and anything else map to
            // null, meaning no status filter.
            var status = filter switch
            {
                "待打印" => "Pending",
                "打印中" => "Printing",
                "失败" => "Failed",
                "已完成" => "Completed",
                _ => null,
            };
            // At most 200 jobs are loaded, so TotalCount can be larger. With no filter and 350
            // jobs on the server, the summary reads 共 350 条（显示前 200 条）.
            var page = await svc.GetListAsync(new GetPrintJobListInput { Status = status, MaxResultCount = 200 });
            _rows = page.Items.Select(x => new JobRow { Dto = x }).ToList();
            list.ItemsSource = _rows;
            if (summary is not null)
            {
                summary.Text = status is null
                    ? $"共 {page.TotalCount} 条（显示前 {_rows.Count} 条）"
                    : $"{SelectedStatusFilter()}：{page.TotalCount} 条";
            }
            // Callers that just set a result message pass keepHint so this reload does not wipe
            // it.
            if (hint is not null && !keepHint)
            {
                hint.Text = "";
            }
        }
        catch (Exception ex)
        {
            SetHint("加载打印任务失败：" + PrintingIntegration.Describe(ex));
        }
    }

    // ---------------- 按钮 ----------------

    private void OnRefresh(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => _ = RefreshAsync();

    private void OnFilterChanged(object? sender, SelectionChangedEventArgs e) => _ = RefreshAsync();

    /// <summary>领取并打印。</summary>
    private async void OnClaimAndPrint(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }
        var selected = (this.FindControl<ListBox>("JobList")?.SelectedItem) as JobRow;
        if (selected is null)
        {
            SetHint(Loc.T("Msg:PrintSelectTaskFirst"));
            return;
        }
        var job = selected.Dto;
        var service = PrintingIntegration.Jobs;
        if (service is null)
        {
            SetHint(Loc.T("Msg:PrintBackendNotConnectedJobsUnavailable"));
            return;
        }

        // 1) 按「标签分类（标签文档名） / 标签名（页面模板名）」找设计器里的标签
        if (!TryResolveLabel(job, out var document, out var template, out var reason))
        {
            SetHint(reason);
            return;
        }

        // 2) 领取任务
        string? printerUsed = null;
        try
        {
            // From here on the claimed copy returned by the server is used instead of the list
            // row's DTO.
            var claimed = await service.ClaimAsync(job.Id, new ClaimPrintJobDto { ClientName = Environment.MachineName ?? "" });

            // 3) 把 data 映射到控件后渲染位图
            _vm.ActiveDocument = document;
            _vm.SwitchTemplate(template);
            // Builds a one-record source whose fields are the keys of the job data. Its name uses
            // ExternalId, or else the first eight characters of the Id text.
            DataSourceDefinition def = _vm.DataSourceService.CreateFromRecords(
                $"任务 {claimed.ExternalId ?? claimed.Id.ToString()[..8]}",
                DataSourceType.ExternalApi,
                claimed.Data.Keys,
                new[] { claimed.Data },
                claimed.ApiKeyId,
                claimed.CustomerName,
                true,
                true);
            _vm.BindRuntimeDataSourceToCard(def);

            // template is non-null here because TryResolveLabel returned true. The bitmap is
            // disposed when this method ends, after printing.
            using var bitmap = PngExporter.Render(_vm.Elements.ToList(), template!.WidthMm, template.HeightMm, PrinterConfig.Dpi);

            // 4) 打印
            var printError = await PrintAsync(bitmap, template.WidthMm, template.HeightMm, claimed, used => printerUsed = used);
            // A null error means success. The server is told Complete or Fail, and only then is a
            // local print record written. If either call throws, the catch below reports it and no
            // record is written.
            if (printError is null)
            {
                await service.CompleteAsync(claimed.Id, new CompletePrintJobDto { PrinterName = printerUsed });
                await WriteRecordAsync(claimed, true, printerUsed, null);
                SetHint($"已打印：{claimed.LabelCategory} / {claimed.LabelName} ×{claimed.Copies}（打印机：{printerUsed ?? "系统默认"}）");
            }
            else
            {
                await service.FailAsync(claimed.Id, new FailPrintJobDto { ErrorMessage = printError });
                await WriteRecordAsync(claimed, false, printerUsed, printError);
                SetHint("打印失败：" + printError);
            }
        }
        catch (Exception ex)
        {
            // This catches failures from the claim, rendering and the Complete or Fail calls
            // alike. No Fail call is made on this path.
            SetHint("处理任务失败：" + PrintingIntegration.Describe(ex));
        }

        // Refresh runs after success, failure or an exception, so the list shows the server's new
        // status; the message above stays.
        await RefreshAsync(keepHint: true);
    }

    /// <summary>手动标记失败。</summary>
    private void OnMarkFailed(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => _ = MarkFailedAsync();

    /// <summary>
    /// Does nothing when no row is selected or the jobs service is missing. Otherwise it sends a
    /// Fail with a localized manual-failure message.
    /// </summary>
    private async Task MarkFailedAsync()
    {
        var selected = (this.FindControl<ListBox>("JobList")?.SelectedItem) as JobRow;
        if (selected is null)
        {
            return;
        }
        var service = PrintingIntegration.Jobs;
        if (service is null)
        {
            return;
        }
        try
        {
            await service.FailAsync(selected.Dto.Id, new FailPrintJobDto { ErrorMessage = Loc.T("Msg:PrintManualMarkFailed") });
            SetHint(Loc.T("Msg:PrintMarkedFailed"));
        }
        catch (Exception ex)
        {
            SetHint("标记失败：" + PrintingIntegration.Describe(ex));
        }
        await RefreshAsync(keepHint: true);
    }

    /// <summary>重新排队（失败 → 待打印）。</summary>
    private void OnRetry(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => _ = RetryAsync();

    /// <summary>
    /// Asks the server to requeue the selected job. It reloads the list even when the call throws.
    /// </summary>
    private async Task RetryAsync()
    {
        var selected = (this.FindControl<ListBox>("JobList")?.SelectedItem) as JobRow;
        if (selected is null)
        {
            return;
        }
        var service = PrintingIntegration.Jobs;
        if (service is null)
        {
            return;
        }
        try
        {
            await service.RetryAsync(selected.Dto.Id);
            SetHint(Loc.T("Msg:PrintRequeued"));
        }
        catch (Exception ex)
        {
            SetHint("重新排队失败：" + PrintingIntegration.Describe(ex));
        }
        await RefreshAsync(keepHint: true);
    }

    /// <summary>
    /// Returns true only with both a document and a template. Otherwise reason holds the message to
    /// show.
    /// </summary>
    private bool TryResolveLabel(PrintJobDto job, out LabelDocument? document, out PageTemplate? template, out string reason)
    {
        document = null;
        template = null;
        reason = "";
        if (_vm is null)
        {
            reason = "设计器尚未就绪。";
            return false;
        }
        // 按名称匹配（忽略大小写与首尾空白）
        document = _vm.Documents.FirstOrDefault(d =>
            string.Equals(d.Name.Trim(), job.LabelCategory.Trim(), StringComparison.OrdinalIgnoreCase));
        if (document is null)
        {
            reason = $"本机没有标签分类「{job.LabelCategory}」，请先打开/导入对应的标签分类。";
            return false;
        }
        // When no template name matches but the document has exactly one template, that template
        // is used whatever the job's label name is.
        template = document.PageTemplates.FirstOrDefault(t => string.Equals(t.Name.Trim(), job.LabelName.Trim(), StringComparison.OrdinalIgnoreCase))
                   ?? (document.PageTemplates.Count == 1 ? document.PageTemplates[0] : null);
        if (template is null)
        {
            reason = $"标签分类「{job.LabelCategory}」里没有标签「{job.LabelName}」。";
            return false;
        }
        return true;
    }

    /// <summary>打印：任务有打印机名用它，否则弹出打印对话框。返回 null 表示成功。</summary>
    private Task<string?> PrintAsync(Avalonia.Media.Imaging.Bitmap bitmap, double widthMm, double heightMm, PrintJobDto job, Action<string?> onPrinterResolved)
    {
        var printer = PrintService.Current;
        if (!printer.IsSupported)
        {
            return Task.FromResult<string?>("当前平台不支持直接打印（请在桌面端打印或改用导出）。");
        }
        var printerName = job.PrinterName;
        // A blank printer name on the job opens the print options dialog, parented to the host
        // window's handle, or IntPtr.Zero when there is none.
        if (string.IsNullOrWhiteSpace(printerName))
        {
            var owner = BelreLia.Controls.DialogHost.Resolve(this);
            var handle = owner?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            var options = printer.AskPrintOptions(handle, $"标签任务 {job.LabelCategory}/{job.LabelName}");
            // Cancelling returns an error text, so the caller reports the job to the server as
            // failed.
            if (options is null)
            {
                return Task.FromResult<string?>("已取消打印。");
            }
            printerName = options.PrinterName;
        }
        onPrinterResolved(printerName);
        // Printing is synchronous here; the printer's returned error text, or null on success, is
        // wrapped in a completed task.
        return Task.FromResult<string?>(printer.Print(bitmap, widthMm, heightMm, printerName, job.Copies));
    }

    /// <summary>
    /// Does nothing when the records service is missing. Any exception from the write is swallowed,
    /// so the print result already sent to the server stands.
    /// </summary>
    private static async Task WriteRecordAsync(PrintJobDto job, bool success, string? printer, string? errorMessage)
    {
        var service = PrintingIntegration.Records;
        if (service is null)
        {
            return;
        }
        try
        {
            await service.CreateAsync(new CreatePrintRecordDto
            {
                LabelCategory = job.LabelCategory,
                LabelName = job.LabelName,
                IntegrationId = job.ApiKeyId,
                IntegrationName = job.CustomerName,
                DataJson = job.DataJson,
                Copies = job.Copies,
                PrinterName = printer,
                Result = success ? "Success" : "Failed",
                ErrorMessage = errorMessage,
            });
        }
        catch
        {
            // 打印记录写入失败不影响主流程
        }
    }

    /// <summary>
    /// Writes the message both to the dialog's hint text and to the main window status, when each
    /// exists.
    /// </summary>
    private void SetHint(string text)
    {
        var hint = this.FindControl<TextBlock>("HintText");
        if (hint is not null)
        {
            hint.Text = text;
        }
        if (_vm is not null)
        {
            _vm.StatusText = text;
        }
    }

    // ---------------- 列表行 ----------------

    internal sealed class JobRow
    {
        /// <summary>
        /// Display wrapper around one job; every text below is computed from the DTO on each read.
        /// </summary>
        public required PrintJobDto Dto { get; init; }

        public string Customer => Dto.CustomerName ?? "-";
        public string LabelCategory => Dto.LabelCategory;
        public string LabelName => Dto.LabelName;
        public string CopiesText => $"×{Dto.Copies}";

        /// <summary>
        /// Statuses outside the four known values are shown as the raw server text.
        /// </summary>
        public string StatusText => Dto.Status switch
        {
            "Pending" => "待打印",
            "Printing" => "打印中",
            "Completed" => "已完成",
            "Failed" => "失败",
            _ => Dto.Status,
        };

        /// <summary>
        /// Pending and any unknown status share the gray brush.
        /// </summary>
        public IBrush StatusBrush => Dto.Status switch
        {
            "Completed" => Brushes.SeaGreen,
            "Failed" => Brushes.IndianRed,
            "Printing" => Brushes.SteelBlue,
            _ => Brushes.DimGray,
        };

        public string DataSummary => Dto.DataSummary;
        /// <summary>
        /// Converted to local time and shown as month-day hour:minute, with no year.
        /// </summary>
        public string TimeText => Dto.CreationTime.ToLocalTime().ToString("MM-dd HH:mm");
        public string MetaText => $"{Customer} · {LabelCategory} · {TimeText}";
        /// <summary>
        /// Gives a readable text such as customer, category and label name when the row is shown as
        /// plain text.
        /// </summary>
        public override string ToString() => $"{Customer} {LabelCategory}/{LabelName}";
    }
}
