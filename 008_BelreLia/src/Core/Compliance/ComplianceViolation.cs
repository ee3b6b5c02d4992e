/*
 * Describes one compliance finding as a code, a severity, a message and an optional element name,
 * plus the severity levels and the standards a label is checked against.
 */
using BelreLia.Models;

namespace BelreLia.Core.Compliance;

/// <summary>单条合规问题。</summary>
public sealed record ComplianceViolation(
    string Code,
    ComplianceSeverity Severity,
    string Message,
    string? Element = null);

public enum ComplianceSeverity
{
    Info,
    Warn,
    Error,
}

/// <summary>核验依据的标准。</summary>
public enum ComplianceStandard
{
    /// <summary>GS1 / UDI 医疗器械唯一标识。</summary>
    Gs1Udi,
    Ghs,
    Gmp,
}
