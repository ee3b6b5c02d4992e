/*
 * Permission name constants, each built from GroupName, plus a helper that collects them.
 */
using Volo.Abp.Reflection;

namespace Languages.Permissions;

public static class LanguagesPermissions
{
    public const string GroupName = "Languages";

    public static class LanguageTexts
    {
        public const string Default = GroupName + ".LanguageTexts";
        public const string Create = GroupName + ".LanguageTexts.Create";
        public const string Update = GroupName + ".LanguageTexts.Update";
        public const string Delete = GroupName + ".LanguageTexts.Delete";
    }

    public static string[] GetAll()
    {
        // Collects every public constant here and in the nested class by reflection. That gives
        // five strings, since GroupName itself is one of them.
        return ReflectionHelper.GetPublicConstantsRecursively(typeof(LanguagesPermissions));
    }
}
