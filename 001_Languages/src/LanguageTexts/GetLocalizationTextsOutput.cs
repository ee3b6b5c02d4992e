/*
 * All texts for one culture, keyed by text name, with string values.
 */
using System.Collections.Generic;

namespace Languages.LanguageTexts;

public class GetLocalizationTextsOutput
{
    public string CultureName { get; set; } = null!;
    public Dictionary<string, string> Texts { get; set; } = null!;
}
