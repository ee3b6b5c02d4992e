/*
 * Empty marker type naming the "LabelSpecification" localization resource.
 */
using Volo.Abp.Localization;

namespace Labeling.Localization;

[LocalizationResourceName("LabelSpecification")]
public class LabelSpecificationResource;
