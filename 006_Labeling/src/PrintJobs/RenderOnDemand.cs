using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Labeling.PrintJobs;

/// <summary>Agent 按作业 id 渲染请求。无 Data（Data 在作业记录自身）。</summary>
public class RenderAgentJobInput
{
    /// <summary>
    /// A non-nullable Guid always has a value, so Required does not reject Guid.Empty.
    /// </summary>
    [Required]
    public Guid JobId { get; set; }

    /// <summary>输出格式：png（默认）或 zpl。</summary>
    public string Format { get; set; } = "png";

    /// <summary>DPI（png 用）；默认 300，范围 72-1200。</summary>
    [Range(72, 1200)]
    public int Dpi { get; set; } = 300;
}

/// <summary>不落地渲染请求（不查 PrintJob，不写库）。</summary>
public class RenderOnDemandInput
{
    /// <summary>
    /// Category and name use the same 128-character limit as CreatePrintJobDto.
    /// </summary>
    [Required]
    [StringLength(128)]
    public string LabelCategory { get; set; } = default!;

    [Required]
    [StringLength(128)]
    public string LabelName { get; set; } = default!;

    /// <summary>
    /// Defaults to an empty dictionary, so a request that omits Data renders with no field values.
    /// </summary>
    public Dictionary<string, string> Data { get; set; } = [];

    /// <summary>输出格式：png（默认）或 zpl。</summary>
    public string Format { get; set; } = "png";

    /// <summary>DPI（png 用）；默认 300，范围 72-1200。</summary>
    [Range(72, 1200)]
    public int Dpi { get; set; } = 300;

    /// <summary>条码份数；默认 1，范围 1-1000。</summary>
    [Range(1, 1000)]
    public int Copies { get; set; } = 1;

    /// <summary>目标打印机名（不含 IP 地址）；可选。</summary>
    [StringLength(256)]
    public string? PrinterName { get; set; }
}

/// <summary>渲染结果（不落地，客户端立即收到 base64）。</summary>
public class RenderLabelOutput
{
    /// <summary>对应 PrintJob 的 Id；不落地预览时为 null。</summary>
    public Guid? JobId { get; set; }

    /// <summary>请求的输出格式。</summary>
    public string Format { get; set; } = "png";

    /// <summary>base64 编码的渲染结果（格式见 Format）。</summary>
    public string? ContentBase64 { get; set; }

    /// <summary>请求的份数（回显）。</summary>
    public int Copies { get; set; } = 1;

    /// <summary>标签宽度（毫米）；如无则为 0。</summary>
    public double WidthMm { get; set; }

    /// <summary>标签高度（毫米）；如无则为 0。</summary>
    public double HeightMm { get; set; }

    /// <summary>打印机名（回显）。</summary>
    public string? PrinterName { get; set; }

    /// <summary>错误信息（若渲染失败）。</summary>
    public string? Error { get; set; }
}
