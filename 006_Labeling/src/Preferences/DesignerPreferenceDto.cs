/*
 * Carries designer preferences as a single opaque JSON string.
 */
namespace Labeling.Preferences;

public class DesignerPreferenceDto
{
    public string? Json { get; set; }
}

public class SaveDesignerPreferenceDto
{
    /// <summary>
    /// Defaults to an empty JSON object when the caller sends nothing.
    /// </summary>
    public string Json { get; set; } = "{}";
}
