/*
 * Models a table as a row-major flat list of cells, one TableCell per (row, column), which is
 * rebuilt whenever Rows or Columns changes and keeps the text and style of ordinary cells at their
 * old positions. Merging is stored on a top-left anchor cell through RowSpan and ColumnSpan, while
 * the other cells in the block are flagged IsCovered and emptied. Merge first widens the requested
 * rectangle until it fully encloses every merged block it touches, and Split resets the anchor's
 * spans and uncovers its block. Row heights given in millimetres are turned into pixels, and rows
 * without a height share whatever remains of the element height. Table-wide style changes are
 * pushed to every cell, and CaptureCells and RestoreCells snapshot text and merge state by cell
 * index.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.Models;

/// <summary>
/// 表格元素：由行列构成的网格，每格可写入文字。
/// 支持单元格合并/拆分、行高调整与框线设置。
/// </summary>
public partial class TableElement : ElementBase
{
    /// <summary>
    /// Converts millimetres to pixels at 96 px per inch: 25.4 mm is one inch, so 1 mm is about 3.78
    /// px.
    /// </summary>
    private const double PxPerMm = 96.0 / 25.4;

    /// <summary>单元格选区激活时不显示通用选择框。</summary>
    public override bool ShowSelectionFrame => IsSelected && Visible && !IsCellSelectionActive;

    public override string TypeName => "表格";
    public override string DisplayName => $"{Rows}×{Columns} 表格";

    [ObservableProperty] private int _rows = 3;
    [ObservableProperty] private int _columns = 3;

    /// <summary>每行高度(毫米)；未指定或不大于 0.1 的行均分剩余高度。</summary>
    [ObservableProperty] private double[]? _rowHeightsMm;

    /// <summary>表格框线颜色(#RRGGBB / #AARRGGBB)。</summary>
    [ObservableProperty]
    private string _borderColor = "#000000";

    /// <summary>框线粗细(px)；0 表示无框线。</summary>
    [ObservableProperty]
    private double _borderThickness = 1;

    /// <summary>单元格文字颜色。</summary>
    [ObservableProperty]
    private string _foreground = "#000000";

    /// <summary>单元格字号(px，72ppi)。</summary>
    [ObservableProperty]
    private double _fontSize = 12;

    /// <summary>字体族名称。默认宋体。</summary>
    [ObservableProperty]
    private string _fontFamily = "宋体";

    /// <summary>单元格加粗。</summary>
    [ObservableProperty]
    private bool _bold;

    /// <summary>单元格斜体。</summary>
    [ObservableProperty]
    private bool _italic;

    /// <summary>单元格下划线。</summary>
    [ObservableProperty]
    private bool _underline;

    /// <summary>单元格横排对齐方式。默认居中。</summary>
    [ObservableProperty]
    private TextAlignment _textAlignment = TextAlignment.Center;

    /// <summary>单元格竖版对齐方式。默认居中。</summary>
    [ObservableProperty]
    private VerticalAlignment _textVerticalAlignment = VerticalAlignment.Center;

    /// <summary>是否处于单元格选区状态。</summary>
    [ObservableProperty]
    private bool _isCellSelectionActive;

    public ObservableCollection<TableCell> Cells { get; } = new();

    /// <summary>
    /// Builds the default 3×3 grid and labels the first row. The Border subscription keeps
    /// SurfaceBrush current when the inherited Border object's fill changes.
    /// </summary>
    public TableElement()
    {
        RebuildGrid();
        for (int c = 0; c < Columns; c++)
            SetText(0, c, $"列{c + 1}");
        Border.PropertyChanged += (_, _) => OnPropertyChanged(nameof(SurfaceBrush));
    }

    /// <summary>
    /// Rebuilding replaces every TableCell object, so a cell reference held from before the change
    /// is no longer in Cells.
    /// </summary>
    partial void OnRowsChanged(int value)
    {
        RebuildGrid();
        OnPropertyChanged(nameof(DisplayName));
    }

    partial void OnColumnsChanged(int value)
    {
        RebuildGrid();
        OnPropertyChanged(nameof(DisplayName));
    }

    partial void OnBorderColorChanged(string value) => OnPropertyChanged(nameof(BorderBrush));

    /// <summary>
    /// Thickness feeds three derived properties, and zero makes the brush transparent and both
    /// thicknesses empty.
    /// </summary>
    partial void OnBorderThicknessChanged(double value)
    {
        OnPropertyChanged(nameof(BorderBrush));
        OnPropertyChanged(nameof(OuterBorderThickness));
        OnPropertyChanged(nameof(CellBorderThickness));
    }

    partial void OnForegroundChanged(string value)
    {
        OnPropertyChanged(nameof(ForegroundBrush));
        NotifyCellsInherited();
    }

    partial void OnFontSizeChanged(double value) => NotifyCellsInherited();
    partial void OnFontFamilyChanged(string value) => NotifyCellsInherited();
    partial void OnBoldChanged(bool value) => NotifyCellsInherited();
    partial void OnItalicChanged(bool value) => NotifyCellsInherited();
    partial void OnUnderlineChanged(bool value) => NotifyCellsInherited();
    partial void OnTextAlignmentChanged(TextAlignment value) => NotifyCellsInherited();
    partial void OnTextVerticalAlignmentChanged(VerticalAlignment value) => NotifyCellsInherited();
    partial void OnIsCellSelectionActiveChanged(bool value) => OnPropertyChanged(nameof(ShowSelectionFrame));

    /// <summary>
    /// Forwards a table-level style change to each current cell through NotifyInheritedChanged, so
    /// the cells refresh what they display.
    /// </summary>
    private void NotifyCellsInherited()
    {
        foreach (var c in Cells)
            c.NotifyInheritedChanged();
    }

    public override void NotifyFontFamilyChanged()
    {
        foreach (var c in Cells)
            c.NotifyFontFamilyChanged();
    }

    /// <summary>
    /// An unparsable colour string falls back to black. A zero thickness gives a transparent brush
    /// whatever the colour.
    /// </summary>
    public IBrush BorderBrush => BorderThickness > 0 ? ParseBrush(BorderColor, Brushes.Black) : Brushes.Transparent;
    public IBrush ForegroundBrush => ParseBrush(Foreground, Brushes.Black);
    public IBrush SurfaceBrush => Border.FillBrush ?? Brushes.White;

    public Thickness OuterBorderThickness => BorderThickness > 0 ? new Thickness(BorderThickness) : default;
    /// <summary>
    /// Each cell draws only its right and bottom edges, and the outer border draws the table's top
    /// and left edges, so inner lines are drawn once rather than twice.
    /// </summary>
    public Thickness CellBorderThickness => BorderThickness > 0 ? new Thickness(0, 0, BorderThickness, BorderThickness) : default;

    /// <summary>解析每行高度(px)，未指定的行均分剩余高度。</summary>
    public double[] ResolveRowHeights() => ResolveRowHeights(Rows, RowHeightsMm, Height);

    /// <summary>The same rule for any row count, row heights (mm) and total height (px).</summary>
    public static double[] ResolveRowHeights(int rows, double[]? rowHeightsMm, double height)
    {
        // A row count below 1 is treated as one row, so the result is never empty.
        int n = Math.Max(1, rows);
        double[] h = new double[n];
        double used = 0;
        int unset = 0;
        for (int r = 0; r < n; r++)
        {
            // A missing array or an index past its end counts as 0, which means the row has no
            // height of its own.
            double mm = rowHeightsMm is { } arr && r < arr.Length ? arr[r] : 0;
            if (mm > 0.1)
            {
                h[r] = mm * PxPerMm;
                used += h[r];
            }
            else
            {
                unset++;
            }
        }
        if (unset > 0)
        {
            // Example: height 300 px, 3 rows, heights [20, 0, 0] mm gives row 0 ≈ 75.6 px and the
            // other two (300 − 75.6) / 2 ≈ 112.2 px each. If the fixed rows exceed the height, the
            // rest is 0.
            double rest = Math.Max(0, height - used) / unset;
            for (int r = 0; r < n; r++)
                if (h[r] <= 0) h[r] = rest;
        }
        return h;
    }

    /// <summary>各横向边的累计位置(px)，长度为行数+1。</summary>
    public double[] ResolveRowOffsets()
    {
        // Running sum of the heights. For example, heights [10, 20, 30] give offsets [0, 10, 30,
        // 60].
        var heights = ResolveRowHeights();
        var off = new double[heights.Length + 1];
        for (int i = 0; i < heights.Length; i++)
            off[i + 1] = off[i] + heights[i];
        return off;
    }

    // 以当前行列结构重建网格，尽量保留已有单元格内容。
    private void RebuildGrid()
    {
        int rows = Math.Max(1, Rows);
        int cols = Math.Max(1, Columns);

        // Old cells are keyed using _builtColumns, the column count of the previous build, because
        // Columns already holds the new value. Going from 3 to 2 columns, old index 4 must map to
        // (1,1), not (2,0).
        var old = new System.Collections.Generic.Dictionary<(int, int), TableCell>();
        int oldCols = Math.Max(1, _builtColumns);
        for (int i = 0; i < Cells.Count; i++)
            old[(i / oldCols, i % oldCols)] = Cells[i];

        Cells.Clear();
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                var cell = new TableCell { Row = r, Column = c, Owner = this };
                // 仅保留未被覆盖且未合并的单元格内容。
                if (old.TryGetValue((r, c), out var prev) && !prev.IsCovered && !prev.IsMerged)
                {
                    cell.Text = prev.Text;
                    if (prev.HasSpans)
                    {
                        // The spans are cloned so that the new cell does not share span objects
                        // with the discarded one.
                        foreach (var sp in prev.Spans)
                            cell.Spans.Add(sp.Clone());
                        cell.TrimSpans();
                    }
                    cell.Bold = prev.Bold;
                    cell.Italic = prev.Italic;
                    cell.Underline = prev.Underline;
                    cell.FontFamily = prev.FontFamily;
                    cell.FontSize = prev.FontSize;
                    cell.Foreground = prev.Foreground;
                    cell.TextAlignment = prev.TextAlignment;
                    cell.TextVerticalAlignment = prev.TextVerticalAlignment;
                }
                Cells.Add(cell);
            }
        // Records the width used for this build so the next rebuild can decode the old indices.
        _builtColumns = cols;
    }

    /// <summary>
    /// Returns the raw cell at that position even if it is covered, or null when the position is
    /// outside the grid. AnchorAt resolves a covered cell to the visible one.
    /// </summary>
    public TableCell? CellAt(int row, int col)
    {
        if (row < 0 || col < 0 || row >= Math.Max(1, Rows) || col >= Math.Max(1, Columns))
            return null;
        int idx = row * Math.Max(1, Columns) + col;
        return idx >= 0 && idx < Cells.Count ? Cells[idx] : null;
    }

    /// <summary>当前构建所使用的列数，用于判定列数变更。</summary>
    private int _builtColumns;

    public void SetText(int row, int col, string text)
    {
        var cell = CellAt(row, col);
        if (cell != null) cell.Text = text;
    }

    /// <summary>取覆盖 (row,col) 的可见单元格(合并区的锚点)。</summary>
    public TableCell? AnchorAt(int row, int col)
    {
        var cell = CellAt(row, col);
        if (cell == null || !cell.IsCovered) return cell;
        // 被覆盖格：查找包含它的合并块锚点。
        int cols = Math.Max(1, Columns);
        // A linear scan over the anchors. If no block contains the position, the covered cell
        // itself is returned.
        for (int i = 0; i < Cells.Count; i++)
        {
            var c = Cells[i];
            if (c.IsCovered || !c.IsMerged) continue;
            int r0 = i / cols, c0 = i % cols;
            if (row >= r0 && row < r0 + c.RowSpan && col >= c0 && col < c0 + c.ColumnSpan)
                return c;
        }
        return cell;
    }

    /// <summary>单元格所在的(row,col)。</summary>
    public (int Row, int Col) PositionOf(TableCell cell)
    {
        int i = Cells.IndexOf(cell);
        // A cell that is not in this table yields (0,0), which cannot be told apart from the
        // top-left cell.
        if (i < 0) return (0, 0);
        int cols = Math.Max(1, Columns);
        return (i / cols, i % cols);
    }

    /// <summary>选中区域向外扩展至完整包含所有跨越的合并块。</summary>
    private (int r1, int c1, int r2, int c2) ExpandToBlocks(int r1, int c1, int r2, int c2)
    {
        // Clamps the corners into the grid and orders them. The loop below repeats until nothing
        // changes, because growing the rectangle to take in one block can make it overlap another
        // block.
        int rows = Math.Max(1, Rows), cols = Math.Max(1, Columns);
        r1 = Math.Clamp(r1, 0, rows - 1); r2 = Math.Clamp(r2, 0, rows - 1);
        c1 = Math.Clamp(c1, 0, cols - 1); c2 = Math.Clamp(c2, 0, cols - 1);
        if (r1 > r2) (r1, r2) = (r2, r1);
        if (c1 > c2) (c1, c2) = (c2, c1);

        bool changed = true;
        while (changed)
        {
            changed = false;
            for (int i = 0; i < Cells.Count; i++)
            {
                var c = Cells[i];
                if (c.IsCovered || !c.IsMerged) continue;
                int br = i / cols, bc = i % cols;
                int bre = br + c.RowSpan - 1, bce = bc + c.ColumnSpan - 1;
                // Skips blocks that do not intersect the current rectangle.
                if (br > r2 || bre < r1 || bc > c2 || bce < c1) continue;
                if (br < r1) { r1 = br; changed = true; }
                if (bc < c1) { c1 = bc; changed = true; }
                if (bre > r2) { r2 = bre; changed = true; }
                if (bce > c2) { c2 = bce; changed = true; }
            }
        }
        return (r1, c1, r2, c2);
    }

    public bool CanMerge(int r1, int c1, int r2, int c2)
    {
        var (a, b, c, d) = ExpandToBlocks(r1, c1, r2, c2);
        // True whenever the widened rectangle covers more than one row or column.
        return c > a || d > b;
    }

    /// <summary>合并区域(自动扩展至完整包含所有合并块)，保留左上角单元格文字。</summary>
    public bool Merge(int r1, int c1, int r2, int c2)
    {
        // Every cell in the rectangle other than the top-left one is emptied, reset to single
        // spans and covered, including former anchors, so only the top-left text survives.
        var (a, b, c, d) = ExpandToBlocks(r1, c1, r2, c2);
        if (c <= a && d <= b) return false;
        var anchor = CellAt(a, b);
        if (anchor == null) return false;
        for (int r = a; r <= c; r++)
            for (int cc = b; cc <= d; cc++)
            {
                var cell = CellAt(r, cc);
                if (cell == null || cell == anchor) continue;
                cell.Text = string.Empty;
                cell.RowSpan = 1;
                cell.ColumnSpan = 1;
                cell.IsCovered = true;
            }
        // The top-left cell may itself have been covered by an earlier block, so it is explicitly
        // uncovered.
        anchor.IsCovered = false;
        anchor.RowSpan = c - a + 1;
        anchor.ColumnSpan = d - b + 1;
        return true;
    }

    public bool CanSplit(int row, int col)
    {
        var cell = AnchorAt(row, col);
        return cell != null && cell.IsMerged;
    }

    /// <summary>拆分 (row,col) 所在的合并单元格，恢复为单格。</summary>
    public bool Split(int row, int col)
    {
        var cell = AnchorAt(row, col);
        if (cell == null || !cell.IsMerged) return false;
        // The block bounds are taken from the anchor's index and its spans before the spans are
        // reset.
        var (r, c) = PositionOf(cell);
        int r2 = r + cell.RowSpan - 1, c2 = c + cell.ColumnSpan - 1;
        cell.RowSpan = 1;
        cell.ColumnSpan = 1;
        // Uncovered cells come back empty, because Merge cleared their text.
        for (int rr = r; rr <= r2; rr++)
            for (int cc = c; cc <= c2; cc++)
            {
                var other = CellAt(rr, cc);
                if (other != null && other != cell) other.IsCovered = false;
            }
        return true;
    }

    /// <summary>快照当前所有单元格状态(文本与合并信息)。</summary>
    public CellState[] CaptureCells()
        => Cells.Select(c => new CellState(c.Text, c.RowSpan, c.ColumnSpan, c.IsCovered)).ToArray();

    /// <summary>恢复快照(单元格数量不符时先重建网格，再逐格写回)。</summary>
    public void RestoreCells(CellState[] states)
    {
        // If the cell count does not match Rows × Columns, the grid is rebuilt first. States are
        // then written by index, and any beyond the cell count are ignored.
        int expected = Math.Max(1, Rows) * Math.Max(1, Columns);
        if (Cells.Count != expected) RebuildGrid();
        int n = Math.Min(states.Length, Cells.Count);
        for (int i = 0; i < n; i++)
        {
            Cells[i].Text = states[i].Text;
            Cells[i].RowSpan = states[i].RowSpan;
            Cells[i].ColumnSpan = states[i].ColumnSpan;
            Cells[i].IsCovered = states[i].IsCovered;
        }
    }

    public readonly record struct CellState(string Text, int RowSpan, int ColumnSpan, bool IsCovered);

    /// <summary>
    /// Color.Parse throws on a malformed string, and the catch turns that into the fallback brush.
    /// </summary>
    private static IBrush ParseBrush(string hex, IBrush fallback)
    {
        try { return new SolidColorBrush(Color.Parse(hex)); }
        catch { return fallback; }
    }
}
