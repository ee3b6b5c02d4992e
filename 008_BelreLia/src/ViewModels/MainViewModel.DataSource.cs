/*
 * Manages the data sources behind the labels for the main view model. It edits fields and records
 * of the active data source, and loads new data sources from an ad-hoc HTTP request, a database
 * query or a saved backend profile. Every mutation runs through DataSourceService and then
 * refreshes canvas bindings, the variables panel and print sheets. Most mutations end in
 * RequestPersist. Two edit states are shared: the record-grid cell held in _editingCell and the
 * variable-panel rows in _allVariableItems. Drafts are committed before any navigation, insertion
 * or removal, so pending text lands on the record it was typed into. Remote loads go through
 * ApplyFetchedDataSource, and BindFetchedDataToPreview decides whether the result is print data or
 * a design sample.
 */
using System.Text.RegularExpressions;
using BelreLia.Core;
using BelreLia.Core.DataSource;
using BelreLia.Core.Integration;
using BelreLia.Models;
using BelreLia.Abp.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Labeling.Integrations;

namespace BelreLia.ViewModels;

/// <summary>
/// 主窗口的数据源管理：「数据管理」页是标签、外部数据源、内置文本 / 数据库数据源的总枢纽——
/// 从外部接口或数据库拉取记录 + 字段（{字段名} 引用谁就是谁）、增改删字段与记录、把记录套进标签预览、
/// 把数据源绑到某一打印单（PageTemplate）、把设计期占位换成当前那条真实记录。
/// 数据源就是这一组数据本身（字段名 + 对应的一行取值）。
/// </summary>
public partial class MainViewModel
{
    /// <summary>提交变量面板里所有正在编辑的字段名 / 值，并写回当前记录。</summary>
    public void CommitVariableEdits()
    {
        // Does nothing when no data source is active, so drafts stay in their rows.
        var ds = DataSourceService.ActiveDataSource;
        if (ds is null) return;
        // Flushes any open grid cell first, so that its value is already in the record before the
        // field values are synced back into the current record below.
        CommitOtherRecordEdits(null);
        var fieldsChanged = false;
        // Iterates over a copy of the row list, so the notifications raised inside the loop do not
        // change the sequence being walked.
        foreach (var item in _allVariableItems.ToList())
        {
            var field = item.Field;
            // Skips rows whose field no longer belongs to the active source, for example one just
            // removed.
            if (!ds.Fields.Contains(field)) continue;
            // Takes the draft while the row is being edited, otherwise the displayed name, trimmed
            // and with null treated as an empty string.
            var newName = ((item.IsEditing ? item.NameDraft : item.Name) ?? "").Trim();
            var oldName = field.CommittedName;
            // A false result is treated as an empty or duplicate name. The field then falls back
            // to its last committed name and the loop moves on without applying the value draft.
            if (!ds.RenameField(field, oldName, newName))
            {
                var why = newName.Length == 0 ? "字段名不能为空" : $"字段名「{newName}」已经存在";
                // Restores the name only when a committed name exists, so a field that never had a
                // name is not given an empty one here.
                if (field.CommittedName.Length > 0) field.Name = field.CommittedName;
                item.NotifyFieldNameChanged();
                VariableStatus = $"{why}，已还原。";
                continue;
            }
            // Compares ordinally after the rename, so a change in case alone, such as "code" to
            // "Code", still counts as a field change and refreshes the summary.
            if (!string.Equals(oldName, field.Name, StringComparison.Ordinal)) fieldsChanged = true;
            item.NotifyFieldNameChanged();
            // Only rows in edit mode carry a value draft. Other rows keep the value already on the
            // field.
            if (item.IsEditing) field.CurrentValue = item.ValueDraft ?? "";
        }
        // The active field editor has had its drafts applied above, so it is closed by cancelling
        // rather than committing a second time.
        if (_editingField is { IsEditing: true } ef)
        {
            ef.CancelEdit();
            _editingField = null;
        }
        // Copies the field values into the current record after every rename and value draft has
        // been applied.
        ds.SyncCurrentRecordFromFields();
        if (fieldsChanged) ds.NotifySummaryChanged();
        RefreshBindings();
        SyncVariableRowsSelection();
        OnPropertyChanged(nameof(VariableValueHint));
    }

    // ------------------ 绑定 / 配对分析 ------------------

    /// <summary>提取字段名：支持 {字段名} 与 {字段名:格式}（冒号及其后续格式串不算名字的一部分）。</summary>
    public static IEnumerable<string> ExtractFieldNames(string? template)
    {
        // Returns nothing for null, empty or brace-free input without running the regex.
        if (string.IsNullOrEmpty(template) || template.IndexOf('{') < 0) yield break;
        foreach (Match m in FieldTokenRegex.Matches(template))
        {
            // Group 1 is the text inside the braces. For "{qty:N2}" it is "qty:N2", and only "qty"
            // is yielded.
            var inner = m.Groups[1].Value;
            var colon = inner.IndexOf(':');
            // Only the first colon splits name from format, and surrounding spaces are trimmed. A
            // token like "{ :x}" yields no name and is skipped.
            var fieldName = (colon >= 0 ? inner[..colon] : inner).Trim();
            if (fieldName.Length > 0) yield return fieldName;
        }
    }

