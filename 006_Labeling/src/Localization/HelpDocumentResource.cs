using Volo.Abp.Localization;

namespace Labeling.Localization;

/// <summary>
/// 帮助文档模块的本地化资源。资源名固定为 "HelpDocument"。
/// </summary>
[LocalizationResourceName("HelpDocument")]
public class HelpDocumentResource;
