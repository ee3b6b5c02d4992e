/*
 * Looks up localized text from code, and falls back to the key itself when no localizer is
 * available.
 */
using BelreLia.Hosting;
namespace BelreLia.Abp.Localization
{
    public static class Loc
    {
        public static IUiLocalizer? Resolve() => UiLocalizer.Current ?? ServiceLocator.TryGetService<IUiLocalizer>();

        public static string T(string key)
        {
            var localizer = Resolve();
            return localizer != null ? localizer[key] : key;
        }
    }
}
