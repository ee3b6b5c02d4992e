/*
 * Input for updating a language text: only Value is required, while resource, culture and name may
 * be omitted but keep the create length limits.
 */
using System.ComponentModel.DataAnnotations;

namespace Languages.LanguageTexts;

public class UpdateLanguageTextDto
{
    [StringLength(128)]
    public string ResourceName { get; set; } = null!;

    [StringLength(32)]
    public string CultureName { get; set; } = null!;

    [StringLength(128)]
    public string Name { get; set; } = null!;

    [Required]
    [StringLength(4096)]
    public string Value { get; set; } = null!;
}
