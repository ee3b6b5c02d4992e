/*
 * An entry pairing display text and font name, optionally tagged with an action.
 */
namespace BelreLia.Views;

public sealed record FontPickerEntry(
    string Text,
    string FontName,
    FontPickerActionKind Action = FontPickerActionKind.None)
{
    /// <summary>
    /// True for any Action other than the default None.
    /// </summary>
    public bool IsAction => Action != FontPickerActionKind.None;
}
