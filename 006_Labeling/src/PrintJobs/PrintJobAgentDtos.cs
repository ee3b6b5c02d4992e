using System;
using System.Collections.Generic;

namespace Labeling.PrintJobs;

public class PullPrintJobsInput
{
    /// <summary>
    /// The name the agent claims jobs under.
    /// </summary>
    public string AgentName { get; set; } = default!;

    public int MaxCount { get; set; } = 10;
}

public class PullPrintJobsResultDto
{
    public List<AgentPrintJobDto> Jobs { get; set; } = new();
}

/// <summary>
/// A job as the agent prints it: the label's DD content is resolved on the server; when it cannot
/// be, ResolveError says why and the content is null.
/// </summary>
public class AgentPrintJobDto
{
    public Guid JobId { get; set; }

    public string? ExternalId { get; set; }

    public string? CustomerName { get; set; }

    public string LabelCategory { get; set; } = default!;

    public string LabelName { get; set; } = default!;

    public string? LabelContentJson { get; set; }

    public string? ResolveError { get; set; }

    public Dictionary<string, string> Data { get; set; } = new();

    public string? PrinterName { get; set; }

    public int Copies { get; set; } = 1;
}

public class ReportAgentPrintJobInput
{
    public Guid JobId { get; set; }

    public bool Success { get; set; }

    public string? PrinterName { get; set; }

    public string? ErrorMessage { get; set; }
}
