using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.Core.DataSource;

/// <summary>数据源的来源类型。文件里按 <see cref="DataSourceTypeKeys"/> 的键保存。</summary>
public enum DataSourceType
{
    BuiltIn,
    CsvFile,
    JsonFile,
    ExternalApi,
    Database,
    /// <summary>用户粘贴或导入的自定义数据（JSON 等）。</summary>
    CustomFile,
}

/// <summary>粘贴 / 导入文本的格式。</summary>
public enum VariableTextFormat
{
    Csv,
    Tsv,
    Json,
    Excel,
}

/// <summary>
/// 一张数据表：字段（列）+ 记录（行）+ 当前记录下标，外加数据面板的展开 / 改名状态。
/// 记录按字段名存值；字段的 CurrentValue 是当前记录的镜像。
/// </summary>
public partial class DataSourceDefinition : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private int _totalRecords;
    [ObservableProperty] private int _currentRecordIndex;

    public DataSourceType Type { get; set; }
    public Guid? IntegrationId { get; set; }
    public string? IntegrationName { get; set; }

    /// <summary>只含设计样例（最多一条记录），不是完整数据。</summary>
    public bool IsSampleOnly { get; set; }

    public ObservableCollection<DataSourceField> Fields { get; } = new();
    public List<Dictionary<string, string>> Records { get; } = new();

    /// <summary>"3 / 15"；没有记录时为 "0 / 0"。</summary>
    public string RecordInfo => TotalRecords == 0 ? "0 / 0" : $"{CurrentRecordIndex + 1} / {TotalRecords}";

    public string TypeLabel => Type switch
    {
        DataSourceType.CsvFile => "CSV 文件",
        DataSourceType.JsonFile => "JSON 文件",
        DataSourceType.ExternalApi => "外部接口",
        DataSourceType.Database => "数据库",
        DataSourceType.CustomFile => "自定义数据",
        _ => "内置",
    };

    /// <summary>前几个字段名，如 "品名、批号、数量…"。</summary>
    public string FieldPreview => Fields.Count == 0
        ? "无字段"
        : string.Join("、", Fields.Take(3).Select(f => f.Name)) + (Fields.Count > 3 ? "…" : "");

    public string SizeSummary => $"{Fields.Count} 个字段 · {TotalRecords} 条记录";

    public string DisplaySummary => $"{Name} · {TypeLabel} · {SizeSummary}";

    // ---- 数据面板状态 ----

    /// <summary>是当前卡片正在用的数据源。</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsBranchOpen))] private bool _isCurrent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDetailClosed), nameof(IsBranchOpen))]
    private bool _isDetailOpen;

    public bool IsDetailClosed => !IsDetailOpen;

    /// <summary>字段 / 记录明细只在当前数据源展开时显示。</summary>
    public bool IsBranchOpen => IsCurrent && IsDetailOpen;

    [ObservableProperty] private bool _searchVisible = true;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsViewing))] private bool _isEditing;

    public bool IsViewing => !IsEditing;

    /// <summary>改名编辑缓冲区，提交时才写回 Name。</summary>
    [ObservableProperty] private string _nameDraft = "";

    partial void OnTotalRecordsChanged(int value) => OnPropertyChanged(nameof(RecordInfo));
    partial void OnCurrentRecordIndexChanged(int value) => OnPropertyChanged(nameof(RecordInfo));

    public void BeginEdit()
    {
        NameDraft = Name;
        IsEditing = true;
    }

    public void CancelEdit()
    {
        IsEditing = false;
        NameDraft = Name;
    }

    /// <summary>字段或记录数变化后刷新各摘要文字。</summary>
    public void NotifySummaryChanged()
    {
        OnPropertyChanged(nameof(RecordInfo));
        OnPropertyChanged(nameof(FieldPreview));
        OnPropertyChanged(nameof(SizeSummary));
        OnPropertyChanged(nameof(DisplaySummary));
    }

    /// <summary>
    /// 字段改名并把每条记录里的键一起改掉。新名为空或与别的字段重名时不改，返回 false。
    /// </summary>
    public bool RenameField(DataSourceField field, string oldName, string newName)
    {
        if (newName.Length == 0) return false;
        if (Fields.Any(f => !ReferenceEquals(f, field) && f.Name == newName)) return false;
        field.Name = newName;
        field.CommittedName = newName;
        if (oldName.Length > 0 && oldName != newName)
        {
            foreach (var record in Records)
            {
                if (record.Remove(oldName, out var value)) record[newName] = value;
            }
        }
        return true;
    }

    /// <summary>让每条记录恰好含有当前字段的键：多余的键去掉，缺的补空串。</summary>
    public void NormalizeRecordKeys()
    {
        foreach (var record in Records)
        {
            foreach (var key in record.Keys.Where(k => Fields.All(f => f.Name != k)).ToList())
                record.Remove(key);
            foreach (var f in Fields)
                record.TryAdd(f.Name, "");
        }
    }

    /// <summary>把字段的 CurrentValue 写回当前记录；还没有记录时新建一条。</summary>
    public void SyncCurrentRecordFromFields()
    {
        if (Records.Count == 0)
        {
            if (Fields.Count == 0) return;
            Records.Add(new Dictionary<string, string>(StringComparer.Ordinal));
            CurrentRecordIndex = 0;
            TotalRecords = Records.Count;
        }
        var record = Records[Math.Clamp(CurrentRecordIndex, 0, Records.Count - 1)];
        foreach (var f in Fields) record[f.Name] = f.CurrentValue;
    }
}

