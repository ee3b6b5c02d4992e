/*
 * Empty marker type naming the "LabelPrinting" localization resource.
 */
using Volo.Abp.Localization;

namespace Labeling.Localization;

[LocalizationResourceName("LabelPrinting")]
public class LabelPrintingResource;
