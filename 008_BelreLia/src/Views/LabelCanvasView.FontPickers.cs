/*
 * Lists the font picker action kinds; None comes first, so it is the enum's default value.
 */
using BelreLia.ViewModels;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace BelreLia.Views;

public enum FontPickerActionKind
{
    None,
    LocalFont,
    ImportFont,
}
