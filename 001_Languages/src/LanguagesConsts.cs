/*
 * Holds the fixed resource name string "Backend" for shared use.
 */
namespace Languages;

public static class LanguagesConsts
{
    public const string HostResourceName = "Backend";
}
