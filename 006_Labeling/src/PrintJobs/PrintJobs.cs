/*
 * Defines the request and response shapes for print jobs. It covers console actions (create,
 * claim, complete, fail) and a batch push from remote clients. A push item mirrors
 * CreatePrintJobDto and adds ExternalId and RFID fields. The push result reports accepted and
 * duplicated counts alongside the resulting jobs. Bounds are declared through data-annotation
 * attributes.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Labeling.PrintJobs;

// ---- 操作台动作（来自设计器，走 ABP 认证） ----

public class CreatePrintJobDto
{
    [Required][StringLength(PrintJobConsts.MaxLabelCategoryLength)] public string LabelCategory { get; set; } = default!;
    [Required][StringLength(PrintJobConsts.MaxLabelNameLength)] public string LabelName { get; set; } = default!;
    /// <summary>
    /// Data carries no size or key attributes and defaults to an empty map.
    /// </summary>
    public Dictionary<string, string> Data { get; set; } = new();
    [StringLength(PrintJobConsts.MaxPrinterNameLength)] public string? PrinterName { get; set; }
    /// <summary>
    /// 0 is both the default and the lowest accepted priority.
    /// </summary>
    [Range(0, 1000)] public int Priority { get; set; }
    /// <summary>
    /// Defaults to 1, so an omitted value still means one copy; 0 fails the range check.
    /// </summary>
    [Range(1, 10000)] public int Copies { get; set; } = 1;
    [StringLength(PrintJobConsts.MaxRemarkLength)] public string? Remark { get; set; }
}

public class ClaimPrintJobDto
{
    /// <summary>
    /// Optional name of the claiming client, capped at 256 characters.
    /// </summary>
    [StringLength(256)] public string? ClientName { get; set; }
}

public class CompletePrintJobDto
{
    [StringLength(PrintJobConsts.MaxPrinterNameLength)] public string? PrinterName { get; set; }
    [StringLength(PrintJobConsts.MaxRemarkLength)] public string? Remark { get; set; }
}

public class FailPrintJobDto
{
    [StringLength(PrintJobConsts.MaxErrorMessageLength)] public string? ErrorMessage { get; set; }
    [StringLength(PrintJobConsts.MaxRemarkLength)] public string? Remark { get; set; }
}

// ---- Agent 拉取协议（来自远端客户端，走 API-key，不走 ABP 认证） ----
// 响应复用 <see cref="PrintJobDto" />；Agent 读 printerName + data + copies 直接本地组包打印。

/// <summary>客户端批量推送（支持一次推多条）。</summary>
public class PushPrintJobInput
{
    /// <summary>
    /// Required only rejects a null list; an empty list passes this attribute because
    /// RequiredAttribute checks non-string values for null alone.
    /// </summary>
    [Required] public List<PushPrintJobItemDto> Jobs { get; set; } = new();
}

public class PushPrintJobItemDto
{
    [Required][StringLength(PrintJobConsts.MaxLabelCategoryLength)] public string LabelCategory { get; set; } = default!;
    [Required][StringLength(PrintJobConsts.MaxLabelNameLength)] public string LabelName { get; set; } = default!;
    [StringLength(PrintJobConsts.MaxExternalIdLength)] public string? ExternalId { get; set; }
    public Dictionary<string, string> Data { get; set; } = new();
    [StringLength(PrintJobConsts.MaxPrinterNameLength)] public string? PrinterName { get; set; }
    [Range(0, 1000)] public int Priority { get; set; }
    [Range(1, 10000)] public int Copies { get; set; } = 1;
    [StringLength(PrintJobConsts.MaxRemarkLength)] public string? Remark { get; set; }

    /// <summary>
    /// The two RFID strings are length-bounded, but RfidBitLength below has no range attribute.
    /// </summary>
    [StringLength(64)] public string? RfidEpc { get; set; }
    [StringLength(32)] public string? RfidEncoding { get; set; }
    public int? RfidBitLength { get; set; }
}

public class PushPrintJobResultDto
{
    public int Accepted { get; set; }
    /// <summary>
    /// Reported separately from Accepted, so one push result gives both counts.
    /// </summary>
    public int Duplicated { get; set; }
    public List<PrintJobDto> Jobs { get; set; } = new();
}