    /// <summary>各元素身上的模板串：BindingExpression / 脚本 / 文本 / 表格单元格文本。</summary>
    private static IEnumerable<string> CollectTemplateStrings(ElementBase el)
    {
        // Yields binding expression, script, text, then each table cell's text, in that order.
        // Elements of other types contribute only the first two.
        if (!string.IsNullOrEmpty(el.BindingExpression)) yield return el.BindingExpression!;
        if (!string.IsNullOrEmpty(el.Script)) yield return el.Script;
        if (el is TextElement t && !string.IsNullOrEmpty(t.Text)) yield return t.Text;
        if (el is TableElement tb)
            foreach (var c in tb.Cells)
                if (!string.IsNullOrEmpty(c.Text)) yield return c.Text;
    }

    /// <summary>引用该字段的元素（按出现顺序）：点「定位」时选中第一个。</summary>
    public List<ElementBase> ElementsReferencing(string fieldName)
    {
        // Returns an empty list for blank names, so callers can rely on Count without a null
        // check.
        var hits = new List<ElementBase>();
        if (string.IsNullOrWhiteSpace(fieldName)) return hits;
        // An element is added at most once, however many of its strings mention the field. The
        // list keeps the order of Elements, which decides which element is selected first.
        foreach (var el in Elements)
        {
            var referenced = false;
            foreach (var src in CollectTemplateStrings(el))
            {
                // Matching is ordinal and case-sensitive: "{Qty}" does not count as a reference to
                // "qty".
                if (ExtractFieldNames(src).Any(n => string.Equals(n, fieldName, StringComparison.Ordinal)))
                {
                    referenced = true;
                    break;
                }
            }
            if (referenced) hits.Add(el);
        }
        return hits;
    }

    /// <summary>被哪些元素引用（设计期 = 数据源 / 模板里写了 {字段名} 的那些元素；「定位」时数一下是否还有引用）。</summary>
    public int CountReferences(string fieldName)
    {
        // Uses the same rules as ElementsReferencing but only counts. The break means an element
        // with several referencing strings adds 1, not one per string.
        if (string.IsNullOrWhiteSpace(fieldName)) return 0;
        var n = 0;
        foreach (var el in Elements)
        {
            foreach (var src in CollectTemplateStrings(el))
            {
                if (ExtractFieldNames(src).Any(x => string.Equals(x, fieldName, StringComparison.Ordinal)))
                {
                    n++;
                    break;
                }
            }
        }
        return n;
    }

    /// <summary>变量弹窗「定位」按钮：有引用 → 选中第一个引用它的元素；没引用 → 状态栏提示怎么写 {字段名}。</summary>
    [RelayCommand]
    private void LocateVariable(VariableItem? item)
    {
        if (item is null) return;
        // Uses the field's current name, so a rename that has not been committed is already
        // reflected in the lookup.
        var fieldName = item.Field.Name;
        var hits = ElementsReferencing(fieldName);
        if (hits.Count == 0)
        {
            // The triple braces in the interpolated string produce the literal token, so a field
            // named price shows the hint {price}.
            VariableStatus = $"「{fieldName}」还没有元素引用：选中文本 / 条码，在「数据绑定」里写 {{{fieldName}}} 即可。";
            return;
        }
        // The selection replaces the current one instead of adding to it.
        SelectElement(hits[0], isAdditive: false);
        VariableStatus = $"「{fieldName}」被 {hits.Count} 个元素引用，已选中第 1 个（{hits[0].TypeName}）。";
    }

    /// <summary>
    /// 删除数据源的二次确认谓词（UI 绑定进来的异步弹窗，由视图提供默认实现）：
    /// 入参是要删的数据源名字（用来在弹窗里点名），返回 true = 用户确认删除。
    /// 注入式设计：ViewModel 不持有 UI 类型，便于单测与多窗口差异化（如能绑一个更质感的弹窗）。
    /// </summary>
    public Func<string, Task<bool>>? ConfirmRemoveVariableSet { get; set; }

    /// <summary>删除当前数据源：摘掉它，ActiveDataSource 改绑到另一条 / 排在前的更旧一条，
    /// 全空则置空并释放打印单上的绑定。删除前二次确认，拒绝则什么也不做。</summary>
    [RelayCommand]
    private async Task RemoveVariableSetAsync()
    {
        var ds = DataSourceService.ActiveDataSource;
        if (ds is null) return;
        // Without an injected confirmation the command does nothing, so removal always passes
        // through a prompt.
        if (ConfirmRemoveVariableSet is null) return;
        var confirmed = await ConfirmRemoveVariableSet(ds.Name);
        if (!confirmed) return;
        var list = DataSourceService.DataSources;
        // The index is captured before removal, so the neighbour can be picked from the same
        // position afterwards.
        var index = list.IndexOf(ds);
        list.Remove(ds);
        // Clamping picks the item that slid into the removed slot, or the previous one when the
        // last was removed. With three sources, removing index 2 gives Clamp(2,0,1)=1, and
        // removing index 0 selects the former index 1.
        DataSourceService.ActiveDataSource = list.Count > 0
            ? list[System.Math.Clamp(index, 0, list.Count - 1)]
            : null;
        // Runs after the new active source is chosen, so the removed source's print-sheet binding
        // can be handed over to it, or to null when the list is empty.
        DetachCardDataSource(ds, DataSourceService.ActiveDataSource);
        RefreshBindings();
        RefreshVariablesPanel();
        EnsureCurrentBranchOpen();
        VariableStatus = "已删除数据表：" + ds.Name;
        RequestPersist();
    }

