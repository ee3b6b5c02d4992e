/*
 * Exposes one set of formatting properties for the toolbar and routes each read and write by
 * FormatTarget: to the selected table's style (through StyleScope: the whole table, the selected
 * cells or a character range), or to the selected text, serial or barcode element. After a change,
 * RaiseFormatChanged re-notifies every dependent property so bound controls refresh. Table style
 * writes go through ApplyStyle and RaiseCellStyleChanged, which ends in RaiseFormatChanged. The
 * second half keeps a rectangular cell selection anchored at _cellAnchorRow/_cellAnchorCol inside
 * _cellSelectionTable. Merge, split and drag results go onto UndoStack as before/after cell
 * snapshots or move commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelreLia.Abp.Localization;
using BelreLia.Models;
using BelreLia.Commands;

namespace BelreLia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ---- 选中元素的统一格式 ----

    public string FormatForegroundHex
    {
        // A table reads its style-scoped color. Text and serial elements read their own
        // Foreground. When nothing is selected, or the target is another kind, the value is black
        // "#000000".
        get => FormatTarget switch
        {
            FormatTargetKind.Table   => StyleForegroundHex,
            FormatTargetKind.Text    => SelectedTextElement?.Foreground ?? "#000000",
            FormatTargetKind.Serial  => SelectedSerialElement?.Foreground ?? "#000000",
            _ => "#000000",
        };
        set
        {
            // A null, empty or whitespace value changes no element and raises no notification.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // Writes to every element in ColorTargets, not only to FormatTarget, so all selected
            // elements get the color. Elements of other types are skipped.
            foreach (var element in ColorTargets)
            {
                switch (element)
                {
                    // This guarded case must stay above the plain TableElement case. A switch
                    // takes the first matching case, so swapping them would send the selected
                    // table through the direct property write instead of SetStyleForeground.
                    case TableElement when ReferenceEquals(element, SelectedTable):
                        SetStyleForeground(value);
                        break;
                    case TableElement table:
                        table.Foreground = value;
                        break;
                    case TextElement textElement:
                        textElement.Foreground = value;
                        break;
                    case SerialElement serialElement:
                        serialElement.Foreground = value;
                        break;
                }
            }

            RaiseFormatChanged();
        }
    }

    public IBrush FormatForegroundBrush
    {
        get
        {
            // Color.Parse throws on text it cannot read. The catch turns any such failure into
            // black, so the binding never sees an exception.
            try { return new SolidColorBrush(Color.Parse(FormatForegroundHex)); }
            catch { return Brushes.Black; }
        }
    }

    public void SetFormatForeground(string hex)
    {
        // A blank hex is ignored by the setter but still shown in StatusText.
        FormatForegroundHex = hex;
        RaiseFormatChanged();
        StatusText = "文字颜色：" + hex;
    }

    /// <summary>文字取色前调用：取消时把每个目标元素自己的文字颜色放回去。</summary>
    public Action CaptureFormatForegroundRollback()
    {
        // Colors are read now, at capture time. Later previews made through the setter therefore
        // cannot change what the rollback restores. ColorTargets is also fixed at this moment.
        var restores = new List<Action>();
        foreach (var element in ColorTargets)
        {
            switch (element)
            {
                // Each case has its own braces because all cases share one switch block, and
                // declaring `color` three times in it would not compile.
                case TableElement table: { var color = table.Foreground; restores.Add(() => table.Foreground = color); break; }
                case TextElement textElement: { var color = textElement.Foreground; restores.Add(() => textElement.Foreground = color); break; }
                case SerialElement serialElement: { var color = serialElement.Foreground; restores.Add(() => serialElement.Foreground = color); break; }
            }
        }
        // The rollback writes each element's Foreground directly, including the selected table,
        // instead of going through SetStyleForeground. Every call of the returned action writes
        // the captured colors again and then notifies.
        return () =>
        {
            foreach (var restore in restores) restore();
            RaiseFormatChanged();
        };
    }

    public void ToggleFormatBold()
    {
        // Does nothing when the current target has no text formatting, so the status bar is not
        // changed either.
        if (!SupportsTextFormat)
        {
            return;
        }

        FormatBold = !FormatBold;
        RaiseFormatChanged();
        StatusText = "加粗：" + (FormatBold ? "已开启" : "已关闭");
    }

    public void ToggleFormatItalic()
    {
        // Italic and underline share one capability flag, and so does ToggleFormatUnderline below.
        if (!SupportsItalicUnderline)
        {
            return;
        }

        FormatItalic = !FormatItalic;
        RaiseFormatChanged();
        StatusText = "斜体：" + (FormatItalic ? "已开启" : "已关闭");
    }

    public void ToggleFormatUnderline()
    {
        if (!SupportsItalicUnderline)
        {
            return;
        }

        FormatUnderline = !FormatUnderline;
        RaiseFormatChanged();
        StatusText = "下划线：" + (FormatUnderline ? "已开启" : "已关闭");
    }

    public void ToggleFormatWrap()
    {
        if (!SupportsTextWrapping)
        {
            return;
        }

        // Index 1 means wrap, and any other value counts as not wrapping. Example: index 0 gives
        // wrap = true, so the index becomes 1 and the status reads on.
        var wrap = FormatTextWrappingIndex != 1;
        FormatTextWrappingIndex = wrap ? 1 : 0;
        RaiseFormatChanged();
        StatusText = "自动换行：" + (wrap ? "已开启" : "已关闭");
    }

    public void SetFormatAlign(int index)
    {
        // Horizontal alignment needs both text-format support and CanStyleAlignment. Vertical
        // alignment below checks only the first.
        if (!SupportsTextFormat || !CanStyleAlignment)
        {
            return;
        }

        FormatTextAlignmentIndex = index;
        RaiseFormatChanged();
        // Same mapping as the FormatTextAlignmentIndex setter: 0 left, 2 right, 3 justify. Any
        // other value, including 1 or an out-of-range index, is reported as centered.
        var label = index switch
        {
            0 => "左对齐",
            2 => "右对齐",
            3 => "两端对齐",
            _ => "居中",
        };
        StatusText = "对齐方式：" + label;
    }

    public void SetFormatFill(string hex)
    {
        // Unlike the foreground setter, no RaiseFormatChanged call is made here.
        FormatFillHex = hex;
        StatusText = "填充颜色：" + hex;
    }

    public void SetFormatStroke(string hex)
    {
        FormatStrokeHex = hex;
        StatusText = "描边颜色：" + hex;
    }

    public void SetFormatBorderType(ElementBorderType type)
    {
        foreach (var element in ColorTargets)
        {
            // Only text, barcode and image elements take a border type. Tables and serial elements
            // in ColorTargets are left as they are.
            if (element is TextElement or BarcodeElement or ImageElement)
            {
                element.Border.Type = type;
            }
        }

        RaiseFormatChanged();
    }

    public void SetFormatVerticalAlign(int index)
    {
        if (!SupportsTextFormat)
        {
            return;
        }
        FormatTextVerticalAlignmentIndex = index;
        RaiseFormatChanged();
        // Mirrors the vertical setter: 0 top, 2 bottom, and anything else is reported as centered.
        var label = index switch
        {
            0 => "顶对齐",
            2 => "底对齐",
            _ => "垂直居中",
        };
        StatusText = "垂直对齐：" + label;
    }

    public int FormatTextAlignmentIndex
    {
        // Index scheme: 0 left, 1 center, 2 right, 3 justify. A null selected element gives a null
        // alignment, which falls into the default arm and reads as 1. A table defers to
        // StyleTextAlignmentIndex so StyleScope applies.
        get => FormatTarget switch
        {
            FormatTargetKind.Table => StyleTextAlignmentIndex,
            FormatTargetKind.Text => SelectedTextElement?.TextAlignment switch
            {
                TextAlignment.Left => 0,
                TextAlignment.Right => 2,
                TextAlignment.Justify => 3,
                _ => 1,
            },
            FormatTargetKind.Serial => SelectedSerialElement?.TextAlignment switch
            {
                TextAlignment.Left => 0,
                TextAlignment.Right => 2,
                TextAlignment.Justify => 3,
                _ => 1,
            },
            FormatTargetKind.Barcode => SelectedBarcodeElement?.TextAlignment switch
            {
                TextAlignment.Left => 0,
                TextAlignment.Right => 2,
                TextAlignment.Justify => 3,
                _ => 1,
            },
            _ => 1,
        };
        set
        {
            // Unknown indexes become Center, matching the getter's default of 1.
            var alignment = value switch
            {
                0 => TextAlignment.Left,
                2 => TextAlignment.Right,
                3 => TextAlignment.Justify,
                _ => TextAlignment.Center,
            };
            // Precondition: FormatTarget names Text, Serial or Barcode only while the matching
            // Selected… property is non-null, which the ! operators rely on. Other targets ignore
            // the value. The table receives the raw index because StyleTextAlignmentIndex does its
            // own mapping. Callers raise the change notifications.
            switch (FormatTarget)
            {
                case FormatTargetKind.Table: StyleTextAlignmentIndex = value; break;
                case FormatTargetKind.Text: SelectedTextElement!.TextAlignment = alignment; break;
                case FormatTargetKind.Serial: SelectedSerialElement!.TextAlignment = alignment; break;
                case FormatTargetKind.Barcode: SelectedBarcodeElement!.TextAlignment = alignment; break;
            }
        }
    }

    public int FormatTextVerticalAlignmentIndex
    {
        // Barcodes have only two text positions. TextAtTop reads as 0, anything else reads as 2,
        // and so does no selected barcode, so a barcode never reports 1.
        get => FormatTarget switch
        {
            FormatTargetKind.Table => StyleTextVerticalAlignmentIndex,
            FormatTargetKind.Text => SelectedTextElement?.TextVerticalAlignment switch
            {
                VerticalAlignment.Top => 0,
                VerticalAlignment.Bottom => 2,
                _ => 1,
            },
            FormatTargetKind.Serial => SelectedSerialElement?.TextVerticalAlignment switch
            {
                VerticalAlignment.Top => 0,
                VerticalAlignment.Bottom => 2,
                _ => 1,
            },
            FormatTargetKind.Barcode => SelectedBarcodeElement is { } barcode
                ? barcode.TextAtTop ? 0 : 2
                : 2,
            _ => 1,
        };
        set
        {
            var alignment = value switch
            {
                0 => VerticalAlignment.Top,
                2 => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Center,
            };
            switch (FormatTarget)
            {
                case FormatTargetKind.Table: StyleTextVerticalAlignmentIndex = value; break;
                case FormatTargetKind.Text: SelectedTextElement!.TextVerticalAlignment = alignment; break;
                case FormatTargetKind.Serial: SelectedSerialElement!.TextVerticalAlignment = alignment; break;
                // For a barcode, 0 puts the text on top and both 1 and 2 put it at the bottom.
                case FormatTargetKind.Barcode: SetBarcodeTextPlacement(value); break;
            }
        }
    }

    private void SetBarcodeTextPlacement(int index)
    {
        if (SelectedBarcodeElement is not { } barcode)
        {
            return;
        }

        barcode.TextAtTop = index == 0;
    }

    public int FormatTextWrappingIndex
    {
        // Only TextWrapping.Wrap on a text element reads as 1. Any other wrapping mode, or a
        // serial or barcode target, reads as 0.
        get => SelectedTextElement?.TextWrapping == TextWrapping.Wrap ? 1 : 0;
        set
        {
            if (SelectedTextElement is not { } el)
            {
                return;
            }

            // Any value other than 1 turns wrapping off.
            el.TextWrapping = value == 1 ? TextWrapping.Wrap : TextWrapping.NoWrap;
        }
    }

    public double FormatLineHeight
    {
        // Falls back to 1.2 when no text element is selected.
        get => SelectedTextElement?.LineHeight ?? 1.2;
        set
        {
            // Zero and negative line heights are dropped silently. Example: 0 leaves the current
            // value in place.
            if (SelectedTextElement is not { } el || value <= 0)
            {
                return;
            }

            el.LineHeight = value;
            // This is the only setter here that raises its own change notification.
            OnPropertyChanged(nameof(FormatLineHeight));
        }
    }

    public double FormatLetterSpacing
    {
        get => SelectedTextElement?.LetterSpacing ?? 0;
        // There is no range check, so negative spacing is passed through.
        set
        {
            if (SelectedTextElement is not { } el)
            {
                return;
            }

            el.LetterSpacing = value;
        }
    }

    /// <summary>
    /// Every bound property that depends on the selection or FormatTarget must be listed here, or
    /// its control will not refresh after a change. RaiseCellStyleChanged also ends here.
    /// </summary>
    private void RaiseFormatChanged()
    {
        OnPropertyChanged(nameof(FormatTarget));
        OnPropertyChanged(nameof(SupportsTextFormat));
        OnPropertyChanged(nameof(SupportsItalicUnderline));
        OnPropertyChanged(nameof(SupportsTextWrapping));
        OnPropertyChanged(nameof(SupportsTextColor));
        OnPropertyChanged(nameof(SupportsVerticalAlign));
        OnPropertyChanged(nameof(SupportsVerticalCenter));
        OnPropertyChanged(nameof(IsTableFormatTarget));
        OnPropertyChanged(nameof(FormatFontFamily));
        OnPropertyChanged(nameof(FormatFontSize));
        OnPropertyChanged(nameof(FormatFontSizePt));
        OnPropertyChanged(nameof(FormatBold));
        OnPropertyChanged(nameof(FormatItalic));
        OnPropertyChanged(nameof(FormatUnderline));
        OnPropertyChanged(nameof(FormatForegroundHex));
        OnPropertyChanged(nameof(FormatForegroundBrush));
        OnPropertyChanged(nameof(FormatTextAlignmentIndex));
        OnPropertyChanged(nameof(FormatTextVerticalAlignmentIndex));
        OnPropertyChanged(nameof(FormatTextWrappingIndex));
        OnPropertyChanged(nameof(FormatLineHeight));
        OnPropertyChanged(nameof(FormatLetterSpacing));
        OnPropertyChanged(nameof(SupportsLetterSpacing));
        OnPropertyChanged(nameof(SupportsFillColor));
        OnPropertyChanged(nameof(SupportsStrokeColor));
        OnPropertyChanged(nameof(FormatFillHex));
        OnPropertyChanged(nameof(FormatFillBrush));
        OnPropertyChanged(nameof(FormatStrokeHex));
        OnPropertyChanged(nameof(FormatStrokeBrush));
        OnPropertyChanged(nameof(FormatAlignLeftActive));
        OnPropertyChanged(nameof(FormatAlignCenterActive));
        OnPropertyChanged(nameof(FormatAlignRightActive));
        OnPropertyChanged(nameof(FormatAlignJustifyActive));
        OnPropertyChanged(nameof(FormatVAlignTopActive));
        OnPropertyChanged(nameof(FormatVAlignCenterActive));
        OnPropertyChanged(nameof(FormatVAlignBottomActive));
        OnPropertyChanged(nameof(FormatWrapActive));
        OnPropertyChanged(nameof(SelectedBorderDashIndex));
        OnPropertyChanged(nameof(SelectedBorderCompoundIndex));
        OnPropertyChanged(nameof(SelectedBorderJoinIndex));
    }

    public int StyleTextAlignmentIndex
    {
        get
        {
            // Table scope reads the table's own alignment. Every other scope reads SelectedCell's
            // ResolvedTextAlignment. A missing table or cell gives null, which reads as 1
            // (center).
            var alignment = StyleScope == StyleScopeKind.Table
                ? SelectedTable?.TextAlignment
                : SelectedCell?.ResolvedTextAlignment;
            return alignment switch
            {
                TextAlignment.Left => 0,
                TextAlignment.Right => 2,
                TextAlignment.Justify => 3,
                _ => 1,
            };
        }
        set
        {
            var alignment = value switch
            {
                0 => TextAlignment.Left,
                2 => TextAlignment.Right,
                3 => TextAlignment.Justify,
                _ => TextAlignment.Center,
            };
            // Alignment has no per-span form, so the span action does nothing. In Characters scope
            // the call still reaches ApplySpanStyle with that empty action.
            ApplyStyle(
                table => table.TextAlignment = alignment,
                cell => cell.TextAlignment = alignment,
                _ => { });
        }
    }

    public int StyleTextVerticalAlignmentIndex
    {
        get
        {
            var alignment = StyleScope == StyleScopeKind.Table
                ? SelectedTable?.TextVerticalAlignment
                : SelectedCell?.ResolvedTextVerticalAlignment;
            return alignment switch
            {
                VerticalAlignment.Top => 0,
                VerticalAlignment.Bottom => 2,
                _ => 1,
            };
        }
        set
        {
            var alignment = value switch
            {
                0 => VerticalAlignment.Top,
                2 => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Center,
            };
            ApplyStyle(
                table => table.TextVerticalAlignment = alignment,
                cell => cell.TextVerticalAlignment = alignment,
                _ => { });
        }
    }

    [RelayCommand(CanExecute = nameof(CanClearStyleOverride))]
    private void ClearStyleOverride()
    {
        // Table scope resets every cell's own style and spans. Characters scope sets six span
        // properties to null within the character range. Any other scope resets only the selected
        // cells.
        switch (StyleScope)
        {
            case StyleScopeKind.Table:
                if (SelectedTable is { } table)
                {
                    foreach (var cell in table.Cells)
                    {
                        cell.ClearOwnStyle();
                        cell.ClearSpans();
                    }
                }
                break;

            case StyleScopeKind.Characters:
                // With no SelectedCell this does nothing, but the notifications and status below
                // still run.
                SelectedCell?.ApplySpanStyle(_charSelStart, _charSelLength, span =>
                {
                    span.Bold = null;
                    span.Italic = null;
                    span.Underline = null;
                    span.FontFamily = null;
                    span.FontSize = null;
                    span.Foreground = null;
                });
                break;

            default:
                foreach (var cell in SelectedCells)
                {
                    cell.ClearOwnStyle();
                    cell.ClearSpans();
                }
                break;
        }

        RaiseCellStyleChanged();
        StatusText = Loc.T("Msg:DocClearedOverrideToInherited");
    }

    private void ApplyStyle(
        Action<TableElement> setTable,
        Action<TableCell> setCell,
        Action<TextStyleSpan> setSpan)
    {
        // A missing table, missing cell or empty cell selection returns early and skips
        // RaiseCellStyleChanged.
        switch (StyleScope)
        {
            case StyleScopeKind.Table:
                if (SelectedTable is not { } table)
                {
                    return;
                }
                setTable(table);
                // After the table value is written, each cell's own style and spans are cleared,
                // so no cell-level or span-level setting remains beside it.
                foreach (var cell in table.Cells)
                {
                    cell.ClearOwnStyle();
                    cell.ClearSpans();
                }
                break;

            case StyleScopeKind.Characters:
                if (SelectedCell is not { } single)
                {
                    return;
                }
                single.ApplySpanStyle(_charSelStart, _charSelLength, setSpan);
                break;

            default:
                if (SelectedCells.Count == 0)
                {
                    return;
                }
                // The cell value is written first and that cell's spans are cleared afterward. Any
                // character-level setting in those cells is therefore dropped.
                foreach (var cell in SelectedCells)
                {
                    setCell(cell);
                    cell.ClearSpans();
                }
                break;
        }

        RaiseCellStyleChanged();
    }

    private void RaiseCellStyleChanged()
    {
        OnPropertyChanged(nameof(SelectedCell));
        OnPropertyChanged(nameof(StyleScope));
        OnPropertyChanged(nameof(StyleScopeHint));
        OnPropertyChanged(nameof(CanStyleAlignment));
        OnPropertyChanged(nameof(CanClearStyleOverride));
        OnPropertyChanged(nameof(StyleBold));
        OnPropertyChanged(nameof(StyleItalic));
        OnPropertyChanged(nameof(StyleUnderline));
        OnPropertyChanged(nameof(StyleFontFamily));
        OnPropertyChanged(nameof(StyleFontSize));
        OnPropertyChanged(nameof(StyleForegroundHex));
        OnPropertyChanged(nameof(StyleForegroundBrush));
        OnPropertyChanged(nameof(StyleTextAlignmentIndex));
        OnPropertyChanged(nameof(StyleTextVerticalAlignmentIndex));
        // ClearStyleOverrideCommand re-queries CanClearStyleOverride here. RaiseFormatChanged then
        // refreshes the format toolbar as well.
        ClearStyleOverrideCommand.NotifyCanExecuteChanged();
        RaiseFormatChanged();
    }

    // ---- 单元格多选（表格内容编辑）----

    public string CellSelectionInfo
    {
        get
        {
            if (_cellSelectionTable is null) return "先在画布上选中表格";
            if (SelectedCells.Count == 0) return "单击单元格选中；拖动或 Shift+单击可框选多个";
            var (r0, c0, r1, c1) = CellBounds();
            // A single merged cell shows its own span, because bounds built from one cell's Row
            // and Column would always read 1 × 1.
            if (SelectedCells.Count == 1 && SelectedCells[0] is { IsMerged: true } only)
            {
                return $"合并单元格：{only.RowSpan} 行 × {only.ColumnSpan} 列";
            }
            // Example: cells at (1,1) and (2,3) give r0=1, r1=2, c0=1, c1=3, so the text reads 2
            // rows × 3 columns with the count of selected cells in parentheses.
            return $"已选中 {r1 - r0 + 1} 行 × {c1 - c0 + 1} 列（{SelectedCells.Count} 格）";
        }
    }

    public bool CanMergeCells
    {
        get
        {
            var table = _cellSelectionTable;
            // At least two selected cells are needed. table.CanMerge decides whether the bounding
            // rectangle can be merged.
            if (table is null || SelectedCells.Count < 2)
            {
                return false;
            }
            var (r0, c0, r1, c1) = CellBounds();
            return table.CanMerge(r0, c0, r1, c1);
        }
    }

    public bool CanSplitCells => SelectedCells.Any(c => c.IsMerged);

    /// <summary>
    /// Uses only each cell's Row and Column, not its spans. Precondition: SelectedCells is
    /// non-empty, because Min and Max throw InvalidOperationException on an empty sequence. Every
    /// caller here checks the count first.
    /// </summary>
    private (int R0, int C0, int R1, int C1) CellBounds()
    {
        var r0 = SelectedCells.Min(c => c.Row);
        var r1 = SelectedCells.Max(c => c.Row);
        var c0 = SelectedCells.Min(c => c.Column);
        var c1 = SelectedCells.Max(c => c.Column);
        return (r0, c0, r1, c1);
    }

    public bool IsCellInSelection(TableElement table, int row, int col)
    {
        // A position in a different table, or any position when no cell is selected, is never in
        // the selection.
        if (!ReferenceEquals(_cellSelectionTable, table) || SelectedCells.Count == 0)
        {
            return false;
        }

        // The position is mapped through AnchorAt, so any grid position that resolves to a
        // selected cell counts as selected.
        var anchor = table.AnchorAt(row, col);
        return anchor is not null && SelectedCells.Contains(anchor);
    }

    /// <summary>右键菜单：若尚未选中该单元格则先选中。</summary>
    public void PrepareTableCellContextMenu(TableElement table, int row, int col)
    {
        if (IsCellInSelection(table, row, col))
        {
            return;
        }

        // A right-click outside the current selection replaces both the element selection and the
        // cell selection with that one cell.
        SelectElement(table, isAdditive: false);
        SelectCells(table, row, col, extend: false);
    }

    public void SelectCells(TableElement table, int row, int col, bool extend)
    {
        // Switching tables drops the old selection. The character selection is cleared on every
        // call.
        if (!ReferenceEquals(_cellSelectionTable, table))
        {
            ClearCellSelection();
        }
        ClearCellCharSelection();
        SetCellSelectionTable(table);

        // The anchor moves only for a plain click or an empty selection. Extending keeps it.
        // Example: anchor (1,1) followed by an extend at (3,0) selects rows 1–3 and columns 0–1.
        if (!extend || SelectedCells.Count == 0)
        {
            _cellAnchorRow = row;
            _cellAnchorCol = col;
        }

        ApplyCellRange(table, _cellAnchorRow, _cellAnchorCol, row, col);
        RaiseCellSelectionChanged();
        StatusText = CellSelectionInfo;
    }

    private void ApplyCellRange(TableElement table, int r1, int c1, int r2, int c2)
    {
        // Old cells lose their highlight flag before the list is emptied, so no cell stays marked.
        foreach (var old in SelectedCells)
        {
            old.IsCellSelected = false;
        }
        SelectedCells.Clear();

        var minRow = Math.Min(r1, r2);
        var maxRow = Math.Max(r1, r2);
        var minCol = Math.Min(c1, c2);
        var maxCol = Math.Max(c1, c2);

        for (var r = minRow; r <= maxRow; r++)
        {
            for (var c = minCol; c <= maxCol; c++)
            {
                var cell = table.AnchorAt(r, c);
                // Positions with no cell are skipped. The Contains check keeps a cell that
                // AnchorAt returns for several positions from being added twice.
                if (cell is not null && !SelectedCells.Contains(cell))
                {
                    cell.IsCellSelected = true;
                    SelectedCells.Add(cell);
                }
            }
        }
    }

    public void ClearCellSelection()
    {
        // The character selection and table reference are cleared before the cell flags.
        ClearCellCharSelection();
        SetCellSelectionTable(null);
        foreach (var cell in SelectedCells)
        {
            cell.IsCellSelected = false;
        }
        SelectedCells.Clear();
        RaiseCellSelectionChanged();
    }

    private void RaiseCellSelectionChanged()
    {
        OnPropertyChanged(nameof(CellSelectionInfo));
        OnPropertyChanged(nameof(HasCellSelection));
        OnPropertyChanged(nameof(CanMergeCells));
        OnPropertyChanged(nameof(CanSplitCells));
        MergeCellsCommand.NotifyCanExecuteChanged();
        SplitCellsCommand.NotifyCanExecuteChanged();
        // Cascades to RaiseCellStyleChanged and from there to RaiseFormatChanged, so the style and
        // format toolbars follow the new selection.
        RaiseCellStyleChanged();
    }

    [RelayCommand(CanExecute = nameof(CanMergeCells))]
    private void MergeCells()
    {
        var table = _cellSelectionTable;
        if (table is null || SelectedCells.Count == 0)
        {
            return;
        }

        // Bounds and the "before" snapshot are taken before Merge changes the grid. A failed merge
        // returns without adding an undo entry.
        var (r0, c0, r1, c1) = CellBounds();
        var before = table.CaptureCells();
        if (!table.Merge(r0, c0, r1, c1))
        {
            return;
        }

        var after = table.CaptureCells();
        UndoStack.Execute(new TableCellsCommand(table, before, after));
        // Re-selects the top-left position, which after the merge is the merged cell.
        SelectCells(table, r0, c0, extend: false);
        StatusText = Loc.T("Msg:DocCellsMerged");
    }

    [RelayCommand(CanExecute = nameof(CanSplitCells))]
    private void SplitCells()
    {
        var table = _cellSelectionTable;
        if (table is null)
        {
            return;
        }

        // Positions are read before any split, because splitting changes the cells. One
        // before/after snapshot pair makes all the splits undo as one step.
        var anchors = SelectedCells.Where(c => c.IsMerged).Select(table.PositionOf).ToList();
        if (anchors.Count == 0)
        {
            return;
        }

        var before = table.CaptureCells();
        foreach (var (r, c) in anchors)
        {
            table.Split(r, c);
        }
        var after = table.CaptureCells();
        UndoStack.Execute(new TableCellsCommand(table, before, after));

        // The new selection spans only the former merged cells' top-left positions. Example:
        // merged cells at (0,0) and (2,3) give rows 0–2 and columns 0–3.
        var r0 = anchors.Min(a => a.Item1);
        var c0 = anchors.Min(a => a.Item2);
        var r1 = anchors.Max(a => a.Item1);
        var c1 = anchors.Max(a => a.Item2);
        _cellAnchorRow = r0;
        _cellAnchorCol = c0;
        ApplyCellRange(table, r0, c0, r1, c1);
        RaiseCellSelectionChanged();
        StatusText = Loc.T("Msg:DocCellsSplit");
    }

    [RelayCommand]
    private void SelectAllCells()
    {
        // Works on SelectedTable, not on _cellSelectionTable, and selects the whole grid from
        // (0,0) to (Rows−1, Columns−1).
        var table = SelectedTable;
        if (table is null)
        {
            return;
        }

        ClearCellSelection();
        SetCellSelectionTable(table);
        _cellAnchorRow = 0;
        _cellAnchorCol = 0;
        ApplyCellRange(table, 0, 0, table.Rows - 1, table.Columns - 1);
        RaiseCellSelectionChanged();
        StatusText = CellSelectionInfo;
    }

    /// <summary>
    /// origins holds each element's position before the drag.
    /// </summary>
    public void CommitDrag(Dictionary<ElementBase, (double X, double Y)> origins)
    {
        var commands = new List<IUndoableCommand>();
        foreach (var (element, origin) in origins)
        {
            // A move of 0.5 or less on both axes is not recorded. Example: a shift of 0.4 and 0.3
            // is skipped, while 0.6 on either axis is kept.
            if (Math.Abs(element.X - origin.X) > 0.5 || Math.Abs(element.Y - origin.Y) > 0.5)
            {
                commands.Add(new MoveElementCommand(element, origin.X, origin.Y, element.X, element.Y));
            }
        }

        // A single move is pushed on its own. Several moves are wrapped in one CompositeCommand so
        // one undo reverts the whole drag. No moves push nothing.
        if (commands.Count == 1)
        {
            UndoStack.Execute(commands[0]);
        }
        else if (commands.Count > 1)
        {
            UndoStack.Execute(new CompositeCommand(commands.ToArray()));
        }
    }
}
