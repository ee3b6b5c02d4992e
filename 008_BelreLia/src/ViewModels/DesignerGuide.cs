/*
 * A guide line stored in millimetres, with a pixel view for canvas binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.ViewModels;

/// <summary>
/// 设计区辅助线 — 水平或竖直
/// </summary>
public partial class DesignerGuide : ObservableObject
{
    public GuideOrientation Orientation { get; init; }

    /// <summary>位置（毫米）</summary>
    [ObservableProperty]
    private double _positionMm;

    /// <summary>位置（像素，96 DPI），供 Canvas.Left/Top 绑定</summary>
    public double PositionPx
    {
        // The factor is 96/25.4 pixels per millimetre, so 10 mm gives about 37.8 px.
        get => PositionMm * 3.7795275590551185;
        set => PositionMm = value / 3.7795275590551185;
    }
}
