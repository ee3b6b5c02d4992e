namespace BelreLia.Services.Platform;

/// <summary>
/// Screen orientation lock on phones and tablets. Optional: resolved with TryGetService and
/// skipped when none is registered.
/// </summary>
public interface IScreenOrientation
{
    /// <summary>
    /// Called when the designer page is shown.
    /// </summary>
    void LockPortrait();

    /// <summary>
    /// Called for every other page; the device's own rotation applies again.
    /// </summary>
    void Unlock();
}
