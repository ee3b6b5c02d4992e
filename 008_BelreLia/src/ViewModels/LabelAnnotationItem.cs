/*
 * Declares a settable card-selection flag contract and a format-target enum whose first member,
 * None, is its default value.
 */
using Avalonia.Media;
using Volo.Abp.DependencyInjection;

namespace BelreLia.ViewModels;

public interface ICardSelectable
{
    bool IsCardSelected { get; set; }
}

public enum FormatTargetKind
{
    None,
    Text,
    Serial,
    Barcode,
    Table,
}
