using System;
using Volo.Abp.Application.Dtos;

namespace Labeling.PrintRecords;

public class CreatePrintRecordDto
{
    public string LabelCategory { get; set; } = default!;

    public string LabelName { get; set; } = default!;

    public string? PrinterName { get; set; }

    public int Copies { get; set; } = 1;

    /// <summary>
    /// One of PrintRecordConsts.Results.
    /// </summary>
    public string Result { get; set; } = default!;

    public string? ErrorMessage { get; set; }

    public string? DataJson { get; set; }

    public Guid? IntegrationId { get; set; }

    public string? IntegrationName { get; set; }

    public Guid? ComplianceCheckLogId { get; set; }

    public bool? CompliancePassed { get; set; }

    public string? Remark { get; set; }
}

public class PrintRecordDto
{
}

public class GetPrintRecordListInput : PagedAndSortedResultRequestDto
{
}
