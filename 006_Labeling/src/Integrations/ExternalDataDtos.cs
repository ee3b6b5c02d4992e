using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Labeling.Integrations;

public class ExternalIntegrationLookupDto : EntityDto<Guid>
{
    public string Name { get; set; } = default!;

    public string Kind { get; set; } = ExternalIntegrationKinds.Api;

    public bool SupportsPaging { get; set; }
}

public class GetExternalIntegrationListInput : PagedAndSortedResultRequestDto
{
}

public class FetchExternalDataInput
{
    /// <summary>
    /// Values for the {key} placeholders of the request.
    /// </summary>
    public Dictionary<string, string> Parameters { get; set; } = new();
}

/// <summary>
/// The cursor is the one a previous page returned as NextCursor; null asks for the first page.
/// </summary>
public class FetchExternalDataPageInput
{
    public string? Cursor { get; set; }
}

public class FetchExternalUrlInput
{
    public string Url { get; set; } = default!;

    public string HttpMethod { get; set; } = "GET";

    public string? HeadersText { get; set; }

    public string? DataPath { get; set; }

    public Dictionary<string, string>? Parameters { get; set; }
}

public class ExternalDataResultDto
{
    public List<string> Fields { get; set; } = new();

    public List<Dictionary<string, string>> Records { get; set; } = new();
}

public class ExternalDataPageDto : ExternalDataResultDto
{
    public string? NextCursor { get; set; }

    public bool HasMore { get; set; }
}
