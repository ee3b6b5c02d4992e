/*
 * Runs a setter once at once and, when a localizer exists, again whenever its texts or culture
 * change, so strings assigned in code follow language switches.
 */
using System;
namespace BelreLia.Abp.Localization
{
    public static class LocalizedDefaults
    {
        public static void Apply(IUiLocalizer? localizer, Action apply)
        {
            apply();
            if (localizer == null)
                return;
            localizer.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is "Item[]" or "Item" or nameof(IUiLocalizer.CurrentCulture))
                    apply();
            };
        }
    }
}
