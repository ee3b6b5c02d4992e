using System;
using Avalonia;
using Avalonia.Controls;
using BelreLia.Models;

namespace BelreLia.Controls;

/// <summary>
/// Items panel of a table element. Children are placed by Grid.Row / Grid.Column /
/// Grid.RowSpan / Grid.ColumnSpan in a grid of <see cref="Rows"/> × <see cref="Columns"/> with
/// equal columns. Row heights follow TableElement.ResolveRowHeights, as the exporters do: a row
/// with a height in <see cref="RowHeightsMm"/> gets that height, and the rows without one share
/// what is left of the panel's height.
/// </summary>
public sealed class TableGrid : Panel
{
    public static readonly StyledProperty<int> RowsProperty =
        AvaloniaProperty.Register<TableGrid, int>(nameof(Rows), 1);

    public static readonly StyledProperty<int> ColumnsProperty =
        AvaloniaProperty.Register<TableGrid, int>(nameof(Columns), 1);

    public static readonly StyledProperty<double[]?> RowHeightsMmProperty =
        AvaloniaProperty.Register<TableGrid, double[]?>(nameof(RowHeightsMm));

    static TableGrid()
    {
        AffectsMeasure<TableGrid>(RowsProperty, ColumnsProperty, RowHeightsMmProperty);
        // The cell containers get their position from styles, after they were added, so a change
        // of any of these must lay the panel out again.
        AffectsParentMeasure<TableGrid>(Grid.RowProperty, Grid.ColumnProperty, Grid.RowSpanProperty, Grid.ColumnSpanProperty);
    }

    public int Rows
    {
        get => GetValue(RowsProperty);
        set => SetValue(RowsProperty, value);
    }

    public int Columns
    {
        get => GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    public double[]? RowHeightsMm
    {
        get => GetValue(RowHeightsMmProperty);
        set => SetValue(RowHeightsMmProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // The panel is sized by its element; with no bound it takes no space of its own.
        var size = new Size(
            double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
        foreach (var child in Children)
            child.Measure(CellRect(child, size).Size);
        return size;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var child in Children)
            child.Arrange(CellRect(child, finalSize));
        return finalSize;
    }

    private Rect CellRect(Control child, Size size)
    {
        int rows = Math.Max(1, Rows);
        int columns = Math.Max(1, Columns);
        // Positions outside the grid are pulled onto its last row / column, and spans are cut at
        // its edge.
        int row = Math.Clamp(Grid.GetRow(child), 0, rows - 1);
        int column = Math.Clamp(Grid.GetColumn(child), 0, columns - 1);
        int rowSpan = Math.Clamp(Grid.GetRowSpan(child), 1, rows - row);
        int columnSpan = Math.Clamp(Grid.GetColumnSpan(child), 1, columns - column);

        double columnWidth = size.Width / columns;
        var tops = RowOffsets(rows, size.Height);
        return new Rect(
            column * columnWidth,
            tops[row],
            columnSpan * columnWidth,
            tops[row + rowSpan] - tops[row]);
    }

    /// <summary>
    /// Top edge of every row plus the bottom edge (rows + 1 values), by the table's own row-height
    /// rule (TableElement.ResolveRowHeights).
    /// </summary>
    private double[] RowOffsets(int rows, double height)
    {
        var heights = TableElement.ResolveRowHeights(rows, RowHeightsMm, height);
        var offsets = new double[rows + 1];
        for (int r = 0; r < rows; r++)
            offsets[r + 1] = offsets[r] + heights[r];
        return offsets;
    }
}
