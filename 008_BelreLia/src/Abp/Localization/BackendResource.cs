/*
 * Marker type naming the Backend resource, which is filled by the remote contributor.
 */
using Volo.Abp.Localization;

namespace BelreLia.Abp.Localization
{
    [LocalizationResourceName("Backend")]
    public class BackendResource
    {
        public const string ResourceName = "Backend";
    }
}