    /// <summary>添加字段 = 在当前数据表最前面插入一个新字段（默认名「字段N」），所有记录补空值；没有数据表时先建一张内置空表。</summary>
    [RelayCommand]
    private void AddVariable()
    {
        // When no source is active, an empty built-in table is created, named by the list count
        // plus one, and bound to the active card before the field is added.
        var ds = DataSourceService.ActiveDataSource;
        if (ds is null)
        {
            // 防御：打开时已有 CreateDefaultPlaceholder 兜底，这里只应该被 ActiveDataSource == null 的极端情形触发。
            ds = DataSourceService.CreateBuiltIn($"数据表 {DataSourceService.DataSources.Count + 1}", []);
            BindActiveCardToDataSource(ds);
        }
        // Tries "字段1", then 字段2, 字段3 and so on until the name is free. If 字段1 and 字段2 exist, the
        // loop stops at 字段3.
        var name = "字段1";
        var n = 2;
        while (ds.Fields.Any(f => f.Name == name))
            name = $"字段{n++}";
        var field = new DataSourceField { Name = name };
        // The committed name is set with the name, so a later CommitVariableEdits rename has a
        // baseline to compare against.
        field.CommittedName = name;
        // Inserted at position 0, so the new field appears first in the panel.
        ds.Fields.Insert(0, field);
        // Every existing record gets an empty value under the new name, keeping record keys
        // aligned with Fields.
        foreach (var record in ds.Records)
            record[name] = "";
        ds.TotalRecords = ds.Records.Count;
        ds.NotifySummaryChanged();
        RefreshVariablesPanel();
        VariableStatus = "已添加字段：" + name;
        RequestPersist();
    }

    /// <summary>删除字段 = 从全部字段摊开视图里整列地摘掉该字段，并刷新两侧分组、画布绑定。</summary>
    [RelayCommand]
    private void RemoveVariable(VariableItem? item)
    {
        var ds = DataSourceService.ActiveDataSource;
        if (ds is null || item is null) return;
        var field = item.Field;
        var fieldName = field.Name;
        // The field object is removed first, so NormalizeRecordKeys sees the reduced field list.
        ds.Fields.Remove(field);
        ds.NormalizeRecordKeys();
        RefreshBindings();
        RefreshVariablesPanel();
        VariableStatus = "已删除字段：" + fieldName;
        RequestPersist();
    }

