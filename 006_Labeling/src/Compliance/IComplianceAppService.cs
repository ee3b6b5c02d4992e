using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Labeling.Compliance;

/// <summary>
/// 服务端合规核验：按 GS1 UDI / GHS / GMP 规则核验一张标签并留下核验日志。
/// </summary>
public interface IComplianceAppService : IApplicationService
{
    Task<ComplianceCheckResultDto> CheckAsync(ComplianceCheckInput input);
}

/// <summary>
/// 合规报告：把核验结果出成一份可保存的报告。
/// </summary>
public interface IComplianceReportAppService : IApplicationService
{
    Task<ComplianceReportDto> IssueAsync(IssueComplianceReportInput input);
}

/// <summary>
/// The Has* flags say what the label carries; the Require* flags what the standard asks for.
/// </summary>
public class ComplianceCheckInput
{
    /// <summary>
    /// "Gs1Udi", "Ghs", "Gmp" or "All".
    /// </summary>
    public string Standard { get; set; } = "All";

    public double WidthMm { get; set; }

    public double HeightMm { get; set; }

    public double VolumeLiters { get; set; }

    public string? SignalWord { get; set; }

    public List<string> HCodes { get; set; } = new();

    public List<string> PCodes { get; set; } = new();

    public List<string> Pictograms { get; set; } = new();

    public bool RequireEmergencyPhone { get; set; }

    public bool HasEmergencyPhoneText { get; set; }

    public List<ComplianceUdiItem> UdiData { get; set; } = new();

    public bool RequireHri { get; set; }

    public bool HasHriText { get; set; }

    public bool RequireDataMatrix { get; set; }

    public bool HasDataMatrixSymbol { get; set; }

    public bool HasBatchField { get; set; }

    public bool HasExpiryField { get; set; }
}

/// <summary>
/// One GS1 element: application identifier and value.
/// </summary>
public class ComplianceUdiItem
{
    public string Ai { get; set; } = default!;

    public string Value { get; set; } = default!;
}

public class ComplianceViolationDto
{
    public string Code { get; set; } = default!;

    /// <summary>
    /// "Error", "Warn" or "Info".
    /// </summary>
    public string Severity { get; set; } = default!;

    public string Message { get; set; } = default!;
}

public class ComplianceCheckResultDto
{
    /// <summary>
    /// The check log, which print records and RFID reports refer to.
    /// </summary>
    public Guid? LogId { get; set; }

    public bool? Passed { get; set; }

    public List<ComplianceViolationDto> Violations { get; set; } = new();
}

public class ComplianceReportItem
{
    public string Code { get; set; } = default!;

    public string Severity { get; set; } = default!;

    public string Message { get; set; } = default!;
}

public class IssueComplianceReportInput
{
    public double WidthMm { get; set; }

    public double HeightMm { get; set; }

    public string Volume { get; set; } = "";

    public string HCodes { get; set; } = "";

    public string PCodes { get; set; } = "";

    public List<ComplianceReportItem> Items { get; set; } = new();
}

/// <summary>
/// The report as a file to save.
/// </summary>
public class ComplianceReportDto
{
    public string FileName { get; set; } = default!;

    public string Content { get; set; } = default!;
}
