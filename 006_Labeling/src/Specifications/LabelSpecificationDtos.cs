using System;
using Volo.Abp.Application.Dtos;

namespace Labeling.Specifications;

public class LabelSpecificationDto : EntityDto<Guid>
{
    public string Name { get; set; } = default!;

    public int FileCount { get; set; }

    public bool IsParsed { get; set; }

    /// <summary>
    /// One of the LabelSpecificationParseStatus strings.
    /// </summary>
    public string? ParseStatus { get; set; }

    public string? ErrorMessage { get; set; }
}

/// <summary>
/// What the upload picker accepts, for display.
/// </summary>
public class LabelSpecificationUploadOptionsDto
{
    public string? Accept { get; set; }

    public string? AllowedExtensionsDisplay { get; set; }

    public string? MaxFileSizeDisplay { get; set; }
}

public class GetLabelSpecificationListInput : PagedAndSortedResultRequestDto
{
}

public class UpdateLabelSpecificationDto
{
}
