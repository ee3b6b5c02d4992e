/*
 * Marker type that names the Payment localization resource for ABP.
 */
using Volo.Abp.Localization;

namespace Payment.Localization;

[LocalizationResourceName("Payment")]
public class PaymentResource
{
}
