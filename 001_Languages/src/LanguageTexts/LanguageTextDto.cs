/*
 * Result shape for one stored language text, identified by a Guid, carrying resource, culture,
 * name and value.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Languages.LanguageTexts;
public class LanguageTextDto : EntityDto<Guid>
{
    public string ResourceName { get; set; } = null!;
    public string CultureName { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string Value { get; set; } = null!;
}
