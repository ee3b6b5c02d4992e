using System;
using BelreLia.Core.Preferences;

namespace BelreLia.Core.Printing;

/// <summary>
/// Persists the print-stream checkpoint: a cursor into a generated batch, not document data.
/// <para>
/// A checkpoint is a queue cursor, never a product-unique serial or business-number counter.
/// The key is scoped to <b>the source label and the printer profile</b>, and never to a job.
/// </para>
/// <para>
/// It rides the shared designer preference store, so the cursor survives the app being
/// closed and opened again.
/// </para>
/// </summary>
public static class PrintCheckpointStore
{
    private const string Prefix = "print.checkpoint.";

    /// <summary>
    /// One key per label and printer profile, for example
    /// "print.checkpoint.&lt;label&gt;.&lt;guid&gt;". The same label on another profile keeps its
    /// own cursor.
    /// </summary>
    private static string Key(string labelKey, Guid profileId) => $"{Prefix}{labelKey}.{profileId}";

    /// <summary>The last written cursor, or null when this batch has never been printed (or was reset).</summary>
    public static string? Get(string labelKey, Guid profileId) =>
        DesignerPreferenceStore.GetString(Key(labelKey, profileId), null);

    /// <summary>Records a new cursor.</summary>
    public static void Set(string labelKey, Guid profileId, string? cursor) =>
        DesignerPreferenceStore.Set(Key(labelKey, profileId), cursor);

    /// <summary>
    /// Clears the checkpoint so the next print starts from the first picture.
    /// </summary>
    public static void Reset(string labelKey, Guid profileId) => Set(labelKey, profileId, null);
}
