using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using BelreLia.Core.Geometry;
using BelreLia.Models;

namespace BelreLia.Controls;

/// <summary>
/// Shows a table cell's text as styled runs, one per <see cref="TableCell.Segments"/> entry.
/// TextAlignment and TextWrapping are the TextBlock's own. While the cell is being edited the
/// text is transparent (the cell's TextFillBrush rule) and only underlines stay visible, so the
/// inline editor on top carries the text.
/// </summary>
public sealed class CellRichTextBlock : TextBlock
{
    public static readonly StyledProperty<TableCell?> CellProperty =
        AvaloniaProperty.Register<CellRichTextBlock, TableCell?>(nameof(Cell));

    /// <summary>The cell to show. Null shows nothing.</summary>
    public TableCell? Cell
    {
        get => GetValue(CellProperty);
        set => SetValue(CellProperty, value);
    }

    // The cell currently subscribed to. Tracked so a new one can be swapped in without leaking the
    // old handler.
    private TableCell? _subscribed;

    protected override Type StyleKeyOverride => typeof(TextBlock);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property != CellProperty)
        {
            return;
        }

        if (_subscribed is not null)
        {
            _subscribed.PropertyChanged -= OnCellPropertyChanged;
        }

        _subscribed = Cell;

        if (_subscribed is not null)
        {
            _subscribed.PropertyChanged += OnCellPropertyChanged;
        }

        RebuildRuns();
    }

    /// <summary>
    /// Text, span, style and edit-state changes all alter the runs, so any change rebuilds them,
    /// whichever property it was.
    /// </summary>
    private void OnCellPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        RebuildRuns();

    private void RebuildRuns()
    {
        var inlines = new InlineCollection();
        var cell = Cell;
        if (cell is not null)
        {
            var text = cell.RenderText;
            foreach (var segment in cell.Segments)
            {
                // Segments are built from RenderText, so they always lie inside it; the check only
                // guards against a text change racing the read.
                if (segment.Start < 0 || segment.Length <= 0 || segment.End > text.Length) continue;
                var brush = ParseBrush(segment.Foreground);
                inlines.Add(new Run(text.Substring(segment.Start, segment.Length))
                {
                    FontFamily = new FontFamily(segment.FontFamily),
                    FontSize = segment.FontSize,
                    FontWeight = segment.Bold ? FontWeight.Bold : FontWeight.Normal,
                    FontStyle = segment.Italic ? FontStyle.Italic : FontStyle.Normal,
                    Foreground = cell.IsEditing ? Brushes.Transparent : brush,
                    TextDecorations = segment.Underline
                        ? TextDecorationStyles.CreateUnderlines(segment.FontSize, cell.IsEditing ? brush : null)
                        : null
                });
            }
        }

        Inlines = inlines;
    }

    private static IBrush ParseBrush(string hex)
    {
        // Any colour Color.Parse rejects falls back to black, as in TableCell.ForegroundBrush.
        try { return new SolidColorBrush(Color.Parse(hex)); }
        catch { return Brushes.Black; }
    }
}
