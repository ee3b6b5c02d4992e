/*
 * Keeps the card data panel and the variables panel in step with
 * DataSourceService.ActiveDataSource. The panel shows a pickable list of sources, a JSON view of
 * the current record that can be applied back as a single sample record, the field list and record
 * rows with a text filter, and inline renaming of tables and fields. RefreshVariablesPanel is the
 * central rebuild: it recreates field items and rows, cancels edits that the rebuild would orphan,
 * syncs each source's IsCurrent flag, reapplies the filter and then refreshes the JSON text and
 * the card source list. Two suppression flags are saved and restored around each JSON write or
 * apply so the two directions do not feed back into each other. Saving is only signalled through
 * PersistRequested.
 */
using BelreLia.Core.DataSource;
using BelreLia.Core.Export;
using BelreLia.Core.Scripting;
using BelreLia.Services;
using BelreLia.Models;
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using BelreLia.Abp.Localization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;



namespace BelreLia.ViewModels;

// 数据源面板的状态以及变量预览/编辑逻辑。
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Builds the candidate list: the current card source comes first if the service still holds
    /// it, then every other source that no page template is bound to. For example, with sources A,
    /// B and C, B bound to a template and C current, the list is [C, A]. The current source is kept
    /// even when it is itself bound.
    /// </summary>
    private void RefreshCardDataSources()
    {
        var current = ActiveCardDataSource;
        // Sources are matched by reference, so two definitions with equal contents still count as
        // different sources.
        var referencedPageSources = new HashSet<DataSourceDefinition>(ReferenceEqualityComparer.Instance);
        var document = ActiveDocument;
        if (document != null)
        {
            foreach (var template in document.PageTemplates)
            {
                if (template.DataSource is { } source)
                    referencedPageSources.Add(source);
            }
        }

        var next = new List<DataSourceDefinition>();
        if (current != null && DataSourceService.DataSources.Contains(current))
            next.Add(current);

        foreach (var ds in DataSourceService.DataSources)
        {
            // Skips the current source, which is already in the list.
            if (next.Any(x => ReferenceEquals(x, ds)))
                continue;
            // 卡片绑定的数据源不参与合并
            if (referencedPageSources.Contains(ds))
                continue;
            next.Add(ds);
        }

        // Zip compares by position, so the same sources in a different order still trigger a
        // rebuild. When nothing changed, the bound collection is left untouched.
        if (CardDataSources.Count == next.Count &&
            next.Zip(CardDataSources).All(p => ReferenceEquals(p.First, p.Second)))
        {
            return;
        }

        CardDataSources.Clear();
        foreach (var ds in next)
            CardDataSources.Add(ds);
    }

    /// <summary>按当前卡片数据源的当前记录刷新 JSON 文本。</summary>
    public void RefreshCardDataJson()
    {
        // While an auto-apply is running, this skips the refresh so the text the user is still
        // typing is not replaced by the reformatted result.
        if (_suppressCardDataJsonTextSync)
            return;

        var src = ResolveCardDataSource(ActiveTemplate);
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (src != null)
        {
            // Clamps a stale index into range. With 3 records, an index of 5 reads record 2 and -1
            // reads record 0. With no records, row is null and every value falls back to the
            // field's CurrentValue.
            var row = src.Records.Count > 0
                ? src.Records[Math.Clamp(src.CurrentRecordIndex, 0, src.Records.Count - 1)]
                : null;
            foreach (var f in src.Fields)
                map[f.Name] = row != null && row.TryGetValue(f.Name, out var v) ? v : f.CurrentValue ?? "";
        }

        // Restores the earlier value rather than false, so a call nested inside
        // ApplyCardDataJsonCore leaves that method's own suppression in place.
        var prevSuppress = _suppressCardDataJsonAutoApply;
        _suppressCardDataJsonAutoApply = true;
        try
        {
            CardDataJson = JsonSerializer.Serialize(map, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        }
        finally
        {
            _suppressCardDataJsonAutoApply = prevSuppress;
        }
    }

    public void ApplyCardDataJson()
    {
        ApplyCardDataJsonCore(auto: false);
    }

    /// <summary>
    /// Parses CardDataJson and replaces the card source's fields and records with one sample record
    /// built from its keys. auto is true only when called from FlushCardDataJsonAutoApply.
    /// </summary>
    private void ApplyCardDataJsonCore(bool auto)
    {
        // Stops any pending debounce so the same text is not applied a second time.
        _cardDataJsonDebounce?.Stop();

        // An automatic apply of blank text does nothing, so clearing the box does not wipe the
        // fields. A manual apply of blank text parses as {} and clears all fields and records.
        if (auto && string.IsNullOrWhiteSpace(CardDataJson))
        {
            _cardDataJsonAutoApplyPending = false;
            return;
        }

        _cardDataJsonAutoApplyPending = false;

        if (ActiveTemplate == null)
        {
            CardDataJsonHint = "请先选择一张卡片";
            return;
        }

        var prevTextSync = _suppressCardDataJsonTextSync;
        var prevAutoApply = _suppressCardDataJsonAutoApply;
        // Only automatic applies block the text refresh, because the refresh runs inside
        // RefreshVariablesPanel below. A manual apply therefore rewrites the box with the
        // normalized, indented JSON.
        if (auto)
            _suppressCardDataJsonTextSync = true;
        _suppressCardDataJsonAutoApply = true;
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(CardDataJson) ? "{}" : CardDataJson);
            var root = doc.RootElement;
            // An array is accepted by taking its first element, so [{"a":1},{"b":2}] applies only
            // a. An empty array yields a default element whose kind is Undefined and fails the
            // object check.
            if (root.ValueKind == JsonValueKind.Array)
                root = root.GetArrayLength() > 0 ? root[0] : default;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException("根节点必须是 JSON 对象，例如 { \"字段\": \"值\" }");

            var pairs = new List<(string Name, string Value)>();
            foreach (var p in root.EnumerateObject())
            {
                // Keys are trimmed before the duplicate check, so " a" and "a" are reported as the
                // same key. Duplicate property names that JsonDocument keeps are rejected here.
                var key = p.Name.Trim();
                if (key.Length == 0)
                    throw new FormatException("键不能为空");
                if (pairs.Any(x => x.Name == key))
                    throw new FormatException("键重复：" + key);
                pairs.Add((key, JsonValueToText(p.Value)));
            }

            // With no source resolved for the card, a new built-in table is created and bound to
            // the active card first.
            var src = ResolveCardDataSource(ActiveTemplate);
            if (src == null)
            {
                src = CreateDataSourceForNewCard();
                BindActiveCardToDataSource(src);
            }
            src.Fields.Clear();
            foreach (var (name, value) in pairs)
                src.Fields.Add(new DataSourceField { Name = name, CurrentValue = value });
            src.Records.Clear();
            // An empty object leaves zero fields and zero records, so TotalRecords becomes 0 and
            // no record is current.
            if (pairs.Count > 0)
                src.Records.Add(pairs.ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal));
            src.TotalRecords = src.Records.Count;
            src.CurrentRecordIndex = 0;
            src.IsSampleOnly = true;
            DataSourceService.ActiveDataSource = src;
            // The panel refresh runs before the bindings refresh and the persist request, so both
            // see the new fields.
            RefreshVariablesPanel();
            RefreshBindings();
            RequestPersist();
            CardDataJsonHint = auto
                ? $"已自动同步：{pairs.Count} 个键（单条示例）"
                : $"已应用：{pairs.Count} 个键（单条示例）";
        }
        catch (JsonException jex)
        {
            // The FormatException thrown for a bad root or key is not a JsonException, so it lands
            // in the general branch below with the "apply failed" prefix.
            CardDataJsonHint = "JSON 格式错误：" + jex.Message;
        }
        catch (Exception ex)
        {
            CardDataJsonHint = "应用失败：" + ex.Message;
        }
        finally
        {
            // Flags are restored even after a failure, so a bad input cannot leave syncing
            // switched off.
            _suppressCardDataJsonTextSync = prevTextSync;
            _suppressCardDataJsonAutoApply = prevAutoApply;
        }
    }

    /// <summary>
    /// Turns a JSON value into stored text. Strings lose their quotes, null becomes empty, booleans
    /// become true or false, and numbers, objects and arrays keep their raw JSON text, so 1.50
    /// stays "1.50".
    /// </summary>
    private static string JsonValueToText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.Null or JsonValueKind.Undefined => "",
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => value.GetRawText()
    };

    /// <summary>
    /// Table mode is the fallback when none of the JSON, database or external API modes is on.
    /// </summary>
    public bool IsCardDataTableMode => !IsCardDataJsonMode && !IsCardDataDatabaseMode && !IsCardDataExternalApiMode;

    /// <summary>
    /// The label names the view the toggle switches to, not the current one.
    /// </summary>
    public string CardDataViewToggleLabel => IsCardDataJsonMode
        ? "表格视图"
        : "JSON 视图";

    public bool IsCardDataSummaryVisible => !IsCardDataDatabaseMode && !IsCardDataExternalApiMode;

    public bool IsCardDataTitleVisible => !IsCardDataDatabaseMode && !IsCardDataExternalApiMode;

    /// <summary>
    /// The name counts existing sources, so with 2 sources the new table gets number 3.
    /// </summary>
    private DataSourceDefinition CreateDataSourceForNewCard()
        => DataSourceService.CreateBuiltIn($"数据表 {DataSourceService.DataSources.Count + 1}");

    /// <summary>停止卡片数据 JSON 的防抖计时器并清除挂起状态。</summary>
    private void StopCardDataJsonAutoApply()
    {
        _cardDataJsonDebounce?.Stop();
        // Clearing the target as well means a later flush finds nothing to apply.
        _cardDataJsonApplyTarget = null;
        _cardDataJsonAutoApplyPending = false;
    }

    /// <summary>若挂起的 JSON 仍属于当前卡片，立即应用。</summary>
    private void FlushCardDataJsonAutoApply()
    {
        if (!_cardDataJsonAutoApplyPending)
            return;

        // Read before StopCardDataJsonAutoApply clears it.
        var target = _cardDataJsonApplyTarget;
        StopCardDataJsonAutoApply();

        // If the user has switched cards since typing, the pending JSON is dropped rather than
        // applied to the wrong card.
        if (target is null || !ReferenceEquals(target, ActiveTemplate))
            return;

        ApplyCardDataJsonCore(auto: true);
    }

    /// <summary>
    /// Reads the service's active source. Setting it either switches to the template that owns the
    /// chosen source or makes that source active and binds it to the active card.
    /// </summary>
    public DataSourceDefinition SelectedVariableSource
    {
        get => DataSourceService.ActiveDataSource;
        set
        {
            // Null is ignored, so the active source cannot be cleared through this setter.
            if (value is null)
                return;

            if (ActiveDocument is { } doc && ActiveTemplate is { } activeTpl)
            {
                var mappedTpl = doc.PageTemplates.FirstOrDefault(t => ReferenceEquals(t.DataSource, value));
                // A source already bound to another card is reached by switching to that card, and
                // the rest of the setter is skipped.
                if (mappedTpl != null && !ReferenceEquals(mappedTpl, activeTpl))
                {
                    SwitchTemplate(mappedTpl);
                    return;
                }
            }

            if (ReferenceEquals(value, DataSourceService.ActiveDataSource))
            {
                // Re-selecting the active source only refreshes when its IsCurrent flag has fallen
                // out of sync.
                if (!value.IsCurrent)
                    RefreshVariablesPanel();
                return;
            }

            CollapseDataSourceDetails();
            DataSourceService.ActiveDataSource = value;
            RefreshVariablesPanel();
            RefreshBindings();
            if (ActiveTemplate is { } tpl)
                tpl.DataSource = value;
            RefreshScriptVariables();
            OnPropertyChanged(nameof(ActiveCardDataSource));
            OnPropertyChanged(nameof(ActiveCardDataSourceTip));
            OnPropertyChanged(nameof(ActiveCardDataTitle));
            EnsureCurrentBranchOpen();
        }
    }

    /// <summary>
    /// Exposes the service's own collection, so adding or removing sources there shows up without a
    /// rebuild.
    /// </summary>
    public ObservableCollection<DataSourceDefinition> VariableSources
        => DataSourceService.DataSources;

    /// <summary>卡片数据面板可选的数据源（不含被卡片绑定的数据源，当前数据源除外）。</summary>
    public ObservableCollection<DataSourceDefinition> CardDataSources { get; } = new();

    /// <summary>展开当前数据源的明细。</summary>
    public void EnsureCurrentBranchOpen()
    {
        var ds = DataSourceService.ActiveDataSource;
        if (ds == null || ds.IsDetailOpen)
            return;

        ds.IsDetailOpen = true;
    }

    private void SyncVariableSourceState()
    {
        // Exactly the active source, by reference, is marked current, and every other source is
        // collapsed. With no active source, none is current.
        var active = DataSourceService.ActiveDataSource;
        foreach (var ds in DataSourceService.DataSources)
        {
            var isCurrent = ReferenceEquals(ds, active);
            ds.IsCurrent = isCurrent;
            if (!isCurrent)
                ds.IsDetailOpen = false;
        }
    }

    /// <summary>收起所有数据表明细。</summary>
    public void CollapseDataSourceDetails()
    {
        foreach (var ds in DataSourceService.DataSources)
            ds.IsDetailOpen = false;
    }

    /// <summary>数据表明细是否已展开（按数据源）。</summary>
    public bool HasOpenDataSourceDetail
        => DataSourceService.DataSources.Any(s => s.IsDetailOpen);

    /// <summary>
    /// Toggles a table's detail. Pending variable edits are committed before either opening or
    /// closing.
    /// </summary>
    [RelayCommand]
    private void ToggleDataSourceDetail(DataSourceDefinition source)
    {
        if (source is null)
            return;

        if (source.IsDetailOpen)
        {
            CommitVariableEdits();
            source.IsDetailOpen = false;
            return;
        }

        CommitVariableEdits();
        // Opening a table that is not the active, current one collapses the others and makes it
        // active, so only that table's detail is open.
        if (!ReferenceEquals(source, DataSourceService.ActiveDataSource) || !source.IsCurrent)
        {
            CollapseDataSourceDetails();
            DataSourceService.ActiveDataSource = source;
            RefreshVariablesPanel();
            RefreshBindings();
        }

        source.IsDetailOpen = true;
    }

    public ObservableCollection<VariableItem> VariableFields { get; }
    public ObservableCollection<VariableItem> VariableColumns
        => _allVariableItems;   // 当前数据源的所有字段（与变量面板同步，可随增删列变化）
    public ObservableCollection<RecordRowItem> VariableRows { get; }

    /// <summary>
    /// The property patterns return false when no cell, source or field is being edited.
    /// </summary>
    public bool IsRecordCellEditing => _editingCell is { IsEditing: true };

    public bool IsSourceEditing => _editingSource is { IsEditing: true };

    public bool IsFieldEditing => _editingField is { IsEditing: true };

    public bool HasVariableFilter => !string.IsNullOrWhiteSpace(VariableFilter);

    private int TotalVariableCount => DataSourceService.ActiveDataSource?.Fields.Count ?? 0;

    public string VariableCountText
    {
        get
        {
            var total = TotalVariableCount;
            if (total == 0)
                return "字段";
            // With a filter, both counts are shown. For example, 2 of 5 fields visible reads as
            // "显示 2 / 共 5".
            return HasVariableFilter
                ? $"字段（显示 {VariableFields.Count} / 共 {total}）"
                : $"字段（{total}）";
        }
    }

    public bool HasVariables => TotalVariableCount > 0;
    public bool HasNoVariables => TotalVariableCount == 0;

    /// <summary>
    /// Separates "the filter hid every field" from "the source has no fields".
    /// </summary>
    public bool HasNoVisibleVariable
        => TotalVariableCount > 0 && VariableFields.Count == 0;

    public string VariableValueHint
    {
        get
        {
            var ds = DataSourceService.ActiveDataSource;
            // Uses TotalRecords rather than Records.Count and shows the index 1-based, so index 0
            // of 3 records reads as 1 / 3.
            return ds is null || ds.TotalRecords == 0
                ? "当前值（还没有记录）"
                : $"当前值（第 {ds.CurrentRecordIndex + 1} / {ds.TotalRecords} 条记录）";
        }
    }

    /// <summary>变量表格头的摘要（字段总数 + 当前记录进度）。</summary>
    public string VariableTableSummary
    {
        get
        {
            var ds = DataSourceService.ActiveDataSource;
            if (ds is null)
                return "字段";
            var fields = HasVariableFilter
                ? $"字段（显示 {VariableFields.Count} / 共 {ds.Fields.Count}）"
                : $"字段（{ds.Fields.Count}）";
            if (ds.TotalRecords == 0)
                return fields + " · 还没有记录";
            return $"{fields} · 记录 {ds.CurrentRecordIndex + 1} / {ds.TotalRecords}";
        }
    }

    /// <summary>
    /// False for a source with no fields, so the no-record hint appears only when there are fields
    /// to fill.
    /// </summary>
    public bool HasNoRecord => TotalVariableCount > 0 && (DataSourceService.ActiveDataSource?.Records.Count ?? 0) == 0;

    public bool HasVariableStatus => !string.IsNullOrWhiteSpace(VariableStatus);

    public IReadOnlyList<string> VariableRequestMethods { get; } = ["GET", "POST", "PUT", "PATCH", "DELETE"];

    /// <summary>
    /// Rebuilds the whole variables panel from the active source. Other panel refreshes are chained
    /// from here, so callers only need this one.
    /// </summary>
    public void RefreshVariablesPanel()
    {
        var src = DataSourceService.ActiveDataSource;

        _allVariableItems.Clear();
        if (src != null)
        {
            foreach (var field in src.Fields)
            {
                // 改名提交后保持不变；磁盘 JSON 可能缺失 committed 名
                if (string.IsNullOrEmpty(field.CommittedName))
                    field.CommittedName = field.Name;
                // Each rebuild wraps the same DataSourceField objects in new VariableItem
                // instances, which is why the field edit is cancelled below.
                _allVariableItems.Add(new VariableItem(field, CountReferences(field.Name)));
            }
        }

        // 重建表格行会替换所有格子，先撤销正在编辑的格子（放弃草稿）。
        var editingCell = _editingCell;
        if (editingCell is { IsEditing: true })
            editingCell.CancelEdit();
        _editingCell = null;
        // Rows are rebuilt only after the cell edit is dropped, so no orphaned cell is left in
        // edit mode.
        RefreshVariableRows();
        src?.NotifySummaryChanged();
        // Runs before the filter so that a filter term can still reopen the current table after
        // the non-current ones are collapsed.
        SyncVariableSourceState();
        ApplyVariableFilter();

        // 同样会替换 VariableItem，撤销还留作编辑态的名字行（放弃草稿）。
        var editingField = _editingField;
        if (editingField is { IsEditing: true })
            editingField.CancelEdit();
        _editingField = null;

        // 删除来源时也会撤销正在编辑的草稿。
        var editingSource = _editingSource;
        // Source objects survive the rebuild, so a table rename is cancelled only when its table
        // was removed.
        if (editingSource is { IsEditing: true } && !DataSourceService.DataSources.Contains(editingSource))
        {
            editingSource.CancelEdit();
            _editingSource = null;
        }

        RefreshRecordNavigationState();
        OnPropertyChanged(nameof(SelectedVariableSource));
        OnPropertyChanged(nameof(VariableSources));
        OnPropertyChanged(nameof(VariableValueHint));
        NormalizeActiveCardDataSource();
        OnPropertyChanged(nameof(HasVariables));
        OnPropertyChanged(nameof(HasNoVariables));
        EnsureCurrentBranchOpen();
        // These two run last so they see the final active source and records.
        RefreshCardDataJson();
        RefreshCardDataSources();
    }

    /// <summary>按当前数据源重建「表格行」，并给当前记录行打选中标记。</summary>
    private void RefreshVariableRows()
    {
        // Creates one row per record by index. A CurrentRecordIndex outside the records leaves no
        // row marked current.
        VariableRows.Clear();
        var src = DataSourceService.ActiveDataSource;
        if (src == null)
            return;

        for (var i = 0; i < src.Records.Count; i++)
            VariableRows.Add(new RecordRowItem(src, i, src.Fields) { IsCurrent = i == src.CurrentRecordIndex });
    }

    /// <summary>只更新行的「是否当前行」标记（不重建行/格子，编辑中的草稿得以保留）。</summary>
    private void SyncVariableRowsSelection()
    {
        var src = DataSourceService.ActiveDataSource;
        foreach (var row in VariableRows)
        {
            // Updates the flags in place, so cell drafts survive a change of record. With no
            // active source, every row is cleared.
            row.IsCurrent = src != null && row.Index == src.CurrentRecordIndex;
            row.RefreshCells();
        }
        // 字段行的样例值也是当前记录的值。
        foreach (var item in _allVariableItems)
            item.NotifyFieldNameChanged();
        // JSON 视图显示的是当前记录：换了当前条或改了值都要跟着刷新。
        RefreshCardDataJson();
    }

    /// <summary>
    /// Filters the active source's fields and rows and marks every source's visibility, using a
    /// trimmed, case-insensitive key.
    /// </summary>
    private void ApplyVariableFilter()
    {
        var key = (VariableFilter ?? "").Trim();
        var hasKey = key.Length > 0;
        var sourceMatch = hasKey && (DataSourceService.ActiveDataSource?.Name ?? "").Contains(key, StringComparison.OrdinalIgnoreCase);

        // 左侧列表只展示当前数据源对应的变量
        VariableFields.Clear();
        var fieldMatch = new Dictionary<DataSourceField, bool>();

        foreach (var item in _allVariableItems)
        {
            // A field shows if there is no key, if the key matches the source name (which shows
            // every field), if it matches the field name, or if any record's value for that field
            // contains it. For example, the key "abc" shows field name when some record's name is
            // "xABCx".
            var show = !hasKey
                || sourceMatch
                || item.Name.Contains(key, StringComparison.OrdinalIgnoreCase)
                || (DataSourceService.ActiveDataSource?.Records.Any(r =>
                    (r.TryGetValue(item.Field.Name, out var v) ? v : "")
                    .Contains(key, StringComparison.OrdinalIgnoreCase)) ?? false);
            item.IsVisible = show;
            fieldMatch[item.Field] = show;
            if (show)
                VariableFields.Add(item);
        }

        foreach (var row in VariableRows)
        {
            foreach (var cell in row.Cells)
                cell.IsVisible = !hasKey || (fieldMatch.TryGetValue(cell.Field, out var m) && m);
            // A row needs a visible cell whose value contains the key unless the source name
            // matched. A field shown only because its name matched does not by itself keep a row
            // visible.
            row.SearchVisible = !hasKey || sourceMatch || row.Cells.Any(c => c.IsVisible && c.Value.Contains(key, StringComparison.OrdinalIgnoreCase));
        }

        // All sources are checked, not just the active one, so HasNoSearchResult can tell when no
        // table matches.
        foreach (var ds in DataSourceService.DataSources)
        {
            if (!hasKey)
            {
                ds.SearchVisible = true;
                continue;
            }

            var nameMatch = ds.Name.Contains(key, StringComparison.OrdinalIgnoreCase);
            var recordMatch = ds.Fields.Any(f => f.Name.Contains(key, StringComparison.OrdinalIgnoreCase) ||
                ds.Records.Any(r => (r.TryGetValue(f.Name, out var v) ? v : "")
                    .Contains(key, StringComparison.OrdinalIgnoreCase)));
            ds.SearchVisible = nameMatch || recordMatch;
        }

        // 仅在有筛选词时展开当前数据表
        if (hasKey)
            EnsureCurrentBranchOpen();

        OnPropertyChanged(nameof(VariableCountText));
        OnPropertyChanged(nameof(VariableTableSummary));
        OnPropertyChanged(nameof(HasVariables));
        OnPropertyChanged(nameof(HasNoVariables));
        OnPropertyChanged(nameof(HasNoVisibleVariable));
        OnPropertyChanged(nameof(HasNoSearchResult));
    }

    /// <summary>
    /// True only while a filter is set and every source is hidden, which includes the case with no
    /// sources at all.
    /// </summary>
    public bool HasNoSearchResult
        => HasVariableFilter && DataSourceService.DataSources.All(d => !d.SearchVisible);

    public event Action PersistRequested;

    /// <summary>
    /// Does nothing when no handler is attached. The saving itself is left to the handler.
    /// </summary>
    public void RequestPersist() => PersistRequested?.Invoke();

    [RelayCommand]
    private void BeginSourceEdit(DataSourceDefinition source)
    {
        // Starting on the table that is already being edited is ignored. Any other table or field
        // edit is committed first.
        if (source is null || ReferenceEquals(_editingSource, source))
            return;
        CommitOtherEdits(keepSource: source, keepField: null);
        _editingSource = source;
        source.BeginEdit();
    }

    [RelayCommand]
    private void CommitSourceEdit(DataSourceDefinition source)
    {
        if (source is null || !source.IsEditing)
            return;

        var beforeName = source.Name;
        var want = (source.NameDraft ?? "").Trim();
        // Edit mode is left before validation, so every outcome below ends the edit, and a
        // rejected name simply reverts.
        _editingSource = null;
        source.CancelEdit();
        if (want.Length == 0)
        {
            VariableStatus = Loc.T("Msg:DocTableNameEmptyReverted");
            return;
        }

        if (string.Equals(beforeName, want, StringComparison.Ordinal))
            return;

        // Names are compared exactly, so a name that differs only in case is allowed.
        if (DataSourceService.DataSources.Any(d => !ReferenceEquals(d, source) && d.Name == want))
        {
            VariableStatus = "已存在同名数据表「" + want + "」，请换个名字。";
            return;
        }

        source.Name = want;
        source.NotifySummaryChanged();
        OnPropertyChanged(nameof(ActiveCardDataTitle));
        // Bindings are refreshed because they can refer to the table by name.
        RefreshBindings();
        VariableStatus = $"数据表「{beforeName}」已改名为「{want}」。";
        RequestPersist();
    }

    [RelayCommand]
    private void CancelSourceEdit(DataSourceDefinition source)
    {
        if (source is null || !source.IsEditing)
            return;
        source.CancelEdit();
        _editingSource = null;
        VariableStatus = "已放弃对数据表「" + source.Name + "」的改名。";
    }

    /// <summary>
    /// Commits, rather than discards, whichever table or field edit is open, skipping the one
    /// passed in as about to start.
    /// </summary>
    private void CommitOtherEdits(DataSourceDefinition keepSource, VariableItem keepField)
    {
        var src = _editingSource;
        if (src is { IsEditing: true } && !ReferenceEquals(src, keepSource))
            CommitSourceEdit(src);
        var fld = _editingField;
        if (fld is { IsEditing: true } && !ReferenceEquals(fld, keepField))
            CommitFieldEdit(fld);
    }

    [RelayCommand]
    private void BeginFieldEdit(VariableItem item)
    {
        if (item is null)
            return;
        if (ReferenceEquals(_editingField, item))
            return;
        CommitOtherEdits(keepSource: null, keepField: item);
        _editingField = item;
        item.BeginEdit();
    }

    [RelayCommand]
    private void CommitFieldEdit(VariableItem item)
    {
        if (item is null || !item.IsEditing)
            return;

        var oldName = item.Name;
        item.Name = item.NameDraft;
        // A null value draft is stored as an empty string.
        item.CurrentValue = item.ValueDraft ?? "";
        _editingField = null;
        item.CancelEdit();
        // Runs after edit mode is left, so the committed name and value are what get saved.
        CommitVariableEdits();
        if (!string.Equals(item.Name, oldName, StringComparison.Ordinal))
            VariableStatus = $"字段「{oldName}」已改名为「{item.Name}」。";
        // Persistence is requested even when neither the name nor the value changed.
        RequestPersist();
    }

    [RelayCommand]
    private void CancelFieldEdit(VariableItem item)
    {
        if (item is null || !item.IsEditing)
            return;
        item.CancelEdit();
        _editingField = null;
        // The status message uses the unchanged name, because CancelEdit drops the draft.
        VariableStatus = "已放弃对字段「" + item.Name + "」的改名。";
    }

    /// <summary>刷新记录导航相关状态（当前行高亮、翻页命令等）。</summary>
    public void RefreshRecordNavigationState()
    {
        OnPropertyChanged(nameof(HasNoRecord));
        OnPropertyChanged(nameof(VariableTableSummary));
        OnPropertyChanged(nameof(VariableValueHint));
        // Updates highlights without rebuilding the rows and also refreshes the JSON view of the
        // current record.
        SyncVariableRowsSelection();     // 更新各行的「是否当前行」高亮
        OnPropertyChanged(nameof(VariablePageInfo));
        OnPropertyChanged(nameof(CanGoToPreviousRecordPage));
        OnPropertyChanged(nameof(CanGoToNextRecordPage));
        // The four record paging commands re-check whether they can run after the record position
        // changes.
        FirstRecordPageCommand.NotifyCanExecuteChanged();
        PreviousRecordPageCommand.NotifyCanExecuteChanged();
        NextRecordPageCommand.NotifyCanExecuteChanged();
        LastRecordPageCommand.NotifyCanExecuteChanged();
    }
}
