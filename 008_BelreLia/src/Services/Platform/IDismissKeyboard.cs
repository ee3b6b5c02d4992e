namespace BelreLia.Services.Platform;

/// <summary>
/// Hides the soft keyboard even when moving focus alone would not. Optional: resolved with
/// TryGetService and skipped when none is registered.
/// </summary>
public interface IDismissKeyboard
{
    /// <summary>
    /// Does nothing when no keyboard is shown.
    /// </summary>
    void Dismiss();
}
