/*
 * A toolbox entry that pairs a shape kind with a fixed-size preview element and a shared add
 * command. Name comes from the preview's type name, and KindName is the text form of the kind.
 */
using BelreLia.Models;
using CommunityToolkit.Mvvm.Input;

namespace BelreLia.ViewModels;

/// <summary>工具箱中单个形状的展示项。</summary>
public sealed class ShapePaletteItemViewModel
{
    /// <summary>
    /// Used for both width and height, so every preview is square.
    /// </summary>
    private const double PreviewSide = 44;

    public ShapePaletteItemViewModel(ShapeKind kind, IRelayCommand<string> addCommand)
    {
        Shape = kind;
        AddCommand = addCommand;
        // Built with an outline and a transparent fill, so the shape shows as a line icon.
        Preview = new ShapeElement
        {
            Shape = kind,
            Width = PreviewSide,
            Height = PreviewSide,
            Border = "#424242",
            BorderThickness = 1.6,
            Fill = "Transparent"
        };
    }

    /// <summary>形状种类。</summary>
    public ShapeKind Shape { get; }

    /// <summary>用于预览的示例形状（固定尺寸，仅作图标展示用）。</summary>
    public ShapeElement Preview { get; }

    /// <summary>工具箱标题。</summary>
    public string Name => Preview.TypeName;

    /// <summary>形状种类名称。</summary>
    public string KindName => Shape.ToString();

    /// <summary>添加命令，参数为形状种类名称。</summary>
    public IRelayCommand<string> AddCommand { get; }
}
