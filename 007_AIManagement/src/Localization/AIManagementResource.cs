/*
 * Marker type that names the module's "AIManagement" localization resource.
 */
using Volo.Abp.Localization;

namespace AIManagement.Localization;

[LocalizationResourceName("AIManagement")]
public class AIManagementResource
{
}
