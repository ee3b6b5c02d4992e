/*
 * Empty marker class that names the "Membership" localization resource for ABP.
 */
using Volo.Abp.Localization;

namespace Membership.Localization;

[LocalizationResourceName("Membership")]
public class MembershipResource
{

}
