/*
 * A rectangle whose only setting is a colour string, turned into a brush on each read.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.Models;

/// <summary>
/// RFID coverage area drawn as a coloured rectangle.
/// </summary>
public partial class RfidRegionElement : ElementBase
{
    [ObservableProperty] private string _regionColor = "#FF9800";

    public override string TypeName => "RFID 区域";
    public override string DisplayName => TypeName;

    public IBrush RegionBrush
    {
        get
        {
            // An unparseable colour falls back to orange rather than failing.
            try { return new SolidColorBrush(Color.Parse(RegionColor)); }
            catch { return Brushes.Orange; }
        }
    }

    partial void OnRegionColorChanged(string value) => OnPropertyChanged(nameof(RegionBrush));
}
