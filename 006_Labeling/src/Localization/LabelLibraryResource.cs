/*
 * Empty marker type naming the "LabelLibrary" localization resource.
 */
using Volo.Abp.Localization;

namespace Labeling.Localization;

[LocalizationResourceName("LabelLibrary")]
public class LabelLibraryResource;
