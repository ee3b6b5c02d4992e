/*
 * Error code strings, each prefixed with the "Languages:" namespace.
 */
namespace Languages;

public static class LanguagesErrorCodes
{
    public const string DuplicateLanguageText = "Languages:DuplicateLanguageText";
}
