namespace BelreLia.Abp.Localization
{
    /// <summary>
    /// The short name views use for <see cref="Loc.T"/>; it returns the key itself when no
    /// localizer can be resolved.
    /// </summary>
    public static class AppLocalizer
    {
        public static string L(string key) => Loc.T(key);
    }
}
