/*
 * Shows the records of a DataSourceDefinition as a paged grid of text cells. ShowResult stores the
 * source and goes back to the first page. The pager buttons and the page-size combo change the
 * page index or page size, then call Render. Render rebuilds every column, row and cell from
 * scratch, then updates the range summary and which pager buttons are enabled. The source, page
 * index and page size are the state these methods share, and Render clamps the page index into
 * range before using it.
 */
using BelreLia.Core.DataSource;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelreLia.Controls;

/// <summary>
/// 数据源查询结果的分页表格（MUD 风格：白底 + 细边框 + 行悬停 + 分页底栏）。
/// </summary>
public partial class ResultTableView : UserControl
{
    /// <summary>
    /// Null until ShowResult is called; handlers that need a record count return early while it is
    /// null.
    /// </summary>
    private DataSourceDefinition? _source;
    private int _pageSize = 10;
    /// <summary>
    /// Zero-based page index; the summary turns it into one-based record numbers.
    /// </summary>
    private int _page;

    public ResultTableView()
    {
        InitializeComponent();
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
        {
            Classes.Add("mobile");
        }
        // Index 0 matches the initial _pageSize of 10, and the size check in OnPageSizeChanged
        // turns a selection of 10 into a no-op.
        PageSizeCombo.ItemsSource = new[] { 10, 25, 50 };
        PageSizeCombo.SelectedIndex = 0;
    }

    /// <summary>展示一份查询结果（重置到第 1 页）。</summary>
    public void ShowResult(DataSourceDefinition source)
    {
        _source = source;
        _page = 0;
        Render();
    }

    private void OnFirstPageClick(object? sender, RoutedEventArgs e)
    {
        if (_page <= 0) return;
        _page = 0;
        Render();
    }

    private void OnPrevPageClick(object? sender, RoutedEventArgs e)
    {
        if (_page <= 0) return;
        _page--;
        Render();
    }

    private void OnNextPageClick(object? sender, RoutedEventArgs e)
    {
        if (_source is not { } s) return;
        // Next is refused on the last page: 25 records at size 10 give 3 pages, so the index stops
        // at 2.
        if (_page >= PageCount(s.Records.Count) - 1) return;
        _page++;
        Render();
    }

    private void OnLastPageClick(object? sender, RoutedEventArgs e)
    {
        if (_source is not { } s) return;
        var last = PageCount(s.Records.Count) - 1;
        if (_page >= last) return;
        _page = last;
        Render();
    }

    private void OnPageSizeChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores a cleared selection, a nonpositive size and a reselection of the current size,
        // so the page is not reset for nothing.
        if (PageSizeCombo.SelectedItem is not int size || size <= 0 || size == _pageSize) return;
        _pageSize = size;
        _page = 0;
        // With no source there is nothing to draw, and the new size takes effect at the next
        // ShowResult.
        if (_source is not null) Render();
    }

    /// <summary>
    /// Rounds up and never returns less than 1, so "PageCount - 1" is never negative: 0 records
    /// give 1 page, and 21 records at size 10 give 3.
    /// </summary>
    private int PageCount(int total) => Math.Max(1, (int)Math.Ceiling(total / (double)_pageSize));

    private void Render()
    {
        // Each render throws away all earlier cells and definitions, including their hover
        // handlers.
        ResultGrid.Children.Clear();
        ResultGrid.ColumnDefinitions.Clear();
        ResultGrid.RowDefinitions.Clear();

        // A missing source, no fields or no records shows the empty hint and hides the pager
        // instead of drawing a grid.
        if (_source is not { } s || s.Fields.Count == 0 || s.Records.Count == 0)
        {
            PagerBar.IsVisible = false;
            EmptyHint.IsVisible = true;
            return;
        }

        var columns = s.Fields.Select(f => f.Name).ToList();
        var total = s.Records.Count;
        var pages = PageCount(total);
        _page = Math.Clamp(_page, 0, pages - 1);

        foreach (var _ in columns)
        {
            ResultGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        ResultGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var c = 0; c < columns.Count; c++)
        {
            var header = CreateCell(columns[c], isHeader: true, lastRow: false);
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, c);
            ResultGrid.Children.Add(header);
        }

        var startIndex = _page * _pageSize;
        // The last page can be short: 23 records at size 10 on page 2 start at 20 and draw 3 rows.
        var rowCount = Math.Min(_pageSize, total - startIndex);
        for (var r = 0; r < rowCount; r++)
        {
            ResultGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var src = s.Records[startIndex + r];
            var rowCells = new List<Border>(columns.Count);
            for (var c = 0; c < columns.Count; c++)
            {
                // A record that lacks the field, or holds null for it, shows an empty cell.
                var value = src.TryGetValue(columns[c], out var v) ? v : "";
                // Only the last data row drops its bottom border.
                var cell = CreateCell(value ?? "", isHeader: false, lastRow: r == rowCount - 1);
                Grid.SetRow(cell, r + 1);
                Grid.SetColumn(cell, c);
                ResultGrid.Children.Add(cell);
                rowCells.Add(cell);
            }

            // Handlers are attached only after the row is complete, so hovering any cell
            // highlights the whole row through the shared list.
            foreach (var cell in rowCells)
            {
                cell.PointerEntered += (_, _) => SetRowHover(rowCells, true);
                cell.PointerExited += (_, _) => SetRowHover(rowCells, false);
            }
        }

        // One-based inclusive range, e.g. "21-23 / 23".
        ResultSummary.Text = $"{startIndex + 1}-{startIndex + rowCount} / {total}";
        FirstPageButton.IsEnabled = _page > 0;
        PrevPageButton.IsEnabled = _page > 0;
        NextPageButton.IsEnabled = _page < pages - 1;
        LastPageButton.IsEnabled = _page < pages - 1;
        PagerBar.IsVisible = true;
        EmptyHint.IsVisible = false;
    }

    /// <summary>MUD 表格单元格：表头加粗，数据行悬停整行高亮。</summary>
    private static Border CreateCell(string text, bool isHeader, bool lastRow)
    {
        var border = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = new SolidColorBrush(Color.Parse("#E0E0E0")),
            BorderThickness = new(0, 0, 0, lastRow ? 0 : 1),
            Padding = new(16, 6),
        };
        border.Child = new TextBlock
        {
            Text = text,
            FontSize = 14,
            FontWeight = isHeader ? FontWeight.Medium : FontWeight.Normal,
            Foreground = new SolidColorBrush(Color.Parse(isHeader ? "#8A000000" : "#DD000000")),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return border;
    }

    /// <summary>
    /// Gives every cell in the row the same brush; leaving the row restores the transparent
    /// background.
    /// </summary>
    private static void SetRowHover(List<Border> cells, bool hover)
    {
        var brush = hover
            ? (IBrush)new SolidColorBrush(Color.Parse("#0A000000"))
            : Brushes.Transparent;
        foreach (var cell in cells)
        {
            cell.Background = brush;
        }
    }
}
