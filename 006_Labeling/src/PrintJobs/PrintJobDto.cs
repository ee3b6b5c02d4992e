/*
 * Describes a print job for list and detail views, plus the filter used to query job lists. A job
 * carries its template identity, field data, printer, priority and copies, its status with claim
 * and completion times, and optional RFID values. DataSummary condenses Data into a short preview
 * string.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Labeling.PrintJobs;

/// <summary>
/// 打印作业列表/详情项。
/// 注意：列表项绝不能带 <see cref="DataJson" />（大数据体）——列表只给轻量的聚合字段，
/// 需要详情时再单独查一条，避免大数据体被加载进内存。
/// </summary>
public class PrintJobDto : CreationAuditedEntityDto<Guid>
{
    public Guid? ApiKeyId { get; set; }
    public string? CustomerName { get; set; }
    public string? ExternalId { get; set; }

    public string LabelCategory { get; set; } = default!;
    public string LabelName { get; set; } = default!;

    public string? DataJson { get; set; }
    /// <summary>
    /// The field name to value map that DataSummary reads from; DataJson is a separate property and
    /// is not consulted by it.
    /// </summary>
    public Dictionary<string, string> Data { get; set; } = new();

    public string? PrinterName { get; set; }
    public int Priority { get; set; }
    public int Copies { get; set; } = 1;

    public string Status { get; set; } = default!;
    public string? ClaimedBy { get; set; }
    public DateTime? ClaimedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Remark { get; set; }

    public string? RfidEpc { get; set; }
    public string? RfidEncoding { get; set; }
    public int? RfidBitLength { get; set; }

    /// <summary>data 的简短展示（数据库列表用来显示"主要字段"，而不是整段 JSON）。</summary>
    public string DataSummary
    {
        // Takes pairs in the dictionary's enumeration order and stops after three. For example,
        // a=1, b=2, c=3, d=4 gives "a=1, b=2, c=3 …", while exactly three entries give no
        // ellipsis.
        get
        {
            if (Data.Count == 0)
            {
                // Empty data yields an empty string rather than null.
                return "";
            }

            var pairs = new List<string>();
            foreach (var (k, v) in Data)
            {
                pairs.Add($"{k}={v}");
                if (pairs.Count >= 3)
                {
                    break;
                }
            }
            // The ellipsis appears only when more than three entries exist, signalling that pairs
            // were omitted.
            return string.Join(", ", pairs) + (Data.Count > 3 ? " …" : "");
        }
    }
}

/// <summary>列表查询参数。</summary>
public class GetPrintJobListInput : PagedAndSortedResultRequestDto
{
    /// <summary>关键词（客户名 / 条码编号 / 模板 / 内容），留空不筛。</summary>
    public string? Filter { get; set; }
    public string? Status { get; set; }
    public string? LabelCategory { get; set; }
    public string? LabelName { get; set; }
    public string? CustomerName { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
}
