/*
 * Empty marker type that names the Enterprise localization resource.
 */
using Volo.Abp.Localization;

namespace Enterprise.Localization;

[LocalizationResourceName("Enterprise")]
public class EnterpriseResource
{
}
