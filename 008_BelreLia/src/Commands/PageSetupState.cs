using BelreLia.Models;

namespace BelreLia.Commands
{
    /// <summary>
    /// The page setup fields of one template, as PageSetupCommand saves and restores them.
    /// </summary>
    public sealed record PageSetupState(
        string Name,
        double WidthMm,
        double HeightMm,
        double CornerRadiusMm,
        double GridSpacingMm)
    {
        public static PageSetupState Capture(PageTemplate template) =>
            new(template.Name, template.WidthMm, template.HeightMm,
                template.CornerRadiusMm, template.GridSpacingMm);

        public void ApplyTo(PageTemplate template)
        {
            template.Name = Name;
            template.WidthMm = WidthMm;
            template.HeightMm = HeightMm;
            template.CornerRadiusMm = CornerRadiusMm;
            template.GridSpacingMm = GridSpacingMm;
        }
    }
}
