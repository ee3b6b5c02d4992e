using BelreLia.Models;

namespace BelreLia.Core.Compliance;

/// <summary>单条合规问题。</summary>
public sealed record ComplianceViolation(
    string Code,
    ComplianceSeverity Severity,
    string Message,
    string? Element = null);
