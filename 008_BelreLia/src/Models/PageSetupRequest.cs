/*
 * Carries a page template's name, size, corner radius and grid spacing, plus a flag for applying
 * them to all pages.
 */
namespace BelreLia.Models;

public sealed record PageSetupRequest(
    string Name,
    double WidthMm,
    double HeightMm,
    double CornerRadiusMm,
    double GridSpacingMm,
    bool ApplyToAllPages)
{
    public static PageSetupRequest From(PageTemplate template) =>
        new(template.Name, template.WidthMm, template.HeightMm,
            template.CornerRadiusMm, template.GridSpacingMm, false);
}
