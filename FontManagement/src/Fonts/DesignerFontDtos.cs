using System;
using Volo.Abp.Application.Dtos;

namespace FontManagement.Fonts;

public class DesignerFontDto : EntityDto<Guid>
{
    public string FamilyName { get; set; } = default!;
}

public class GetDesignerFontListInput
{
}

/// <summary>
/// The font file's bytes with the family name it registers under.
/// </summary>
public class DesignerFontFileDto
{
    public string FamilyName { get; set; } = default!;

    public byte[] Content { get; set; } = default!;
}
