using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Labeling.Templates;

public class LabelTemplateCategoryDto : EntityDto<Guid>
{
    public string Code { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string? Icon { get; set; }

    public int SortOrder { get; set; }

    public int TemplateCount { get; set; }
}

/// <summary>
/// 模板列表项（元数据，不含 DD）。
/// </summary>
public class LabelTemplateDto : EntityDto<Guid>
{
    public string Name { get; set; } = default!;

    public string? CategoryName { get; set; }

    public double WidthMm { get; set; }

    public double HeightMm { get; set; }

    public int ElementCount { get; set; }

    public bool HasThumbnail { get; set; }

    /// <summary>
    /// Why the last thumbnail render failed, if it did.
    /// </summary>
    public string? ThumbnailError { get; set; }
}

public class GetLabelTemplateListInput : PagedAndSortedResultRequestDto
{
    public Guid? CategoryId { get; set; }

    public string? Keyword { get; set; }
}

public class GetLabelTemplateThumbnailsInput
{
    public List<Guid> Ids { get; set; } = new();
}

public class LabelTemplateThumbnailDto
{
    public Guid TemplateId { get; set; }

    public string? PngBase64 { get; set; }
}

public class ApplyLabelTemplateDto
{
}

public class LabelTemplateDetailDto
{
}

public class CreateLabelTemplateDto
{
}

public class UpdateLabelTemplateDto
{
}

public class CreateLabelTemplateCategoryDto
{
}

public class UpdateLabelTemplateCategoryDto
{
}
