/*
 * Drives in-place text editing on the canvas, its variable and function suggestion popup, and
 * renaming of document tabs and page templates. An inline edit is tracked by _editingBox plus
 * either _editingElement or _editingCell. The key, focus-loss and suggestion handlers check a box
 * against that state, then route to CommitInlineEdit or CancelInlineEdit, and both of these end in
 * EndInlineEdit, which clears the state and shows the selection overlay again. Suggestions are
 * rebuilt on every text or caret change; _suggestRefreshing blocks re-entry while the list is
 * refilled, and _suggestJustAccepted swallows the TextChanged caused by inserting a choice.
 * Renames save the old name before setting IsEditingName, then commit on Enter or focus loss,
 * falling back to the saved name when the new one is blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using BelreLia.Abp.Localization;
using BelreLia.Commands;
using BelreLia.Core.Integration;
using BelreLia.Core.Scripting;
using BelreLia.Models;
using BelreLia.ViewModels;
using Labeling.Documents;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    #region 编辑覆盖层

    /// <summary>
    /// A box counts as the editing box if it is _editingBox itself, or if its DataContext is the
    /// element or cell being edited, so a templated TextBox bound to that element or cell also
    /// matches.
    /// </summary>
    private bool IsEditingBox(TextBox tb)
        => ReferenceEquals(tb, _editingBox)
           || (_editingElement != null && ReferenceEquals(tb.DataContext, _editingElement))
           || (_editingCell != null && ReferenceEquals(tb.DataContext, _editingCell));

    /// <summary>
    /// Walks from v up through its visual ancestors, v included, and returns true at the first
    /// TextBox that belongs to the current edit.
    /// </summary>
    private bool IsInsideEditingBox(Visual v)
    {
        for (Visual? c = v; c != null; c = c.GetVisualParent())
        {
            if (c is TextBox tb && IsEditingBox(tb)) return true;
        }
        return false;
    }

    /// <summary>
    /// Enter=确认（⇧↵换行保留）、Esc=取消；在输入框隧道阶段处理。
    /// </summary>
    private void OnInlineEditKeyDown(object? sender, KeyEventArgs e)
    {
        // Key events from text boxes that are not part of the current edit pass through untouched.
        if (sender is not TextBox tb || !IsEditingBox(tb)) return;

        // 中文等输入法组字时（合成文本未上屏 / IsHandlingIMEMessage），Enter/Esc
        // 是专属于输入法的按键，须交给输入法而不拦截，否则会被错打成直击确认/取消并吃掉组字。
        if (HasImeComposition(tb)) return;

        // While the suggestion list is shown, Enter, Tab, Up, Down and Esc drive the list instead
        // of the edit. Esc here only closes the list, so a second Esc is needed to cancel the
        // edit.
        if (InlineSuggestVisible && _suggestList is { } suggestList)
        {
            switch (e.Key)
            {
                case Key.Enter:
                case Key.Tab:
                    AcceptInlineSuggestion();
                    e.Handled = true;
                    return;
                case Key.Up:
                    MoveInlineSuggest(suggestList, -1);
                    e.Handled = true;
                    return;
                case Key.Escape:
                    HideInlineSuggest();
                    e.Handled = true;
                    return;
                case Key.Down:
                    MoveInlineSuggest(suggestList, 1);
                    e.Handled = true;
                    return;
            }
        }

        if (e.Key == Key.Enter)
        {
            // Shift+Enter returns without setting Handled, which leaves the key to the TextBox
            // itself.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
            CommitInlineEdit();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CancelInlineEdit();
            e.Handled = true;
        }
    }

    /// <summary>把统一的文本框编辑键处理挂到输入框上（编辑开始时 / 指针事件里按需调用）。</summary>
    private void AttachInlineKeyHandler(TextBox tb)
    {
        // Removing before adding means repeated calls on the same box never attach the handler
        // twice. Tunnel routing lets it see Enter and Esc before the TextBox handles them.
        tb.RemoveHandler(InputElement.KeyDownEvent, OnInlineEditKeyDown);
        tb.AddHandler(InputElement.KeyDownEvent, OnInlineEditKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>该输入框当前是否处于输入法组字状态（有待上屏的合成文本）。</summary>
    private static bool HasImeComposition(TextBox tb)
    {
        // Preedit text is the IME composition that has not been committed yet; only the first
        // TextPresenter under the box is checked.
        TextPresenter? pres = tb.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
        return pres is { PreeditText.Length: > 0 };
    }

    /// <summary>失焦 = 确认编辑（点编辑器外任何地方，含画布空白）；Esc 通过聚焦转移后再触发取消。</summary>
    private void OnInlineEditLostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is not TextBox tb || !IsEditingBox(tb)) return;
        // 焦点只是换到编辑器内部的其他原生控件（下拉菜单/滑块）不算失焦确认。
        if (e.NewFocusedElement is Visual nv && IsInsideElementEditOverlay(nv))
            return;
        // 进入编辑的刚那一刻若有残留鼠标按下事件，会抢走焦点把编辑器刚建出来的文本框马上关掉（单击进编辑/第二次点击才显示）。
        // 此时把焦点拉回文本框，让这次编辑稳住；超过宽限期仍失焦则视为用户真实操作再正常确认。
        if (HasInlineEdit
            && Environment.TickCount - _inlineEditCreatedAt < SpuriousFocusLossWindowMs
            && _inlineEditFocusRestores < 3)
        {
            // Restores are capped at three and are only allowed within SpuriousFocusLossWindowMs
            // of the edit's creation. The Focus call is posted at Input priority so it runs after
            // the stray pointer press has finished moving focus.
            _inlineEditFocusRestores++;
            TextBox? box = _editingBox;
            Dispatcher.UIThread.Post(() => box?.Focus(NavigationMethod.Pointer),
                DispatcherPriority.Input);
            return;
        }
        // Once the grace window has passed or three restores have been used, losing focus is
        // treated as a real commit.
        CommitInlineEdit();
    }

    /// <summary>检查目标是否位于元素编辑覆盖层内。</summary>
    private bool IsInsideElementEditOverlay(Visual control)
    {
        // Walks up the visual ancestors and returns true if any of them is the edit overlay layer.
        for (Visual? v = control; v != null; v = v.GetVisualParent())
            if (ReferenceEquals(v, _elementEditOverlayLayer)) return true;
        return false;
    }

    /// <summary>确认：把编辑文本提交进元素数据。</summary>
    private void CommitInlineEdit()
    {
        if (!HasInlineEdit) return;
        TextBox? box = _editingBox;
        ElementBase? element = _editingElement;
        TableCell? cell = _editingCell;
        // If the box is already gone, the text falls back to the original, so a cell commit then
        // sees no change and pushes no undo entry.
        string text = box?.Text ?? _editingOriginal;

        if (element is not null && Vm is { } vm)
        {
            // CommitContentEdit reports whether anything was applied, and the status text is set
            // only in that case. The message differs for barcodes.
            if (vm.CommitContentEdit(element, text))
                vm.StatusText = element is BarcodeElement ? Loc.T("Msg:MiscBarcodeContentUpdated") : Loc.T("Msg:MiscTextUpdated");
        }
        else if (cell != null && text != _editingOriginal)
        {
            // 只在文本实际有变化时才入撤销栈。
            cell.Text = text;
            // The cell already holds the new text when the command is pushed; the command carries
            // both the old and the new text for undo.
            Vm?.UndoStack.Execute(new TableCellTextCommand(cell, _editingOriginal, text));
            // The table that owns the cell is refreshed so its rendered content matches the new
            // text.
            if (cell.Owner is { } table)
                Vm?.RefreshElementContent(table);

            if (Vm != null)
                Vm.StatusText = Loc.T("Msg:MiscCellContentUpdated");
        }
        // EndInlineEdit runs even when nothing changed, so a commit always leaves edit mode.
        EndInlineEdit();
    }

    /// <summary>取消：丢弃修改，恢复原文。</summary>
    private void CancelInlineEdit()
    {
        if (!HasInlineEdit) return;
        // The box is reset first. For element edits it is then overwritten with the editor text
        // that CancelContentEdit has just reverted.
        if (_editingBox != null) _editingBox.Text = _editingOriginal;
        if (_editingElement is not null)
        {
            // 内容编辑器里的脚本是给元素用的,取消时一并回退,免得残留的文本被误当成这个元素的脚本。
            Vm?.CancelContentEdit(_editingElement);
            if (_editingBox != null)
                _editingBox.Text = Vm?.ElementContentEditorText ?? _editingOriginal;
        }
        else if (_editingCell != null) _editingCell.Text = _editingOriginal;
        EndInlineEdit();
    }

    /// <summary>结束编辑：隐藏输入框、退出编辑态。</summary>
    private void EndInlineEdit()
    {
        // Editing flags are cleared and the box handlers are detached before the fields are
        // nulled, so later text or caret changes on this box no longer reach the suggestion code.
        if (_editingElement != null)
            SetElementEditing(_editingElement, false);
        if (_editingCell != null)
            _editingCell.IsEditing = false;
        if (_editingBox != null)
        {
            _editingBox.TextChanged -= OnInlineEditTextChanged;
            _editingBox.PropertyChanged -= OnInlineEditBoxPropertyChanged;
        }
        HideInlineSuggest();
        if (_elementEditOverlayLayer != null)
            _elementEditOverlayLayer.IsVisible = false;
        _editingElement = null;
        _editingCell = null;
        _editingBox = null;

        // The view model is told the edit has ended, and the soft keyboard height is applied
        // again.
        Vm?.EndCellEdit();
        if (Vm != null)
        {
            Vm.IsCanvasInlineEditing = false;
            Vm.ApplySoftKeyboardHeight();
        }
        if (_selectionOverlay != null)
            _selectionOverlay.IsVisible = true;
    }

    /// <summary>关闭编辑：有进行中的编辑时提交。</summary>
    private void CloseInlineEdit()
    {
        // Does nothing when no edit is in progress.
        if (HasInlineEdit) CommitInlineEdit();
    }
    #endregion

    #region 文字编辑联想与函数辅助

    private void HookInlineSuggest(TextBox tb)
    {
        // Each handler is unsubscribed before it is subscribed, so hooking the same box twice
        // never stacks duplicate handlers.
        tb.TextChanged -= OnInlineEditTextChanged;
        tb.TextChanged += OnInlineEditTextChanged;
        tb.PropertyChanged -= OnInlineEditBoxPropertyChanged;
        tb.PropertyChanged += OnInlineEditBoxPropertyChanged;
        HideInlineSuggest();
    }

    private void OnInlineEditBoxPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only caret moves are handled here; text changes reach UpdateInlineSuggest through
        // OnInlineEditTextChanged.
        if (e.Property != TextBox.CaretIndexProperty)
            return;

        // Caret changes raised while the list is being refilled are ignored.
        if (sender is TextBox tb && !_suggestRefreshing)
            UpdateInlineSuggest(tb);
    }

    /// <summary>
    /// 编辑文字时的本地联想：数据变量 <c>{...}</c> 与脚本函数。
    /// </summary>
    private void OnInlineEditTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox tb) return;

        // A text element updates its editor width basis from the current text before suggestions
        // are recalculated.
        if (_editingElement is TextElement editingText)
            editingText.SetEditorWidthBasis(tb.Text);

        UpdateInlineSuggest(tb);
    }

    private void UpdateInlineSuggest(TextBox tb)
    {
        if (_suggestCard == null || _suggestList == null)
            return;
        if (_suggestRefreshing)
            return;
        if (!HasInlineEdit || !ReferenceEquals(tb, _editingBox))
        {
            HideInlineSuggest();
            return;
        }
        if (_suggestJustAccepted)
        {
            // 应用联想刚改写文本产生的 TextChanged:本轮已结束,这里只消耗这一次事件,
            // 不再重建联想。否则函数 InsertText 里残留的 {} 末尾时刻存在(如 "rand_int({})"),
            // 正好被下面的 brace 检测识别,联想列表会立刻弹回来。
            _suggestJustAccepted = false;
            HideInlineSuggest();
            return;
        }

        // The caret is clamped so the slicing below stays inside the text.
        string text = tb.Text ?? string.Empty;
        int caret = Math.Clamp(tb.CaretIndex, 0, text.Length);
        bool brace = false;
        int start = 0;

        // Searches backward from the character before the caret for the nearest '{'.
        int openBrace = caret > 0 ? text.LastIndexOf('{', caret - 1) : -1;
        if (openBrace >= 0)
        {
            int closeBrace = text.IndexOf('}', openBrace);
            // Brace mode applies only if that '{' has no '}' before the caret. Example: in "Hi
            // {na" with the caret at 6, '{' is at 3 and there is no '}', so start is 3 and the
            // token is "{na". In "{na}" with the caret at 2, the '}' at 3 lies past the caret, so
            // the token is "{n".
            if (closeBrace < 0 || closeBrace > caret)
            {
                brace = true;
                start = openBrace;
            }
        }

        if (!brace)
        {
            // Scans back over letters, digits and '_'. In "x + ran" with the caret at 7, i stops
            // at 4 and the token is "ran". An empty word, or a word right after '{' (such as the
            // caret at 3 in "{na}"), hides the list.
            int i = caret;
            while (i > 0 && (char.IsLetterOrDigit(text[i - 1]) || text[i - 1] == '_')) i--;
            if (i == caret || (i > 0 && text[i - 1] == '{'))
            {
                HideInlineSuggest();
                return;
            }
            start = i;
        }

        string token = text[start..caret];
        // Overly long tokens get no suggestions.
        if (token.Length > MaxSuggestTokenLength)
        {
            HideInlineSuggest();
            return;
        }

        // In brace mode the leading '{' is dropped, and the prefix is trimmed.
        string prefix = (brace ? token[1..] : token).Trim();
        var items = BuildSuggestions(prefix, brace);
        if (items.Count == 0)
        {
            HideInlineSuggest();
            return;
        }

        // The mode, token and start are saved so AcceptInlineSuggestion can replace the range from
        // _suggestTokenStart to the caret.
        _suggestBraceMode = brace;
        _suggestToken = token;
        _suggestTokenStart = start;

        // Refilling the items and setting the selection can raise caret and selection events that
        // would re-enter this method; try/finally makes sure the flag is always cleared.
        _suggestRefreshing = true;
        try
        {
            _suggestItems.Clear();
            foreach (var item in items) _suggestItems.Add(item);
            if (_suggestTitle != null)
                _suggestTitle.Text = Loc.T(brace ? "Prop2:Variable" : "Prop2:Function");
            // The first item is preselected so Enter or Tab accepts it at once.
            _suggestList.SelectedIndex = 0;
            _suggestCard.IsVisible = true;
            PlaceInlineSuggest(tb);
        }
        finally
        {
            _suggestRefreshing = false;
        }
    }

    private List<InlineSuggestItem> BuildSuggestions(string prefix, bool braceMode)
    {
        var result = new List<InlineSuggestItem>();
        // Variables match case-insensitively by substring, and an empty prefix lists them all;
        // both modes stop at eight items.
        string key = prefix.ToLowerInvariant();
        if (braceMode)
        {
            foreach (string field in (IEnumerable<string>?)Vm?.ScriptVariables ?? System.Array.Empty<string>())
            {
                if (key.Length > 0 && !field.ToLowerInvariant().Contains(key))
                    continue;
                result.Add(new InlineSuggestItem
                {
                    Title = "{" + field + "}",
                    Detail = FieldPreview(field),
                    Insert = "{" + field + "}",
                });
                if (result.Count >= 8) break;
            }
            return result;
        }

        // In function mode, an empty prefix or a missing view model yields no suggestions.
        if (key.Length == 0 || Vm == null)
            return result;
        foreach (ScriptFunctionInfo fn in Vm.ScriptFunctions)
        {
            if (!fn.Name.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                continue;
            result.Add(FunctionItem(fn));
            if (result.Count >= 8) break;
        }
        // Substring matches are tried only when no function name starts with the prefix.
        if (result.Count == 0)
        {
            foreach (ScriptFunctionInfo fn in Vm.ScriptFunctions)
            {
                if (!fn.Name.Contains(key, StringComparison.OrdinalIgnoreCase))
                    continue;
                result.Add(FunctionItem(fn));
                if (result.Count >= 8) break;
            }
        }
        return result;

        // CaretOffset is the name length plus one. For "rand_int" that is 9, which lands just
        // after "rand_int(" when the insert text begins that way.
        InlineSuggestItem FunctionItem(ScriptFunctionInfo fn)
            => new()
            {
                Title = fn.Signature,
                Detail = fn.Description,
                Insert = fn.InsertText,
                CaretOffset = fn.Name.Length + 1,
                IsFunction = true,
            };
    }

    private string FieldPreview(string name)
    {
        // The preview shows the field's current data-source value, or the placeholder "字段" when
        // that value is null or empty.
        string? value = Vm?.DataSourceService.GetFieldValue(name);
        return string.IsNullOrEmpty(value) ? "字段" : value;
    }

    private void PlaceInlineSuggest(TextBox tb)
    {
        Canvas? layer = _elementEditOverlayLayer;
        Border? card = _suggestCard;
        if (layer == null || card == null || !card.IsVisible)
            return;

        // Bounds is used first, then DesiredSize. If both are empty the card has not been measured
        // yet, so placement is retried at Loaded priority.
        Size cardSize = card.Bounds.Size;
        if (cardSize.Width <= 0 || cardSize.Height <= 0)
            cardSize = card.DesiredSize;
        if (cardSize.Width <= 0 || cardSize.Height <= 0)
        {
            Dispatcher.UIThread.Post(() => PlaceInlineSuggest(tb), DispatcherPriority.Loaded);
            return;
        }

        Rect layerBounds = layer.Bounds;

        // The anchor is the container of the edited element, of the cell's owning table, or of the
        // selected element; the text box is used only if no container is found.
        ElementBase? element = _editingElement ?? _editingCell?.Owner ?? Vm?.SelectedElement;
        Control? container = element == null ? null : FindElementContainer(element);
        var anchor = container ?? tb;

        Point? bl = anchor.TranslatePoint(new Point(0, anchor.Bounds.Height), layer);
        Point? tl = anchor.TranslatePoint(new Point(0, 0), layer);
        if (bl == null || tl == null) return;

        // x is clamped to keep the card inside the layer. The card goes 4 px below the anchor and
        // flips above it if it would overflow. Example: with a layer height of 600, a card height
        // of 200 and the anchor spanning 450 to 500, 504+200 > 600, so y becomes 246. If flipping
        // would go above 0, the card is pinned to the bottom.
        double x = Math.Clamp(bl.Value.X, 0, Math.Max(0, layerBounds.Width - cardSize.Width));
        double y = bl.Value.Y + 4;
        if (y + cardSize.Height > layerBounds.Height)
        {
            y = tl.Value.Y - cardSize.Height - 4;
            if (y < 0) y = Math.Max(0, layerBounds.Height - cardSize.Height);
        }

        SetOverlayCoordinate(card, x, horizontal: true);
        SetOverlayCoordinate(card, y, horizontal: false);
    }

    private static void MoveInlineSuggest(ListBox list, int delta)
    {
        int count = list.ItemCount;
        if (count == 0) return;
        // Selection wraps around. With 5 items, +1 from index 4 gives 0 and -1 from index 0 gives
        // 4. With no selection, either direction selects 0.
        int next = list.SelectedIndex < 0 ? 0 : list.SelectedIndex + delta;
        if (next < 0) next = count - 1;
        if (next >= count) next = 0;
        list.SelectedIndex = next;
    }

    private void AcceptInlineSuggestion()
    {
        TextBox? tb = _editingBox;
        ListBox? list = _suggestList;
        if (tb == null || list == null || !InlineSuggestVisible)
            return;
        if (list.SelectedItem is not InlineSuggestItem item)
            return;

        string original = tb.Text ?? string.Empty;
        // Both ends are clamped to the text, and end is never less than start.
        int start = Math.Clamp(_suggestTokenStart, 0, original.Length);
        int end = Math.Clamp(tb.CaretIndex, start, original.Length);

        // 插入函数时，元素内容编辑器切换到脚本模式（单元格编辑除外）。
        if (item.IsFunction && Vm is { IsCellEditing: false })
            Vm.UseScriptInContentEditor();

        // 改写文本会触发 TextChanged → UpdateInlineSuggest,时机早了会让列表被掩碰后又弹回来。
        // _suggestJustAccepted 标一次,下次 Changed 只消耗事件本身;同时只在真正换了内容时才动文本,
        // 免得一次无谓的 TextChanged 也触发联想重算。
        if ((tb.Text ?? string.Empty) != original)
            tb.Text = original;
        _suggestJustAccepted = true;
        // Selecting the token range and then assigning SelectedText replaces the token with the
        // insert text in a single edit.
        tb.SelectionStart = start;
        tb.SelectionEnd = end;
        tb.SelectedText = item.Insert;
        // A negative CaretOffset puts the caret at the end of the inserted text.
        int caret = start + (item.CaretOffset < 0 ? item.Insert.Length : item.CaretOffset);
        tb.SelectionStart = tb.SelectionEnd = caret;
        tb.CaretIndex = caret;
        HideInlineSuggest();
        // Focus goes back to the text box so typing continues there after a click on the list.
        tb.Focus();
    }

    private void OnSuggestListPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!InlineSuggestVisible || _suggestList == null)
            return;
        // 点击落在某个候选项上就接受它(否则单击无效、还得双击)。
        // 只认列表项本身 —— 鼠标落在候选列表空白处时不应误接受,也无需判断 Handled(父级列表未必置位)。
        if (e.Source is not Visual source)
            return;
        // Walks up from the clicked visual to the first ListBoxItem whose data is a suggestion,
        // selects it and accepts it.
        for (Visual? v = source; v != null; v = v.GetVisualParent())
        {
            if (v is ListBoxItem && v.DataContext is InlineSuggestItem item)
            {
                _suggestList.SelectedItem = item;
                AcceptInlineSuggestion();
                return;
            }
        }
    }

    private void HideInlineSuggest()
    {
        // Items are cleared under _suggestRefreshing so events raised by the clear do not rebuild
        // the list. The saved token is reset as well.
        if (_suggestCard == null) return;
        if (_suggestCard.IsVisible)
            _suggestCard.IsVisible = false;
        if (_suggestItems.Count > 0)
        {
            _suggestRefreshing = true;
            try
            {
                _suggestItems.Clear();
            }
            finally
            {
                _suggestRefreshing = false;
            }
        }
        _suggestToken = string.Empty;
    }

    #endregion

    #region 文档重命名

    private void OnDocumentNameDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control { DataContext: LabelDocument doc } anchor)
            BeginDocumentNameEdit(anchor, doc);
    }

    private void BeginDocumentNameEdit(Control anchor, LabelDocument doc)
    {
        // Returning early when already editing keeps _docNameBeforeEdit from being overwritten by
        // a half-typed name.
        if (doc.IsEditingName) return;
        _docNameBeforeEdit = doc.Name;
        doc.IsEditingName = true;
        if (anchor == null) return;
        // This is deferred to Loaded priority, after IsEditingName has been laid out, so the
        // TextBox beside the name can take focus.
        Dispatcher.UIThread.Post(() =>
        {
            // The editing TextBox is looked up as the first TextBox among the anchor's logical
            // siblings.
            var tb = anchor.GetLogicalSiblings().OfType<TextBox>().FirstOrDefault();
            tb?.Focus();
            tb?.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    private void OnDocumentNameKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: LabelDocument doc } tb || Vm == null) return;
        if (e.Key == Key.Enter)
        {
            CommitDocumentName(tb, doc);
        }
        else if (e.Key == Key.Escape)
        {
            // Esc restores the saved name and performs no cloud sync.
            doc.Name = _docNameBeforeEdit ?? "";
            doc.IsEditingName = false;
        }
    }

    private void OnDocumentNameLostFocus(object? sender, FocusChangedEventArgs e)
    {
        // Losing focus commits the same way Enter does.
        if (sender is TextBox { DataContext: LabelDocument doc } tb && Vm != null)
            CommitDocumentName(tb, doc);
    }

    private void CommitDocumentName(TextBox tb, LabelDocument doc)
        => CommitDocumentName(doc, tb.Text);

    /// <summary>提交页签重命名；当前文档关联云端标签且名称有变化时同步到云端。</summary>
    private void CommitDocumentName(LabelDocument doc, string? name)
    {
        // The name is trimmed, and a blank name restores the saved one instead of renaming.
        name = name?.Trim();
        if (string.IsNullOrEmpty(name))
            doc.Name = _docNameBeforeEdit ?? "";
        else
            Vm?.RenameDocument(doc, name);
        doc.IsEditingName = false;
        // Cloud sync happens only for the active document with a cloud label id, and only when the
        // name differs from the saved one.
        if (Vm is { CloudLabelId: { } id } && ReferenceEquals(Vm.ActiveDocument, doc) &&
            !string.Equals(doc.Name, _docNameBeforeEdit, StringComparison.Ordinal))
        {
            // Updating the saved name before syncing means a second commit of the same edit, such
            // as Enter followed by focus loss, compares equal and sends nothing.
            _docNameBeforeEdit = doc.Name;
            // This is fire-and-forget; exceptions are caught inside the async method.
            _ = SyncDocumentNameToCloudAsync(id, doc);
        }
    }

    private async Task SyncDocumentNameToCloudAsync(Guid id, LabelDocument doc)
    {
        // Nothing happens when there is no view model or the Labels integration is null.
        if (Vm is not { } vm || LabelLibraryIntegration.Labels is not { } labels) return;
        try
        {
            var resource = await labels.UpdateAsync(
                id,
                new UpdateLabelDocumentDto { Name = doc.Name });
            // The name returned by the server overwrites both the cloud name and the document
            // name, so the local name matches the server before the session is remembered.
            vm.CloudLabelName = resource.Name;
            doc.Name = resource.Name;
            vm.StatusText = $"已重命名为：{resource.Name}";
            RememberSession();
        }
        catch (Exception ex)
        {
            // On failure the local rename stays; the error is shown in the status text and in an
            // error toast.
            string message = LabelLibraryIntegration.Describe(ex);
            vm.StatusText = $"重命名云端标签失败：{message}";
            vm.ShowToast(ToastSeverity.Error, "重命名失败", message);
        }
    }

    #endregion

    #region 模板重命名

    private void OnTemplateNameDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control { DataContext: PageTemplate tpl } anchor)
            BeginTemplateNameEdit(anchor, tpl);
    }

    private void BeginTemplateNameEdit(Control anchor, PageTemplate tpl)
    {
        // Returning early when already editing keeps _tplNameBeforeEdit from being overwritten by
        // a half-typed name.
        if (tpl.IsEditingName) return;
        _tplNameBeforeEdit = tpl.Name;
        tpl.IsEditingName = true;
        Dispatcher.UIThread.Post(() =>
        {
            // As with documents, the first TextBox among the anchor's logical siblings takes focus
            // and has its text selected once layout has run.
            var tb = anchor.GetLogicalSiblings().OfType<TextBox>().FirstOrDefault();
            tb?.Focus();
            tb?.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    private void OnTemplateNameKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: PageTemplate tpl } tb || Vm == null) return;
        if (e.Key == Key.Enter)
        {
            CommitTemplateName(tb, tpl);
        }
        else if (e.Key == Key.Escape)
        {
            // Esc restores the saved template name and leaves edit mode.
            tpl.Name = _tplNameBeforeEdit ?? "";
            tpl.IsEditingName = false;
        }
    }

    private void OnTemplateNameLostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is TextBox { DataContext: PageTemplate tpl } tb && Vm != null)
            CommitTemplateName(tb, tpl);
    }

    private void CommitTemplateName(TextBox tb, PageTemplate tpl)
        => CommitTemplateName(tpl, tb.Text);

    /// <summary>按给定名称提交模板重命名；名称为空时恢复原名。</summary>
    private void CommitTemplateName(PageTemplate tpl, string? name)
    {
        // Works like the document commit but never syncs to the cloud.
        name = name?.Trim();
        if (string.IsNullOrEmpty(name))
            tpl.Name = _tplNameBeforeEdit ?? "";
        else
            Vm?.RenameTemplate(tpl, name);
        tpl.IsEditingName = false;
    }

    /// <summary>兜底：把仍处于编辑态的名称按当前文本提交。</summary>
    private void CommitPendingNameEdits()
    {
        // Each item still in edit mode is committed with its current Name as the text, so a blank
        // name falls back to the saved one. Only templates of the active document are checked, and
        // category tabs go through CommitCategoryTabName.
        if (Vm == null) return;

        foreach (LabelDocument doc in Vm.Documents)
        {
            if (doc.IsEditingName)
                CommitDocumentName(doc, doc.Name);
        }

        if (Vm.ActiveDocument is { } active)
        {
            foreach (PageTemplate tpl in active.PageTemplates)
            {
                if (tpl.IsEditingName)
                    CommitTemplateName(tpl, tpl.Name);
            }
        }

        foreach (LabelCategoryTab cat in Vm.LabelCategories)
        {
            if (cat.IsEditingName)
                CommitCategoryTabName(cat, cat.Name);
        }
    }

    #endregion

}