    /// <summary>添加记录 = 往末尾追加一条整行空记录（所有字段为空串），CurrentRecordIndex 拨到末尾。</summary>
    [RelayCommand]
    private void AddRecord()
    {
        // Falls back to creating and binding an empty built-in table, like AddVariable.
        var ds = DataSourceService.ActiveDataSource;
        if (ds is null)
        {
            // 防御兜底（数据源列表打开时已有 CreateDefaultPlaceholder 兜底；
            // 用户手动把 ActiveDataSource 删掉时仍走这条会补一个占位）。
            ds = DataSourceService.CreateBuiltIn($"数据表 {DataSourceService.DataSources.Count + 1}", []);
            BindActiveCardToDataSource(ds);
        }
        // Commits drafts before the new record exists, so they are written into the record that
        // was current when typed.
        CommitVariableEdits();
        // Uses an ordinal comparer, so keys match field names exactly and case-sensitively.
        var newRecord = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in ds.Fields) newRecord[f.Name] = "";
        ds.Records.Add(newRecord);
        ds.TotalRecords = ds.Records.Count;
        ds.NotifySummaryChanged();
        // Moves to the new last record, so the canvas shows the blank row at once.
        DataSourceService.NavigateTo(ds, ds.Records.Count - 1);
        RefreshBindings();
        RefreshVariablesPanel();
        NotifyPrintSheets();
        VariableStatus = $"已添加第 {ds.TotalRecords} 条记录。";
        RequestPersist();
    }

    /// <summary>复制记录 = 记录与记录之间（第 N 行下）插入一条内容完全相同的新记录。</summary>
    [RelayCommand]
    private void DuplicateRecord()
    {
        var ds = DataSourceService.ActiveDataSource;
        // There is nothing to copy from an empty table.
        if (ds is null || ds.Records.Count == 0) return;
        // Clamped so a stale current index still names a real row. With 4 records and index 7, row
        // 3 is copied.
        var at = Math.Clamp(ds.CurrentRecordIndex, 0, ds.Records.Count - 1);
        // Drafts are committed after the source row is chosen but before its values are read, so
        // the copy includes pending edits.
        CommitVariableEdits();
        var copy = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in ds.Fields)
            copy[f.Name] = ds.Records[at].TryGetValue(f.Name, out var v) ? v : "";
        // The copy goes right below its source, and navigation moves onto the copy.
        ds.Records.Insert(at + 1, copy);
        ds.TotalRecords = ds.Records.Count;
        ds.NotifySummaryChanged();
        DataSourceService.NavigateTo(ds, at + 1);
        RefreshBindings();
        RefreshVariablesPanel();
        NotifyPrintSheets();
        // Reports the 1-based position of the source row.
        VariableStatus = $"已复制第 {at + 1} 条记录。";
        RequestPersist();
    }

    /// <summary>删除记录 = 摘掉当前这条；数据点至少得留 1 条（否则画布没有回填目标），仅剩 1 条时给状态提示而不删。</summary>
    [RelayCommand]
    private void RemoveRecord()
    {
        var ds = DataSourceService.ActiveDataSource;
        if (ds is null || ds.Records.Count == 0) return;
        // At least one record is always kept, so the canvas has a row to fill from.
        if (ds.Records.Count <= 1)
        {
            VariableStatus = Loc.T("Msg:DocLastRecordCannotDelete");
            return;
        }
        var at = Math.Clamp(ds.CurrentRecordIndex, 0, ds.Records.Count - 1);
        ds.Records.RemoveAt(at);
        // After removal the same index points at the following record, or at the new last one.
        // With 3 records and index 2, the result is Clamp(2,0,1)=1.
        var next = Math.Clamp(at, 0, ds.Records.Count - 1);
        ds.TotalRecords = ds.Records.Count;
        ds.NotifySummaryChanged();
        DataSourceService.NavigateTo(ds, next);
        RefreshBindings();
        RefreshVariablesPanel();
        NotifyPrintSheets();
        // The message reports the 1-based position that was removed.
        VariableStatus = $"已删除第 {at + 1} 条记录。";
        RequestPersist();
    }

    /// <summary>变量面板行：单击把「数据源当前条」跳到该行（画布与「该行预览」立刻回填那一行）；已是当前行时不动。</summary>
    [RelayCommand]
    private void SelectRecord(RecordRowItem? row)
    {
        var ds = DataSourceService.ActiveDataSource;
        if (ds is null || row is null) return;
        // Ignores rows whose index is outside the records, which can happen if the grid is stale.
        if (row.Index < 0 || row.Index >= ds.Records.Count) return;
        // Clicking the current row does nothing, so no commit or refresh is triggered.
        if (row.Index == ds.CurrentRecordIndex) return;
        // Both edit kinds are committed before navigating, so drafts belong to the record being
        // left.
        CommitOtherRecordEdits(null);
        CommitVariableEdits();
        DataSourceService.NavigateTo(ds, row.Index);
        RefreshBindings();
        SyncVariableRowsSelection();
        OnPropertyChanged(nameof(DataSourceInfo));
        NotifyPrintSheets();
    }

    /// <summary>双击记录网格单元格：提交其他格编辑、进入编辑态（内联可编辑 TextBox）。</summary>
    [RelayCommand]
    private void BeginRecordCellEdit(RecordCellItem? cell)
    {
        // A second double-click on a cell already in edit mode keeps its draft.
        if (cell is null || cell.IsEditing) return;
        // Passes the new cell as the one to keep, so only a different open cell is committed.
        CommitOtherRecordEdits(cell);
        CommitOtherEdits(null, null);
        // Recorded so CommitOtherRecordEdits and later commits can find the open cell.
        _editingCell = cell;
        cell.BeginEdit();
    }

    /// <summary>记录网格格编辑框失去焦点 / 按 Enter：把草稿写回这一行。</summary>
    [RelayCommand]
    private void CommitRecordCellEdit(RecordCellItem? cell)
    {
        if (cell is null || !cell.IsEditing) return;
        var ds = DataSourceService.ActiveDataSource;
        // The draft is read before CancelEdit leaves edit mode. A null draft is stored as an empty
        // string.
        var value = cell.Draft ?? "";
        var row = cell.Row;
        cell.CancelEdit();
        _editingCell = null;
        // When the row index no longer fits the records, edit mode still ends but no value is
        // written.
        if (ds is not null && row.Index >= 0 && row.Index < ds.Records.Count)
        {
            ds.Records[row.Index][cell.Field.Name] = value;
            // Only the current record feeds field values. Editing another row changes that record
            // alone and leaves the canvas values as they are.
            if (row.Index == ds.CurrentRecordIndex)
            {
                cell.Field.CurrentValue = value;
                // Refreshes the variable-panel row that shows this field, if one exists.
                _allVariableItems.FirstOrDefault(i => i.Field == cell.Field)?.NotifyFieldNameChanged();
            }
        }
        cell.NotifyValueChanged();
        RefreshBindings();
        // Updates the card's JSON copy of the data after the record changed.
        RefreshCardDataJson();
        RequestPersist();
    }

    /// <summary>Esc：放弃当前格的草稿。</summary>
    [RelayCommand]
    private void CancelRecordCellEdit(RecordCellItem? cell)
    {
        if (cell is null || !cell.IsEditing) return;
        cell.CancelEdit();
        _editingCell = null;
        // The draft is dropped without touching the record, so the old value stays.
        VariableStatus = "已放弃这一格的修改。";
    }

    /// <summary>删除记录 = 摘掉指定行；数据点至少得留 1 条（否则画布没有回填目标），仅剩 1 条时给状态提示而不删。</summary>
    [RelayCommand]
    private void RemoveRecordAt(RecordRowItem? row)
    {
        var ds = DataSourceService.ActiveDataSource;
        if (ds is null || row is null) return;
        // Works on the clicked row, not the current one. An out-of-range row is ignored before the
        // last-record check.
        if (row.Index < 0 || row.Index >= ds.Records.Count) return;
        if (ds.Records.Count <= 1)
        {
            VariableStatus = Loc.T("Msg:DocLastRecordCannotDelete");
            return;
        }
        CommitOtherRecordEdits(null);
        // Commits drafts before rows shift, so they are not written into the wrong record.
        CommitVariableEdits();
        var at = row.Index;
        ds.Records.RemoveAt(at);
        // Keeps the same record current where possible. With current 3, removing row 1 gives 2,
        // which is the same record moved up. Removing the current row 3 of 5 gives Min(3,3)=3,
        // which is the record that followed.
        var next = at < ds.CurrentRecordIndex
            ? ds.CurrentRecordIndex - 1
            : Math.Min(ds.CurrentRecordIndex, ds.Records.Count - 1);
        // The final clamp keeps the index within the shortened list.
        next = Math.Clamp(next, 0, ds.Records.Count - 1);
        ds.TotalRecords = ds.Records.Count;
        ds.NotifySummaryChanged();
        DataSourceService.NavigateTo(ds, next);
        RefreshBindings();
        RefreshVariablesPanel();
        NotifyPrintSheets();
        VariableStatus = $"已删除第 {at + 1} 条记录。";
        RequestPersist();
    }

    /// <summary>提交其他格编辑（不留编辑态跨行残留）。keepCell 指定不要提交的那一格。</summary>
    private void CommitOtherRecordEdits(RecordCellItem? keepCell)
    {
        // Commits only a cell still in edit mode and not the one to keep. Passing null commits any
        // open cell.
        if (_editingCell is { IsEditing: true } c && !ReferenceEquals(c, keepCell))
            CommitRecordCellEdit(c);
    }

    #region 数据源「拉取 + 编辑」

    /// <summary>
    /// 数据管理页「拉取数据」（外部接口 HTTP）：调后端 IExternalIntegrationAppService.FetchUrlAsync 拿字段 + 记录，生成一张数据表并应用到当前打印单。
    /// BindFetchedDataToPreview 打开时拉取的数据直接载入预览作打印数据；
    /// 关闭时按老规矩只保留 1 行样例（设计基准），用于凭演示数据排版 / 绑定。
    /// 后端未连接 / 出错时只在状态栏给出提示。
    /// </summary>
    [RelayCommand]
    private async Task FetchVariablesAsync()
    {
        // Without a backend connection the command stops with a status message and sends no
        // request.
        var service = PrintingIntegration.Integrations;
        if (service is null)
        {
            VariableStatus = Loc.T("Msg:DocBackendNotConnectedCannotFetch");
            return;
        }
        // A null or whitespace URL stops here with a prompt.
        var url = (VariableRequestUrl ?? "").Trim();
        if (url.Length == 0)
        {
            VariableStatus = Loc.T("Msg:DocEnterRequestUrlFirst");
            return;
        }

        try
        {
            // Pending edits go into the currently active source before a fetched one may replace
            // it.
            CommitVariableEdits();
            VariableStatus = Loc.T("Msg:DocFetching");
            // Blank header and data-path fields are sent as null rather than whitespace.
            // Parameters are parsed from the text box by ParseParameters.
            var result = await service.FetchUrlAsync(new FetchExternalUrlInput
            {
                Url = url,
                HttpMethod = VariableRequestMethod,
                HeadersText = string.IsNullOrWhiteSpace(VariableRequestHeaders)
                    ? null
                    : VariableRequestHeaders,
                DataPath = string.IsNullOrWhiteSpace(VariableDataPath)
                    ? null
                    : VariableDataPath,
                Parameters = PrintingIntegration.ParseParameters(VariableParameters),
            });
            // An empty result leaves the existing data sources untouched.
            if (result.Records.Count == 0)
            {
                VariableStatus = Loc.T("Msg:DocApiReturnedZeroRecords");
                return;
            }
            // The host name of the URL becomes the table name, see SetNameFromUrl.
            var ds = DataSourceService.CreateFromRecords(
                SetNameFromUrl(url), DataSourceType.ExternalApi,
                result.Fields, result.Records);
            ApplyFetchedDataSource(ds);
            RefreshBindings();
            RefreshVariablesPanel();
            // The status compares the kept record count with the fetched count, because with the
            // preview switch off only one sample row is kept.
            VariableStatus = BindFetchedDataToPreview
                ? $"已载入打印数据：{ds.TotalRecords} 条记录、{ds.Fields.Count} 个字段。"
                : $"已拉取 {result.Records.Count} 条记录、{result.Fields.Count} 个字段（设计器只保留 1 行样例）。";
        }
        catch (Exception ex)
        {
            // Any failure, network or parsing, ends here as a status line and is not rethrown.
            VariableStatus = "拉取失败：" + PrintingIntegration.Describe(ex);
        }
    }

    /// <summary>由请求 URL 推定数据表名：取主机名；解析失败或没有主机名时用「即席接口」。</summary>
    public static string SetNameFromUrl(string url)
    {
        try
        {
            // A relative string such as "orders/list" throws here under UriKind.Absolute and falls
            // through to the fallback name.
            var uri = new Uri(url, UriKind.Absolute);
            return string.IsNullOrWhiteSpace(uri.Host) ? "即席接口" : uri.Host;
        }
        catch
        {
            return "即席接口";
        }
    }

    /// <summary>
    /// 数据库查询：类型下拉 / 连接串 / SQL / 表名 + 最大行数，
    /// 调后端 IDatabaseQueryAppService.QueryAsync，把结果生成一张数据表并应用到当前打印单。
    /// BindFetchedDataToPreview 打开时查询到的记录直接载入预览作打印数据；
    /// 关闭时按老规矩只保留 1 行样例，用于设计。
    /// </summary>
    [RelayCommand]
    private async Task FetchDatabaseAsync()
    {
        // Database status is reported in DbQueryStatus rather than VariableStatus, until a result
        // arrives.
        var service = PrintingIntegration.DatabaseQueries;
        if (service is null)
        {
            DbQueryStatus = Loc.T("Msg:DocBackendNotConnectedCannotQuery");
            return;
        }
        var connectionString = (DbQueryConnectionString ?? "").Trim();
        if (connectionString.Length == 0)
        {
            DbQueryStatus = Loc.T("Msg:DocEnterConnectionStringFirst");
            return;
        }
        var sql = (DbQuerySql ?? "").Trim();
        if (sql.Length == 0)
        {
            DbQueryStatus = Loc.T("Msg:DocEnterQuerySqlFirst");
            return;
        }
        // An empty or non-numeric limit is sent as 0. Parsing uses the invariant culture.
        if (!int.TryParse(DbQueryLimit, System.Globalization.CultureInfo.InvariantCulture, out var limit))
            limit = 0;

        try
        {
            DbQueryStatus = Loc.T("Msg:DocQuerying");
            var result = await service.QueryAsync(new QueryDatabaseInput
            {
                DbType = DbQueryTypeNameToKey(DbQueryTypeName),
                ConnectionString = connectionString,
                Sql = sql,
                Limit = limit,
            });
            if (result.Records.Count == 0)
            {
                DbQueryStatus = Loc.T("Msg:DocQueryOkNoRecords");
                return;
            }
            // Name order: the typed name, then a name derived from the connection string, then
            // "数据库查询".
            var dsName = (DbQueryName ?? "").Trim();
            if (dsName.Length == 0) dsName = DeriveTableNameFromConnection(connectionString, DbQueryTypeName);
            if (dsName.Length == 0) dsName = "数据库查询";

            var ds = DataSourceService.CreateFromRecords(
                dsName, DataSourceType.Database, result.Fields, result.Records);
            ApplyFetchedDataSource(ds);
            RefreshBindings();
            RefreshVariablesPanel();
            // Both status lines are set, so the variables page and the database panel each show
            // the outcome.
            VariableStatus = BindFetchedDataToPreview
                ? $"已载入打印数据：{ds.TotalRecords} 条记录、{ds.Fields.Count} 个字段。"
                : $"已从 {DbQueryTypeName} 拉取 {result.Records.Count} 条记录、{result.Fields.Count} 个字段（设计器只保留 1 行样例）。";
            DbQueryStatus = BindFetchedDataToPreview
                ? $"已载入打印数据「{dsName}」：{ds.TotalRecords} 条记录。"
                : $"已生成数据表「{dsName}」：{result.Records.Count} 条记录、{result.Fields.Count} 个字段（设计器只保留 1 行样例，批量数据请在打印预览里选择数据源）。";
            // Data is saved only in design-sample mode. When loaded as preview print data, it is
            // not persisted here.
            if (!BindFetchedDataToPreview) RequestPersist();
        }
        catch (Exception ex)
        {
            DbQueryStatus = "查询失败：" + PrintingIntegration.Describe(ex);
        }
    }

    /// <summary>数据库类型显示名清单（与后端 DatabaseType 语义一致），供类型下拉绑定。</summary>
    public IReadOnlyList<string> DbQueryTypeNames { get; } = ["SQL Server", "MySQL", "PostgreSQL", "SQLite", "Oracle"];

    /// <summary>类型显示名 → 后端传入键（SQL Server/MySQL/PostgreSQL/SQLite/Oracle）。</summary>
    public static string DbQueryTypeNameToKey(string name) => name switch
    {
        "MySQL" => "mysql",
        "PostgreSQL" => "postgresql",
        "SQLite" => "sqlite",
        "Oracle" => "oracle",
        _ => "sqlserver",
    };

    /// <summary>
    /// 表名留空时按连接串推定一个可读名：有 Database / Initial Catalog 直接用；
    /// 否则取 Data Source / Host 的最后一段（SQLite 或 .db 文件去掉 .db）。
    /// 推不出来返回空串（调用方用兜底名）。</summary>
    public static string DeriveTableNameFromConnection(string connectionString, string typeName)
    {
        // Null input is treated as empty and returns "".
        var cs = (connectionString ?? "").Trim();
        if (cs.Length == 0) return "";
        string? dataSource = null;
        // Keys are matched case-insensitively. Split with a limit of 2 keeps any '=' inside the
        // value, and surrounding quotes are stripped.
        foreach (var part in cs.Split(';'))
        {
            var kv = part.Split('=', 2);
            if (kv.Length != 2) continue;
            var key = kv[0].Trim().ToLowerInvariant();
            var val = kv[1].Trim().Trim('\"', '\'');
            if (val.Length == 0) continue;
            // Database or Initial Catalog returns at once, even when a Data Source key came
            // earlier. "Server=x;Database=Sales" gives "Sales".
            if (key is "database" or "initial catalog") return val;
            // Only the first Data Source, DataSource or Host value is kept.
            if ((key is "data source" or "datasource" or "host") && dataSource is null) dataSource = val;
        }
        // An in-memory database or "." has no usable name, so "" is returned.
        if (dataSource is null || dataSource == ":memory:" || dataSource == ".") return "";
        // 文件路径取文件名（去 .db）；其余取最后一个 / 之后的部分
        var path = dataSource.Replace('\\', '/');
        var slash = path.LastIndexOf('/');
        var file = slash >= 0 ? path[(slash + 1)..] : path;
        // For SQLite or any .db file the file name is used. "Data Source=C:\data\labels.db"
        // becomes "labels". A SQLite name without .db is returned trimmed as is.
        if (DbQueryTypeNameToKey(typeName) == "sqlite" ||
            file.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
        {
            return file.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
                ? file[..^3].Trim()
                : file.Trim();
        }
        // Otherwise only text after a slash is used. A bare host such as "db01" has no slash and
        // yields "", leaving the caller's fallback.
        return slash >= 0 && slash < path.Length - 1 ? path[(slash + 1)..].Trim() : "";
    }

    /// <summary>
    /// 读后端维护的数据源档案列表（只取启用的）。
    /// kind 空串 = 查全部；后端未连接时返回空清单。
    /// </summary>
    public async Task<List<ExternalIntegrationLookupDto>> LoadDataSourceProfilesAsync(string? kind = null)
    {
        var service = PrintingIntegration.Integrations;
        // Without a backend an empty list is returned instead of throwing, so pickers just show
        // nothing.
        if (service is null) return [];
        // The true argument asks for active profiles only. A blank kind is sent as null, meaning
        // all kinds.
        var items = await service.GetLookupAsync(
            true,
            string.IsNullOrWhiteSpace(kind) ? null : kind);
        // Copies the returned items into a new list.
        return [.. items.Items];
    }

    /// <summary>取一条数据源档案的完整定义（维护弹窗编辑用）。</summary>
    public async Task<ExternalIntegrationDto?> GetDataSourceProfileAsync(Guid id)
    {
        var service = PrintingIntegration.Integrations;
        // Returns null when no backend is connected.
        return service is null ? null : await service.GetAsync(id);
    }

    /// <summary>
    /// 新增 / 保存修改（saveAs=true 则无论 id 是什么都另存为新行）。
    /// 返回保存后的档案；调用方负责刷新 / 选中。
    /// </summary>
    public async Task<ExternalIntegrationDto?> SaveDataSourceProfileAsync(
        Guid? id, CreateExternalIntegrationDto input, bool saveAs)
    {
        var service = PrintingIntegration.Integrations;
        if (service is null) return null;
        // Updates only when an id exists and save-as is off. Save-as always creates a new profile,
        // even with an id.
        if (id is { } existing && !saveAs)
        {
            // Every editable property is copied from the create DTO onto an update DTO, so one
            // input object serves both paths.
            var updated = await service.UpdateAsync(existing, new UpdateExternalIntegrationDto
            {
                Name = input.Name,
                Kind = input.Kind,
                DbType = input.DbType,
                ConnectionString = input.ConnectionString,
                Sql = input.Sql,
                MaxRows = input.MaxRows,
                SystemType = input.SystemType,
                BaseUrl = input.BaseUrl,
                Path = input.Path,
                HttpMethod = input.HttpMethod,
                ContentType = input.ContentType,
                HeadersText = input.HeadersText,
                RequestBodyTemplate = input.RequestBodyTemplate,
                ParametersJson = input.ParametersJson,
                DataPath = input.DataPath,
                FieldMappings = input.FieldMappings,
                TimeoutSeconds = input.TimeoutSeconds,
                IsActive = input.IsActive,
                LabelCategory = input.LabelCategory,
                LabelName = input.LabelName,
                Remark = input.Remark,
            });
            return updated;
        }
        return await service.CreateAsync(input);
    }

    /// <summary>删除一条数据源档案。</summary>
    public async Task<bool> DeleteDataSourceProfileAsync(Guid id)
    {
        var service = PrintingIntegration.Integrations;
        // Returns false only when no backend is connected. Exceptions from DeleteAsync are not
        // caught here and reach the caller.
        if (service is null) return false;
        await service.DeleteAsync(id);
        return true;
    }

    /// <summary>
    /// 按档案执行取数（请求方式 / 请求参数 / 数据库 SQL 全部取自档案）：
    /// 成功后生成一张数据源并应用到当前打印单。
    /// 返回 (ok, message)：ok=false 时 message 是失败原因（连接 / SQL / 权限等）。
    /// </summary>
    public async Task<(bool Ok, string? Message)> FetchDataSourceProfileAsync(
        Guid id, string profileName, string kind,
        Dictionary<string, string>? parameters = null)
    {
        var service = PrintingIntegration.Integrations;
        if (service is null)
            return (false, Loc.T("Msg:DocBackendNotConnectedCannotFetch"));
        try
        {
            // The profile kind decides both how parameters are sent and which data source type is
            // recorded.
            var isDatabase = ExternalIntegrationKinds.IsDatabase(kind);
            var result = await service.FetchAsync(id, new FetchExternalDataInput
            {
                // 数据库档案已经内置 SQL/连接串；调用方若误传外部接口参数，这里也不让它串进 SQL。
                Parameters = isDatabase
                    ? []
                    : parameters ?? [],
            });
            // Zero records becomes a failure with a message, and no data source is created.
            if (result.Records.Count == 0)
                return (false, Loc.T("Msg:DocApiReturnedZeroRecords"));
            var type = isDatabase
                ? DataSourceType.Database
                : DataSourceType.ExternalApi;
            // replaceExisting is set and the profile id is attached. A blank profile name falls
            // back to "数据源档案" for the table name, while the raw name is stored as the integration
            // name.
            var ds = DataSourceService.CreateFromRecords(
                string.IsNullOrWhiteSpace(profileName) ? "数据源档案" : profileName,
                type,
                result.Fields,
                result.Records,
                integrationId: id,
                integrationName: profileName,
                replaceExisting: true);
            ApplyFetchedDataSource(ds);
            RefreshBindings();
            RefreshVariablesPanel();
            // As with database queries, only design-sample results are persisted.
            if (!BindFetchedDataToPreview) RequestPersist();
            return (true, null);
        }
        catch (Exception ex)
        {
            // Exceptions are returned as a message instead of thrown, so callers only check Ok.
            return (false, PrintingIntegration.Describe(ex));
        }
    }

    /// <summary>
    /// 按档案分页拉取下一段（cursor 为游标）；
    /// records 为空 = 没有更多 → ok=false 并给 message。
    /// 与单段拉取一样把结果生成为数据源并应用（设计基准 / 打印数据由开关决定）。
    /// </summary>
    public async Task<(bool Ok, string? Message, ExternalDataPageDto? Page)>
        FetchDataSourceProfilePageAsync(Guid id, string profileName, string kind, string? cursor)
    {
        var service = PrintingIntegration.Integrations;
        if (service is null)
            return (false, Loc.T("Msg:DocBackendNotConnectedCannotFetch"), null);
        try
        {
            // A null cursor is passed through unchanged to the service.
            var page = await service.FetchPageAsync(id, new FetchExternalDataPageInput { Cursor = cursor });
            // An empty page is reported as not ok but the page is still returned, so the caller
            // can inspect it.
            if (page.Records.Count == 0)
                return (false, "没有更多待打印的记录（该数据源已全部打印过）。", page);
            var type = ExternalIntegrationKinds.IsDatabase(kind)
                ? DataSourceType.Database
                : DataSourceType.ExternalApi;
            var ds = DataSourceService.CreateFromRecords(
                string.IsNullOrWhiteSpace(profileName) ? "数据源档案" : profileName,
                type,
                page.Fields,
                page.Records,
                integrationId: id,
                integrationName: profileName,
                replaceExisting: true);
            // Each page replaces the previous table for this profile instead of appending to it.
            ApplyFetchedDataSource(ds);
            RefreshBindings();
            RefreshVariablesPanel();
            if (!BindFetchedDataToPreview) RequestPersist();
            return (true, null, page);
        }
        catch (Exception ex)
        {
            return (false, PrintingIntegration.Describe(ex), null);
        }
    }

    /// <summary>给一张打印单的数据源记上数据源档案引用（档案 Id、名称与类型）。</summary>
    public void BindDataSourceProfileToCard(PageTemplate card, Guid id, string? name, DataSourceType type)
    {
        // A null card, or a card without a data source, leaves everything unchanged and nothing is
        // persisted.
        var ds = card?.DataSource;
        if (ds is null) return;
        // Only the profile reference and type are stamped. Fields and records stay as they are
        // until a fetch replaces them.
        ds.Type = type;
        ds.IntegrationId = id;
        ds.IntegrationName = name;
        RequestPersist();
    }

    #endregion
}
