/*
 * Input for creating a language text: all four fields are required, with the resource and text
 * names capped at 128 characters, the culture at 32 and the value at 4096.
 */
using System.ComponentModel.DataAnnotations;

namespace Languages.LanguageTexts;

public class CreateLanguageTextDto
{
    [Required]
    [StringLength(128)]
    public string ResourceName { get; set; } = null!;

    [Required]
    [StringLength(32)]
    public string CultureName { get; set; } = null!;

    [Required]
    [StringLength(128)]
    public string Name { get; set; } = null!;

    [Required]
    [StringLength(4096)]
    public string Value { get; set; } = null!;
}
