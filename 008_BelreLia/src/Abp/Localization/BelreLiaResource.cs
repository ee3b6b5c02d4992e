/*
 * Marker type naming the default LabelDesigner localization resource.
 */
using Volo.Abp.Localization;

namespace BelreLia.Abp.Localization
{
    [LocalizationResourceName("LabelDesigner")]
    public class BelreLiaResource
    {
        public const string ResourceName = "LabelDesigner";
    }
}
