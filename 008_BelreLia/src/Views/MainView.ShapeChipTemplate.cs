/*
 * Builds the capsule button used as the item template for shape chips. Each chip's bindings
 * resolve by reflection against its item's DataContext: clicking runs AddCommand with KindName as
 * the parameter, and Name appears only as a top-placed tooltip. The button content is a fixed
 * 44x44 Canvas holding one preview per shape kind, all driven by the same Preview object. A
 * converter maps the item's Shape value to IsVisible, so normally only the matching preview shows.
 * The visibility and geometry converters are fetched from this view's resources with FindResource
 * while the chip is being built, so those resource keys must already be resolvable from MainView
 * when BuildShapeChip runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// 几何 capsule 按钮模板。
    ///   <para>每个 capsule 内画"形 + 色"的迷你预览(填充色 + 描边宽),
    ///   <b>只做按钮,不显示任何文字 / 名称</b> —— 名称以悬浮提示
    ///   (ToolTip.Tip)的形式呈现。
    ///   点击 → AddCommand(KindName)。</para>
    ///   <para>预览尺寸与颜色通过 Binding 到 Preview.* 字段。</para>
    /// </summary>
    private object BuildShapeChip() => new Button
    {
        Classes = { "shape-cell" },
        [!Button.CommandProperty]          = new Avalonia.Data.ReflectionBinding("AddCommand"),
        [!Button.CommandParameterProperty] = new Avalonia.Data.ReflectionBinding("KindName"),
        [!ToolTip.TipProperty]             = new Avalonia.Data.ReflectionBinding("Name"),
        [ToolTip.PlacementProperty]        = PlacementMode.Top,
        Content = new Canvas
        {
            Width = 44,
            Height = 44,
            Children =
            {
                // ① 矩形预览:只在 Shape == Rect 时可见
                new Avalonia.Controls.Shapes.Rectangle
                {
                    // The rectangle and ellipse take their size directly from Preview.Width and
                    // Preview.Height. The triangle, rhombus and warning paths get their geometry
                    // by passing the whole Preview object through a converter, so a size change
                    // reaches them through those converters. None of the children set Canvas.Left
                    // or Canvas.Top, so Avalonia places each one at the canvas origin rather than
                    // centring it. For example, a 30x20 preview sits in the top-left corner of the
                    // 44x44 cell. Later children draw above earlier ones, which keeps the warning
                    // mark, filled with the border brush and drawn without a stroke, on top of its
                    // body.
                    [!Avalonia.Layout.Layoutable.WidthProperty]  = new Avalonia.Data.ReflectionBinding("Preview.Width"),
                    [!Avalonia.Layout.Layoutable.HeightProperty] = new Avalonia.Data.ReflectionBinding("Preview.Height"),
                    [!Avalonia.Controls.Shapes.Shape.FillProperty]              = new Avalonia.Data.ReflectionBinding("Preview.FillBrush"),
                    [!Avalonia.Controls.Shapes.Shape.StrokeProperty]            = new Avalonia.Data.ReflectionBinding("Preview.BorderBrush"),
                    [!Avalonia.Controls.Shapes.Shape.StrokeThicknessProperty]   = new Avalonia.Data.ReflectionBinding("Preview.BorderThickness"),
                    [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.ReflectionBinding("Shape") { Converter = (Avalonia.Data.Converters.IValueConverter?)this.FindResource("ShapeIsRect") }
                },
                // ② 椭圆预览:只在 Shape == Ellipse 时可见
                new Avalonia.Controls.Shapes.Ellipse
                {
                    [!Avalonia.Layout.Layoutable.WidthProperty]  = new Avalonia.Data.ReflectionBinding("Preview.Width"),
                    [!Avalonia.Layout.Layoutable.HeightProperty] = new Avalonia.Data.ReflectionBinding("Preview.Height"),
                    [!Avalonia.Controls.Shapes.Shape.FillProperty]                = new Avalonia.Data.ReflectionBinding("Preview.FillBrush"),
                    [!Avalonia.Controls.Shapes.Shape.StrokeProperty]              = new Avalonia.Data.ReflectionBinding("Preview.BorderBrush"),
                    [!Avalonia.Controls.Shapes.Shape.StrokeThicknessProperty]     = new Avalonia.Data.ReflectionBinding("Preview.BorderThickness"),
                    [!Avalonia.Visual.IsVisibleProperty]   = new Avalonia.Data.ReflectionBinding("Shape") { Converter = (Avalonia.Data.Converters.IValueConverter?)this.FindResource("ShapeIsEllipse") }
                },
                // ③ 三角形预览:Data=TrianglePath,只在 Shape == Triangle 时可见
                new Avalonia.Controls.Shapes.Path
                {
                    [!Avalonia.Controls.Shapes.Path.DataProperty]            = new Avalonia.Data.ReflectionBinding("Preview") { Converter = (Avalonia.Data.Converters.IValueConverter?)this.FindResource("TrianglePath") },
                    [!Avalonia.Controls.Shapes.Shape.FillProperty]           = new Avalonia.Data.ReflectionBinding("Preview.FillBrush"),
                    [!Avalonia.Controls.Shapes.Shape.StrokeProperty]         = new Avalonia.Data.ReflectionBinding("Preview.BorderBrush"),
                    [!Avalonia.Controls.Shapes.Shape.StrokeThicknessProperty] = new Avalonia.Data.ReflectionBinding("Preview.BorderThickness"),
                    [!Avalonia.Visual.IsVisibleProperty]    = new Avalonia.Data.ReflectionBinding("Shape") { Converter = (Avalonia.Data.Converters.IValueConverter?)this.FindResource("ShapeIsTriangle") }
                },
                // ④ 菱形预览:Data=RhombusPath,只在 Shape == Rhombus 时可见
                new Avalonia.Controls.Shapes.Path
                {
                    [!Avalonia.Controls.Shapes.Path.DataProperty]            = new Avalonia.Data.ReflectionBinding("Preview") { Converter = (Avalonia.Data.Converters.IValueConverter?)this.FindResource("RhombusPath") },
                    [!Avalonia.Controls.Shapes.Shape.FillProperty]           = new Avalonia.Data.ReflectionBinding("Preview.FillBrush"),
                    [!Avalonia.Controls.Shapes.Shape.StrokeProperty]         = new Avalonia.Data.ReflectionBinding("Preview.BorderBrush"),
                    [!Avalonia.Controls.Shapes.Shape.StrokeThicknessProperty] = new Avalonia.Data.ReflectionBinding("Preview.BorderThickness"),
                    [!Avalonia.Visual.IsVisibleProperty]    = new Avalonia.Data.ReflectionBinding("Shape") { Converter = (Avalonia.Data.Converters.IValueConverter?)this.FindResource("ShapeIsRhombus") }
                },
                // ⑤ 警示图形预览:分两个 Path 实现,底层是 body(圆角连接的轮廓),
                //    顶层是中央的 mark(用描边色填充),只在 Shape == IsoWarning 时可见。
                new Avalonia.Controls.Shapes.Path
                {
                    [!Avalonia.Controls.Shapes.Path.DataProperty]               = new Avalonia.Data.ReflectionBinding("Preview") { Converter = (Avalonia.Data.Converters.IValueConverter?)this.FindResource("IsoWarningBody") },
                    [!Avalonia.Controls.Shapes.Shape.FillProperty]              = new Avalonia.Data.ReflectionBinding("Preview.FillBrush"),
                    [!Avalonia.Controls.Shapes.Shape.StrokeProperty]            = new Avalonia.Data.ReflectionBinding("Preview.BorderBrush"),
                    [!Avalonia.Controls.Shapes.Shape.StrokeThicknessProperty]   = new Avalonia.Data.ReflectionBinding("Preview.BorderThickness"),
                    [!Avalonia.Visual.IsVisibleProperty]    = new Avalonia.Data.ReflectionBinding("Shape") { Converter = (Avalonia.Data.Converters.IValueConverter?)this.FindResource("ShapeIsIsoWarning") },
                    StrokeJoin = PenLineJoin.Round
                },
                new Avalonia.Controls.Shapes.Path
                {
                    [!Avalonia.Controls.Shapes.Path.DataProperty]            = new Avalonia.Data.ReflectionBinding("Preview") { Converter = (Avalonia.Data.Converters.IValueConverter?)this.FindResource("IsoWarningMark") },
                    [!Avalonia.Controls.Shapes.Shape.FillProperty]           = new Avalonia.Data.ReflectionBinding("Preview.BorderBrush"),
                    [!Avalonia.Visual.IsVisibleProperty]    = new Avalonia.Data.ReflectionBinding("Shape") { Converter = (Avalonia.Data.Converters.IValueConverter?)this.FindResource("ShapeIsIsoWarning") }
                }
            }
        }
    };
}
