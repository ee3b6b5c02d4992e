using System;

namespace BelreLia.Services.Platform;

/// <summary>
/// Keeps the host's address and back navigation in step with the shell where the platform has
/// them (a browser's URL and history). Optional: the shell resolves it with TryGetService and
/// skips every call when none is registered, as on desktop.
/// </summary>
public interface IDesignerBackGuard
{
    /// <summary>
    /// Puts the address back to the entry page (login or library) when the designer is not shown.
    /// </summary>
    void SyncEntryUrl();

    /// <summary>
    /// The designer is being left for another page; its back trap is released.
    /// </summary>
    void LeaveDesigner();

    /// <summary>
    /// The designer is shown with <paramref name="labelId"/> (null for an unsaved label). A back
    /// navigation of the host then calls <paramref name="onBack"/> instead of leaving the app.
    /// With <paramref name="adoptExistingUrl"/> the current address, which already names this
    /// label, is kept rather than a new entry being pushed.
    /// </summary>
    void EnterDesigner(Guid? labelId, Action onBack, bool adoptExistingUrl);

    /// <summary>
    /// The label named by the address the app was started with, if any.
    /// </summary>
    Guid? GetStartupLabelId();

    /// <summary>
    /// The designer ticket the app was started with, if any.
    /// </summary>
    string? GetStartupTicket();
}
