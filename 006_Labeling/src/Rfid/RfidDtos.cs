using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Labeling.Rfid;

public class RfidEpcAllocationInput
{
    public string TemplateCode { get; set; } = default!;

    public string Encoding { get; set; } = default!;

    public int BitLength { get; set; }

    public int Count { get; set; }

    public string? CompanyPrefix { get; set; }

    public string? ItemReference { get; set; }

    public string? Gtin { get; set; }

    public string? Prefix { get; set; }
}

public class RfidEpcAllocationDto
{
    public List<string> Epcs { get; set; } = new();
}

public class RfidEncodeItemInput
{
    public string Epc { get; set; } = default!;

    /// <summary>
    /// One of RfidResults.
    /// </summary>
    public string Result { get; set; } = default!;
}

public class RfidEncodeReportInput
{
    public string TemplateCode { get; set; } = default!;

    public string Encoding { get; set; } = default!;

    public int BitLength { get; set; }

    public string? PrinterName { get; set; }

    public Guid? ComplianceCheckLogId { get; set; }

    public List<RfidEncodeItemInput> Items { get; set; } = new();
}

public class RfidEncodeResultDto
{
}

public class RfidTidItemInput
{
    public string Epc { get; set; } = default!;

    public string Tid { get; set; } = default!;
}

public class RfidTidBindInput
{
    public List<RfidTidItemInput> Items { get; set; } = new();
}

/// <summary>
/// ReasonCode is one of RfidTidRejectCodes; ReasonArg fills its {0} where the text has one.
/// </summary>
public class RfidTidRejectionDto
{
    public string Epc { get; set; } = default!;

    public string Reason { get; set; } = default!;

    public string? ReasonCode { get; set; }

    public string? ReasonArg { get; set; }
}

public class RfidTidBindResultDto
{
    public int Accepted { get; set; }

    public int Rejected { get; set; }

    public List<RfidTidRejectionDto> Rejections { get; set; } = new();
}

public class RfidTagRecordDto
{
}

public class GetRfidTagListInput : PagedAndSortedResultRequestDto
{
}