/// <summary>变量面板里的一行：一个字段 + 改名 / 改值的编辑态。</summary>
public partial class VariableItem : ObservableObject
{
    public VariableItem(DataSourceField field, int referenceCount)
    {
        Field = field;
        ReferenceCount = referenceCount;
        _name = field.Name;
    }

    public DataSourceField Field { get; }

    /// <summary>画布上引用这个字段的 {字段名} 个数。</summary>
    public int ReferenceCount { get; }

    /// <summary>显示名；提交时由 DataSourceDefinition.RenameField 写到字段上。</summary>
    [ObservableProperty] private string _name;

    public string CurrentValue
    {
        get => Field.CurrentValue;
        set
        {
            if (Field.CurrentValue == value) return;
            Field.CurrentValue = value;
            OnPropertyChanged();
        }
    }

    [ObservableProperty] private bool _isVisible = true;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsViewing))] private bool _isEditing;
    [ObservableProperty] private string _nameDraft = "";
    [ObservableProperty] private string? _valueDraft;

    public bool IsViewing => !IsEditing;

    public void BeginEdit()
    {
        NameDraft = Name;
        ValueDraft = CurrentValue;
        IsEditing = true;
    }

    public void CancelEdit()
    {
        IsEditing = false;
        NameDraft = Name;
        ValueDraft = CurrentValue;
    }

    /// <summary>字段改名（或还原）后，显示名跟上字段的名字。</summary>
    public void NotifyFieldNameChanged()
    {
        Name = Field.Name;
        OnPropertyChanged(nameof(CurrentValue));
    }
}

/// <summary>记录表格的一行：按字段排成的单元格。</summary>
public partial class RecordRowItem : ObservableObject
{
    private readonly DataSourceDefinition _source;

    public RecordRowItem(DataSourceDefinition source, int index, IEnumerable<DataSourceField> fields)
    {
        _source = source;
        Index = index;
        Cells = new ObservableCollection<RecordCellItem>(fields.Select(f => new RecordCellItem(this, f)));
    }

    public int Index { get; }

    public ObservableCollection<RecordCellItem> Cells { get; }

    [ObservableProperty] private bool _isCurrent;
    [ObservableProperty] private bool _searchVisible = true;

    /// <summary>这一行里某字段的值；行或字段不存在时为空串。</summary>
    public string GetValue(string fieldName) =>
        Index >= 0 && Index < _source.Records.Count
            ? _source.Records[Index].GetValueOrDefault(fieldName, "")
            : "";

    /// <summary>记录被改过后刷新各格的显示值。</summary>
    public void RefreshCells()
    {
        foreach (var cell in Cells) cell.NotifyValueChanged();
    }
}
