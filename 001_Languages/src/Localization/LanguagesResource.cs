/*
 * Marker type naming the "Languages" localization resource that the texts attach to.
 */
using Volo.Abp.Localization;

namespace Languages.Localization;

[LocalizationResourceName("Languages")]
public class LanguagesResource
{
}
