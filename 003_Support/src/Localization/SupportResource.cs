using Volo.Abp.Localization;

namespace Support.Localization;

/// <summary>
/// Support 模块本地化资源。
/// </summary>
[LocalizationResourceName("Support")]
public class SupportResource
{
}
