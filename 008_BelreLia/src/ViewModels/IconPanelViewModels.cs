/*
 * View models for the built-in icon panel: one per category tab and one per pickable icon. Neither
 * type creates its command; the owner passes in a shared command that each instance exposes for
 * binding. A tab is highlighted only while it is active and the palette is open, so a change to
 * either flag re-raises both derived brush properties.
 */
using BelreLia.Core.Icons;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelreLia.ViewModels;

/// <summary>内置图标面板里的「可点击图标分类标签」。</summary>
public sealed partial class IconCategoryTabViewModel : ObservableObject
{
    /// <summary>
    /// Static, so every tab shares the same two brushes and each colour string is parsed only once.
    /// </summary>
    private static readonly IBrush ActiveBrush = Brush.Parse("#594AE2");
    private static readonly IBrush IdleBrush = Brush.Parse("#616161");

    public IconCategoryTabViewModel(IconCategory category, IRelayCommand<IconCategoryTabViewModel> selectCommand)
    {
        Category = category;
        Name = IconLibrary.CategoryName(category);
        SelectCommand = selectCommand;
    }

    public IconCategory Category { get; }

    public string Name { get; }

    public IRelayCommand<IconCategoryTabViewModel> SelectCommand { get; }

    [ObservableProperty]
    private bool _isActive;

    /// <summary>内置图标浮层是否打开；关闭时清掉标签的高亮（回到未选中样式）。</summary>
    [ObservableProperty]
    private bool _paletteVisible = true;

    partial void OnIsActiveChanged(bool value) => RefreshBrushes();
    partial void OnPaletteVisibleChanged(bool value) => RefreshBrushes();

    /// <summary>
    /// An active tab with the palette closed falls back to the grey foreground and a transparent
    /// indicator.
    /// </summary>
    public IBrush ForegroundBrush => IsHighlighted ? ActiveBrush : IdleBrush;

    public IBrush IndicatorBrush => IsHighlighted ? ActiveBrush : Brushes.Transparent;

    private bool IsHighlighted => IsActive && PaletteVisible;

    /// <summary>
    /// The two brushes are computed and have no backing field, so their change notifications must
    /// be raised by hand here.
    /// </summary>
    private void RefreshBrushes()
    {
        OnPropertyChanged(nameof(ForegroundBrush));
        OnPropertyChanged(nameof(IndicatorBrush));
    }
}

/// <summary>内置图标浮层里的「单个可点选图标」。</summary>
public sealed class IconPaletteItemViewModel : ObservableObject
{
    public IconPaletteItemViewModel(IconSymbol symbol, IRelayCommand<string> pickCommand)
    {
        Symbol = symbol;
        PickCommand = pickCommand;
    }

    public IconSymbol Symbol { get; }

    public string Id => Symbol.Id;

    public string Name => Symbol.Name;

    /// <summary>
    /// A non-empty note is appended in full-width parentheses: name "Save" with note "disk" gives
    /// "Save（disk）".
    /// </summary>
    public string Tooltip => string.IsNullOrEmpty(Symbol.Note) ? Name : Name + "（" + Symbol.Note + "）";

    /// <summary>描边层（路径分类／调色板灰按钮等说明用）。</summary>
    public Geometry StrokeGeometry => IconGeometry.ForSymbol(Symbol, IconLayerStyle.Stroke);

    /// <summary>实心填充层。</summary>
    public Geometry FillGeometry => IconGeometry.ForSymbol(Symbol, IconLayerStyle.Fill);

    public IRelayCommand<string> PickCommand { get; }
}
