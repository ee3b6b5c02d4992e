using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Labeling.PrintJobs;

/// <summary>
/// 入参：claim 待打印作业 → 批内 claim → 渲染 → 发送 → 结果落库
/// 结果通过 <see cref="RunServerRenderResultDto" /> 返回，同时写回 PrintJob 表。
/// </summary>
public class RunServerRenderInput
{
    /// <summary>一轮最多处理多少条作业，默认 10，范围 1-200。</summary>
    [Range(1, 200)]
    public int MaxCount { get; set; } = 10;

    /// <summary>渲染 DPI，默认 300，范围 1-2400。</summary>
    [Range(1, 2400)]
    public int Dpi { get; set; } = 300;

    /// <summary>
    /// 覆盖系统设置中配置的打印机主机地址（详见 <see cref="ServerRenderPrinterConfig.Host" />）。
    /// </summary>
    [StringLength(256)]
    public string? PrinterHost { get; set; }

    /// <summary>覆盖系统设置里的端口（为空时取设置值）。</summary>
    [Range(1, 65535)]
    public int? PrinterPort { get; set; }

    /// <summary>打印语言覆盖（为空时取设置值）。</summary>
    [StringLength(16)]
    public string? Language { get; set; }

    /// <summary>协议覆盖（为空时取设置值）。</summary>
    [StringLength(16)]
    public string? Protocol { get; set; }
}

/// <summary>单条作业的执行结果。</summary>
public class ServerRenderJobResultDto
{
    /// <summary>
    /// One entry per job handled in the run, keyed by the job's id.
    /// </summary>
    public Guid JobId { get; set; }
    /// <summary>
    /// When false, ErrorMessage carries the reason. The echoed Protocol and Language are still set.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// 实际发送的网络目标（<c>host:port</c>）。
    /// </summary>
    [StringLength(256)]
    public string? NetworkTarget { get; set; }

    /// <summary>失败原因；成功时为 null。</summary>
    [StringLength(PrintJobConsts.MaxErrorMessageLength)]
    public string? ErrorMessage { get; set; }

    /// <summary>回显本次使用的协议。</summary>
    public string? Protocol { get; set; }

    /// <summary>回显本次使用的语言。</summary>
    public string? Language { get; set; }

    /// <summary>回显份数（PrintJob.Copies）。</summary>
    public int Copies { get; set; }
}

/// <summary>本轮执行结果集。</summary>
public class RunServerRenderResultDto
{
    /// <summary>本轮 claim 上的作业数（为 0 时本次只是一次空跑）。</summary>
    public int Claimed { get; set; }

    /// <summary>成功的作业数。</summary>
    public int Completed { get; set; }

    /// <summary>失败的作业数。</summary>
    public int Failed { get; set; }

    /// <summary>
    /// Results holds one item per job, while Claimed, Completed and Failed are the summary counts.
    /// </summary>
    public List<ServerRenderJobResultDto> Results { get; set; } = new();
}

/// <summary>打印机配置（主机地址 / 端口 / 协议 / 语言）。用于读取与编辑系统设置。</summary>
public class ServerRenderPrinterConfig
{
    /// <summary>
    /// Host has no default. Port is nullable, so "no port" is distinct from any number.
    /// </summary>
    public string Host { get; set; } = default!;
    public int? Port { get; set; }
    /// <summary>
    /// With nothing configured, jobs go out with the raw protocol and raster language.
    /// </summary>
    public string Protocol { get; set; } = "raw";
    public string Language { get; set; } = "raster";
}
