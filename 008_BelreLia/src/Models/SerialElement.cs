/*
 * A serial-number placeholder element whose text style is kept as plain observable values (size,
 * font family name, bold flag, colour string, alignments) and exposed to bindings through derived,
 * converted properties. The partial change hooks keep those derived properties in step with their
 * sources.
 */
using Avalonia.Layout;
using Avalonia.Media;
using BelreLia.Core.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.Models;

/// <summary>
/// 序号占位元素。
/// 内置字号/字族/粗体/对齐属性。
/// </summary>
public partial class SerialElement : ElementBase
{
    public override string TypeName => "序号";

    /// <summary>
    /// Falls back to the type label when the preview is null, empty or whitespace.
    /// </summary>
    public override string DisplayName =>
        !string.IsNullOrWhiteSpace(PreviewValue) ? PreviewValue : "序号";

    public IBrush ForegroundBrush
    {
        get
        {
            // An unparsable colour string renders black instead of throwing during binding.
            try { return new SolidColorBrush(Color.Parse(Foreground)); }
            catch { return Brushes.Black; }
        }
    }

    public FontWeight FontWeightValue => Bold ? FontWeight.Bold : FontWeight.Normal;

    public FontFamily FontFamilyValue => new(FontFamily);

    /// <summary>当字体通过属性面板的下拉框直接赋值时，主动触发 FontFamilyValue 更新。</summary>
    public override void NotifyFontFamilyChanged()
    {
        OnPropertyChanged(nameof(FontFamilyValue));
    }

    [ObservableProperty]
    private SerialConfig _config = new();

    /// <summary>画布上的预览值</summary>
    [ObservableProperty]
    private string? _previewValue = "SN-000001";

    [ObservableProperty]
    private double _fontSize = 16;

    [ObservableProperty]
    private string _fontFamily = "宋体";

    [ObservableProperty]
    private bool _bold = true;

    [ObservableProperty]
    private string _foreground = "#000000";

    [ObservableProperty]
    private TextAlignment _textAlignment;

    [ObservableProperty]
    private VerticalAlignment _textVerticalAlignment = VerticalAlignment.Center;

    public SerialElement()
    {
        Width = 120;
        Height = 24;
    }

    /// <summary>
    /// The derived properties have no backing field, so each source change must raise their
    /// notification by hand or the bound view stays stale.
    /// </summary>
    partial void OnPreviewValueChanged(string? value) => OnPropertyChanged(nameof(DisplayName));
    partial void OnFontFamilyChanged(string value) => OnPropertyChanged(nameof(FontFamilyValue));
    partial void OnBoldChanged(bool value) => OnPropertyChanged(nameof(FontWeightValue));
    partial void OnForegroundChanged(string value) => OnPropertyChanged(nameof(ForegroundBrush));
}
