/*
 * Paged, sorted list query that adds an optional free-text filter plus culture and resource
 * narrowing.
 */
using Volo.Abp.Application.Dtos;

namespace Languages.LanguageTexts;

public class GetLanguageTextListInput : PagedAndSortedResultRequestDto
{
    public string? Filter { get; set; }
    public string? CultureName { get; set; }
    public string? ResourceName { get; set; }
}
