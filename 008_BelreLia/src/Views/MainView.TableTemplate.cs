/*
 * Builds the Avalonia visual tree for a table item on the canvas, with all values pulled from the
 * data context by name through bindings. A transparent, rotatable border holds a grid that layers
 * a frame border under an ItemsControl of cells. The cells are laid out by a TableGrid panel, and
 * a container style places each cell by its row, column and spans and hides covered cells.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using BelreLia.Controls;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    private partial class CanvasItemTemplates
    {
        public static object BuildTableItem(IServiceProvider serviceProvider)
        {
            var rotateTransform = new RotateTransform();

            // The fully transparent brush makes the whole border area hit-testable without drawing
            // anything.
            var innerBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                RenderTransformOrigin = new RelativePoint(0.0, 0.0, RelativeUnit.Absolute),
                RenderTransform = rotateTransform
            };
            // The origin is absolute (0,0), so the rotation pivots on the point set by HalfWidth
            // and HalfHeight, measured from the top-left corner.
            rotateTransform.Bind(RotateTransform.AngleProperty, AnchoredBinding("Rotation", innerBorder));
            rotateTransform.Bind(RotateTransform.CenterXProperty, AnchoredBinding("HalfWidth", innerBorder));
            rotateTransform.Bind(RotateTransform.CenterYProperty, AnchoredBinding("HalfHeight", innerBorder));

            var grid = new Grid();
            // The grid takes its size from the data context's Width and Height, and both child
            // layers fill it.
            grid.Bind(Layoutable.WidthProperty, new ReflectionBinding("Width"));
            grid.Bind(Layoutable.HeightProperty, new ReflectionBinding("Height"));
            innerBorder.Child = grid;

            var frameBorder = new Border();
            grid.Children.Add(frameBorder);
            frameBorder.Bind(Border.BackgroundProperty, new ReflectionBinding("SurfaceBrush"));
            frameBorder.Bind(Border.BorderBrushProperty, new ReflectionBinding("BorderBrush"));
            frameBorder.Bind(Border.BorderThicknessProperty, new ReflectionBinding("OuterBorderThickness"));
            // The frame only paints, so pointer input passes through it to the cells beneath.
            frameBorder.IsHitTestVisible = false;

            var itemsControl = new ItemsControl();
            grid.Children.Add(itemsControl);
            itemsControl.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Cells"));
            itemsControl.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildTableGridPanel(serviceProvider));

            // The setters target each item's ContentPresenter container, because Grid attached
            // properties only affect the panel's direct children.
            var containerStyle = new Style(x => x.OfType<ContentPresenter>());
            containerStyle.Setters.Add(new Setter(Grid.RowProperty, new ReflectionBinding("Row")));
            containerStyle.Setters.Add(new Setter(Grid.ColumnProperty, new ReflectionBinding("Column")));
            containerStyle.Setters.Add(new Setter(Grid.RowSpanProperty, new ReflectionBinding("RowSpan")));
            containerStyle.Setters.Add(new Setter(Grid.ColumnSpanProperty, new ReflectionBinding("ColumnSpan")));
            // A cell whose IsCovered is true is hidden through the inverse converter.
            var isCoveredBinding = new ReflectionBinding("IsCovered")
            {
                Converter = (IValueConverter)new StaticResourceExtension("InverseBoolConverter").ProvideValue(serviceProvider)
            };
            containerStyle.Setters.Add(new Setter(Visual.IsVisibleProperty, isCoveredBinding));
            itemsControl.Styles.Add(containerStyle);

            // The item and scope are ignored; every item gets a freshly built cell control.
            itemsControl.ItemTemplate = new FuncDataTemplate<object>((item, scope) => (Control)BuildTableCell(serviceProvider));

            return innerBorder;
        }

        public static object BuildTableGridPanel(IServiceProvider serviceProvider)
        {
            // The panel's row count, column count and row heights in millimetres come from the
            // table's data context.
            var tableGrid = new TableGrid();
            tableGrid.Bind(TableGrid.RowsProperty, new ReflectionBinding("Rows"));
            tableGrid.Bind(TableGrid.ColumnsProperty, new ReflectionBinding("Columns"));
            tableGrid.Bind(TableGrid.RowHeightsMmProperty, new ReflectionBinding("RowHeightsMm"));
            return tableGrid;
        }
    }
}
