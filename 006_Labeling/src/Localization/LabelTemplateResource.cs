/*
 * Empty marker type naming the "LabelTemplate" localization resource.
 */
using Volo.Abp.Localization;

namespace Labeling.Localization;

[LocalizationResourceName("LabelTemplate")]
public class LabelTemplateResource;
