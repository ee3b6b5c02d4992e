/*
 * Implements the selection and variable-data half of the main editor view model. Variable data
 * enters through the import methods, which flush pending edits with CommitVariableEdits, build a
 * source with DataSourceService.CreateFromRecords, apply it, then refresh bindings and the
 * variables panel; the export methods read the active data source back out as JSON, CSV, TXT or
 * XLSX. Element selection lives in SelectedElements, and UpdateSelectionFlags derives the
 * per-element flags, SelectedElement and command availability from it. The Selected*, *Mm and
 * Line* properties read and write the geometry of SelectedElement, converting to millimetres with
 * MmPerPixel. Table editing adds nested selection state (the table, its selected cells, a
 * character range) that decides StyleScope.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelreLia.Abp.Localization;
using BelreLia.Core.DataSource;
using BelreLia.Models;


namespace BelreLia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Detaches the card's data source from its integration by clearing both IntegrationId and
    /// IntegrationName, then asks for a save.
    /// </summary>
    public void ClearDataSourceProfileBinding(PageTemplate card)
    {
        // A null card or a card without a data source leaves nothing to unbind.
        var ds = card?.DataSource;
        if (ds == null)
        {
            return;
        }

        // Already unbound (no id and no name): return before RequestPersist so an idle call does
        // not mark the document for saving.
        if (!ds.IntegrationId.HasValue && ds.IntegrationName == null)
        {
            return;
        }

        ds.IntegrationId = null;
        ds.IntegrationName = null;
        RequestPersist();
    }

    /// <summary>
    /// Installs freshly fetched records as the card's runtime data, reset to a real (not sample)
    /// set positioned on its first record.
    /// </summary>
    public void ApplyFetchedDataToCard(PageTemplate card, DataSourceDefinition ds)
    {
        if (card == null || ds == null)
        {
            return;
        }

        // TotalRecords mirrors the fetched list, so an empty fetch yields 0 records with the index
        // still at 0.
        ds.TotalRecords = ds.Records.Count;
        ds.CurrentRecordIndex = 0;
        ds.IsSampleOnly = false;
        card.RuntimeDataSource = ds; // commit as this card's runtime data (editor selection or preview pick)
        _previewRuntimeCards.Add(card); // user-fetched data: keep it local until saved
        // Only the card currently open in the editor redirects the shared ActiveDataSource; other
        // cards keep their own runtime source.
        if (card == ActiveTemplate)
        {
            // The editor binds via DataSourceService.ActiveDataSource; the label
            // containers also resolve @placeholders go through it, so it must
            // follow the row the user fetched.
            DataSourceService.ActiveDataSource = ds;
        }
    }

    /// <summary>导入一份新的数据源：创建数据源并把它设为当前数据源，变量面板立刻刷新。</summary>
    public void ImportVariables(
        string name,
        DataSourceType type,
        IEnumerable<string> fields,
        IEnumerable<Dictionary<string, string>> records)
    {
        // Flush any typing before creating: CreateFromRecords can replace the
        // active DataSource, after which a focus-out from the editor would apply
        // LostFocus to the *new* source.
        CommitVariableEdits();
        // The new source is applied before RefreshBindings and RefreshVariablesPanel so both read
        // the imported fields and records rather than the previous ones.
        var ds = DataSourceService.CreateFromRecords(name, type, fields, records);
        ApplyFetchedDataSource(ds);
        RefreshBindings();
        RefreshVariablesPanel();
        // The status message reports the created source's name together with its field and record
        // counts.
        VariableStatus = $"已导入：{ds.Name}（{ds.Fields.Count} 个字段、{ds.TotalRecords} 条记录）";
    }

    /// <summary>
    ///     导入变量（来自"导入文件"或"选择变量集"对话框）：
    ///     文本按分隔符割裂 → 重组为 字段 + 记录 → 设为当前数据源。
    /// </summary>
    public bool ImportVariablesFromText(string name, string text)
    {
        // Parsing runs before any state change, so a failed parse sets only the status (the
        // parser's error, or a localized fallback when it gives none) and returns false.
        var parsed = VariableTextParser.Parse(text);
        if (!parsed.Success)
        {
            VariableStatus = parsed.Error ?? Loc.T("Msg:DocImportFailedUnparsable");
            return false;
        }

        // A blank name falls back to a numbered default from the current source count: with 3
        // sources the new one gets number 4. Any other name is trimmed.
        var ds = string.IsNullOrWhiteSpace(name)
            ? $"导入 {DataSourceService.DataSources.Count + 1}"
            : name.Trim();

        // Flush any typing before creating: CreateFromRecords can replace the
        // active DataSource (Add-as-New path), after which a focus-out from the
        // editor would apply LostFocus to the *new* source — corrupting field
        // renames on the last column (see CommitVariableEdits doc comment).
        CommitVariableEdits();

        // JSON input is stored as a custom-file source; every other parsed format is treated as a
        // CSV file.
        var type = parsed.Format == VariableTextFormat.Json
            ? DataSourceType.CustomFile
            : DataSourceType.CsvFile;
        var createdDs = DataSourceService.CreateFromRecords(
            ds,
            type,
            parsed.Fields,
            parsed.Records);
        // The rest mirrors ImportVariables: apply, rebind, refresh the panel, then report which
        // format was recognised and the resulting counts.
        ApplyFetchedDataSource(createdDs);
        RefreshBindings();
        RefreshVariablesPanel();

        VariableStatus = $"已导入（{parsed.FormatLabel}）：{createdDs.Name}（{createdDs.Fields.Count} 个字段、" +
                         $"{createdDs.TotalRecords} 条记录）";
        return true;
    }

    /// <summary>导入 .xlsx：每张工作表（非空）各自成为一个数据表。返回导入的表数。</summary>
    public int ImportVariablesFromXlsx(string name, byte[] content)
    {
        // Null or zero-length content is rejected before a stream is opened, reporting 0 imported
        // tables.
        if (content is null || content.Length == 0)
        {
            VariableStatus = Loc.T("Msg:DocExcelImportEmptyFile");
            return 0;
        }

        // ParseXlsxSheets returns one parsed result per usable sheet; parse exceptions are caught,
        // logged to the console and reported as 0 tables.
        List<VariableTextParser.Result> sheets;
        try
        {
            using var ms = new MemoryStream(content);
            sheets = VariableTextParser.ParseXlsxSheets(ms);
            // Console diagnostics: byte size, sheet count and the first sheet's field names.
            Console.WriteLine(
                $"[XlsxImport] bytes={content.Length} sheets={sheets.Count}" +
                (sheets.Count > 0 ? " fields=[" + string.Join(",", sheets[0].Fields) + "]" : ""));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[XlsxImport] 解析异常：{ex}");
            VariableStatus = "Excel 解析失败：" + ex.Message;
            return 0;
        }

        // A readable workbook with no usable sheet is reported separately from a parse failure.
        if (sheets.Count == 0)
        {
            VariableStatus = Loc.T("Msg:DocExcelNoUsableSheet");
            return 0;
        }

        // Pending edits are flushed only once the import is certain to create sources.
        CommitVariableEdits();
        var baseName = string.IsNullOrWhiteSpace(name) ? Loc.T("Msg:DocExcelImport") : name.Trim();
        DataSourceDefinition? ds = null; var total = 0;
        // Each sheet becomes its own data source. With one sheet it takes the base name; with
        // three, the names get suffixes 1, 2 and 3.
        for (var i = 0; i < sheets.Count; i++)
        {
            var display = sheets.Count == 1
                ? baseName
                : $"{baseName}（{i + 1}）";
            ds = DataSourceService.CreateFromRecords(
                display,
                DataSourceType.CsvFile,
                sheets[i].Fields,
                sheets[i].Records);
            // total sums records across all sheets for the multi-sheet status message.
            total += sheets[i].Records.Count;
        }

        // ds is non-null because the loop ran at least once; only the last created sheet becomes
        // the applied source.
        ApplyFetchedDataSource(ds!);
        RefreshBindings();
        RefreshVariablesPanel();
        // One sheet reports that source's counts; several sheets report the sheet count, summed
        // fields and summed records.
        VariableStatus = sheets.Count == 1
            ? $"已导入（Excel）：{ds!.Name}（{ds.Fields.Count} 个字段、{ds.TotalRecords} 条记录）"
            : $"已导入（Excel）：{sheets.Count} 张数据表（共 {sheets.Sum(s => s.Fields.Count)} 个字段、{total} 条记录）";
        // The sheet count doubles as the number of tables created.
        return sheets.Count;
    }

    /// <summary>当前可编辑数据源的字段 + 记录导出为 JSON。</summary>
    public string ExportVariableSetJson()
    {
        // Flushing edits first makes the export include text still being typed in the variables
        // panel.
        CommitVariableEdits();
        var ds = DataSourceService.ActiveDataSource;
        // Without an active source or any field there is nothing to export; the status explains
        // and the result is null.
        if (ds == null || ds.Fields.Count == 0)
        {
            VariableStatus = Loc.T("Msg:DocNoFieldsAddOrImportFirst");
            return null;
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream,
                   new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            // Zero or one record becomes a single JSON object (FirstOrDefault passes null when
            // there are no records); two or more become an array of objects.
            if (ds.Records.Count <= 1)
            {
                WriteRecordJson(writer, ds, ds.Records.FirstOrDefault());
            }
            else
            {
                writer.WriteStartArray();
                foreach (var record in ds.Records)
                {
                    WriteRecordJson(writer, ds, record);
                }

                writer.WriteEndArray();
            }
        }

        // The buffered bytes are decoded as UTF-8 into the returned string.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// The CSV, TXT and XLSX exports share BuildDataTableSnapshot and return null when it finds
    /// nothing to export; only XLSX also receives the source name.
    /// </summary>
    public byte[] ExportVariableSetCsv()
    {
        var snap = BuildDataTableSnapshot();
        return snap is { } s ? DataTableExport.Csv(s.Fields, s.Records) : null;
    }

    public byte[] ExportVariableSetTxt()
    {
        var snap = BuildDataTableSnapshot();
        return snap is { } s ? DataTableExport.Txt(s.Fields, s.Records) : null;
    }

    public byte[] ExportVariableSetXlsx()
    {
        var snap = BuildDataTableSnapshot();
        return snap is { } s ? DataTableExport.Xlsx(s.Fields, s.Records, s.Name) : null;
    }

    /// <summary>
    /// Flattens the active data source into field names and per-record value maps for the table
    /// exporters.
    /// </summary>
    private (string Name, List<string> Fields, List<Dictionary<string, string>> Records)? BuildDataTableSnapshot()
    {
        CommitVariableEdits();
        var ds = DataSourceService.ActiveDataSource;
        if (ds == null || ds.Fields.Count == 0)
        {
            VariableStatus = Loc.T("Msg:DocNoFieldsAddOrImportFirst");
            return null;
        }

        // Column order follows the order of ds.Fields.
        var fields = ds.Fields.Select(f => f.Name).ToList();
        var records = new List<Dictionary<string, string>>();
        foreach (var record in ds.Records)
        {
            records.Add(BuildRecordValues(record, ds));
        }

        // A source with fields but no records still exports one row, built by BuildRecordValues
        // from a null record, so the file is never header-only.
        if (records.Count == 0)
        {
            records.Add(BuildRecordValues(null, ds));
        }

        return (ds.Name, fields, records);
    }

    /// <summary>
    /// Copies a field next to the original, including its current value and its value in every
    /// record.
    /// </summary>
    [RelayCommand]
    private void DuplicateVariable(VariableItem? item)
    {
        var ds = DataSourceService.ActiveDataSource;
        if (ds == null || item == null) return;
        CommitVariableEdits();

        var field = item.Field;
        // An item whose field is not in the active source (for example from a stale panel) is
        // ignored.
        if (!ds.Fields.Contains(field)) return;

        // The copy suffix is added, then made unique: if the suffixed name exists, 2, 3 and so on
        // are tried.
        var newName = MakeUniqueFieldName(ds, field.Name + "_副本");
        var copy = new DataSourceField
        {
            Name = newName,
            CurrentValue = field.CurrentValue
        };
        // CommitVariableEdits ran first, so sync copies the committed name to
        // avoid a spurious RenameVariableCommand on next commit.
        copy.CommittedName = newName;
        // The copy goes right after the original; appending at the end applies only if the index
        // lookup fails.
        var index = ds.Fields.IndexOf(field);
        ds.Fields.Insert(index < 0 ? ds.Fields.Count : index + 1, copy);

        foreach (var rec in ds.Records)
        {
            // Records missing the original field get an empty string, so every record has a key
            // for the new field.
            rec[newName] = rec.TryGetValue(field.Name, out var v)
                ? v
                : "";
        }

        // Record count and summary are refreshed before rebinding and persisting.
        ds.TotalRecords = ds.Records.Count;
        ds.NotifySummaryChanged();
        RefreshBindings();
        RefreshVariablesPanel();
        VariableStatus = $"已复制字段：{newName}";
        RequestPersist();
    }

    /// <summary>
    /// Returns wanted if no field has that name (ordinal, case-sensitive); otherwise appends 2, 3,
    /// ... until free: with "A" and "A2" taken, "A" yields "A3".
    /// </summary>
    private static string MakeUniqueFieldName(DataSourceDefinition ds, string wanted)
    {
        string candidate = wanted;
        int i = 2;
        while (ds.Fields.Any(f => string.Equals(f.Name, candidate, StringComparison.Ordinal)))
        {
            candidate = $"{wanted}{i++}";
        }

        return candidate;
    }

    // 条码支持边框（与文本一致使用 BorderThickness 作为粗细）
    public bool IsBorderElementSelected =>
        SelectedElement is TextElement or BarcodeElement or ImageElement;

    /// <summary>
    /// Pixel-space geometry of the selected element; getters return 0 and setters do nothing when
    /// nothing is selected.
    /// </summary>
    public double SelectedX
    {
        get => SelectedElement?.X ?? 0;
        set
        {
            if (SelectedElement == null) return;
            // Moving X or Y also changes PositionText, so both notifications are raised; size
            // setters raise only their own.
            SelectedElement.X = value;
            OnPropertyChanged(nameof(SelectedX));
            OnPropertyChanged(nameof(PositionText));
        }
    }

    public double SelectedY
    {
        get => SelectedElement?.Y ?? 0;
        set
        {
            if (SelectedElement == null) return;
            SelectedElement.Y = value;
            OnPropertyChanged(nameof(SelectedY));
            OnPropertyChanged(nameof(PositionText));
        }
    }

    public double SelectedWidth
    {
        get => SelectedElement?.Width ?? 0;
        set
        {
            if (SelectedElement == null) return;
            SelectedElement.Width = value;
            OnPropertyChanged(nameof(SelectedWidth));
        }
    }

    public double SelectedHeight
    {
        get => SelectedElement?.Height ?? 0;
        set
        {
            if (SelectedElement == null) return;
            SelectedElement.Height = value;
            OnPropertyChanged(nameof(SelectedHeight));
        }
    }

    /// <summary>
    /// Unlike the other setters, the status bar is notified even with no selection, since its text
    /// includes the rotation suffix.
    /// </summary>
    public double SelectedRotation
    {
        get => SelectedElement?.Rotation ?? 0;
        set
        {
            if (SelectedElement != null)
            {
                SelectedElement.Rotation = value;
                OnPropertyChanged(nameof(SelectedRotation));
            }

            OnPropertyChanged(nameof(StatusBarLeft));
            OnPropertyChanged(nameof(StatusBarLeftDisplay));
        }
    }

    /// <summary>
    /// Status bar text: an unsaved marker when dirty, the status, then the selected element's type,
    /// display name and rotation.
    /// </summary>
    public string StatusBarLeft
    {
        get
        {
            string dirtyPrefix = IsDirty ? "● 未保存 · " : string.Empty;
            // ReplaceLineEndings flattens multi-line element text so the status bar stays on one
            // line.
            if (SelectedElement == null) return (dirtyPrefix + StatusText).ReplaceLineEndings(" ");

            return $"{dirtyPrefix}{StatusText} - 选中：{SelectedElement.TypeName} \"{SelectedElementDisplayName}\"{RotationSuffix}".ReplaceLineEndings(" ");
        }
    }

    /// <summary>
    /// Rotations within 0.05 degrees of zero are hidden; 12.34 shows as 12.3 degrees.
    /// </summary>
    private string RotationSuffix =>
        SelectedElement is { } el && Math.Abs(el.Rotation) > 0.05
            ? $" · {el.Rotation:0.#}°"
            : string.Empty;

    /// <summary>
    /// Display name by element kind: text content, barcode value, or serial preview; any other kind
    /// shows its type name.
    /// </summary>
    private string SelectedElementDisplayName =>
        SelectedElement switch
        {
            TextElement t => t.Text,
            BarcodeElement b => b.Value,
            SerialElement s => s.PreviewValue,
            _ => SelectedElement?.TypeName ?? string.Empty
        };

    /// <summary>
    /// Position in millimetres with one decimal, from pixel coordinates times MmPerPixel.
    /// </summary>
    public string PositionText =>
        $"X: {(SelectedElement?.X ?? 0) * MmPerPixel:0.0}mm, Y: {(SelectedElement?.Y ?? 0) * MmPerPixel:0.0}mm";

    /// <summary>
    /// Millimetre views of the same geometry: getters multiply by MmPerPixel, setters divide the
    /// entered value before storing pixels.
    /// </summary>
    public double SelectedXmm
    {
        get => (SelectedElement?.X ?? 0) * MmPerPixel;
        set
        {
            if (SelectedElement == null) return;
            SelectedElement.X = value / MmPerPixel;
            OnPropertyChanged(nameof(SelectedXmm));
            OnPropertyChanged(nameof(PositionText));
        }
    }

    public double SelectedYmm
    {
        get => (SelectedElement?.Y ?? 0) * MmPerPixel;
        set
        {
            if (SelectedElement == null) return;
            SelectedElement.Y = value / MmPerPixel;
            OnPropertyChanged(nameof(SelectedYmm));
            OnPropertyChanged(nameof(PositionText));
        }
    }

    public double SelectedWidthMm
    {
        get => (SelectedElement?.Width ?? 0) * MmPerPixel;
        set
        {
            if (SelectedElement == null) return;
            SelectedElement.Width = value / MmPerPixel;
            OnPropertyChanged(nameof(SelectedWidthMm));
        }
    }

    public double SelectedHeightMm
    {
        get => (SelectedElement?.Height ?? 0) * MmPerPixel;
        set
        {
            if (SelectedElement == null) return;
            SelectedElement.Height = value / MmPerPixel;
            OnPropertyChanged(nameof(SelectedHeightMm));
        }
    }

    // ---- 线条专属：起点 / 终点 / 角度 / 长度（单位 mm） ----
    private LineElement SelectedLine => SelectedElement as LineElement;

    /// <summary>
    /// Line-only editors, in millimetres except LineAngle; each setter goes through a LineElement
    /// method and then refreshes all geometry bindings, since moving one point also moves the
    /// length, the angle and possibly the bounds.
    /// </summary>
    public double LineStartXmm
    {
        get => (SelectedLine?.StartPoint.X ?? 0) * MmPerPixel;
        set
        {
            if (SelectedLine is not { } l)
            {
                return;
            }

            // Anchor move: stays in Normal; the paper end of a reverse-drawn
            // segment does not follow.
            l.SetStartPoint(new Avalonia.Point(value / MmPerPixel, l.StartPoint.Y));
            NotifyElementGeometryChanged();
        }
    }

    public double LineStartYmm
    {
        get => (SelectedLine?.StartPoint.Y ?? 0) * MmPerPixel;
        set
        {
            if (SelectedLine is not { } l)
            {
                return;
            }

            // Same anchor-move rule as LineStartXmm, applied to Y.
            l.SetStartPoint(new Avalonia.Point(l.StartPoint.X, value / MmPerPixel));
            NotifyElementGeometryChanged();
        }
    }

    public double LineEndXmm
    {
        get => (SelectedLine?.PaperEndPoint.X ?? 0) * MmPerPixel;
        set
        {
            if (SelectedLine is not { } l)
            {
                return;
            }

            // Paper end: may flip a reverse-drawn segment.
            l.SetPaperEndPoint(new Avalonia.Point(value / MmPerPixel, l.PaperEndPoint.Y));
            NotifyElementGeometryChanged();
        }
    }

    public double LineEndYmm
    {
        get => (SelectedLine?.PaperEndPoint.Y ?? 0) * MmPerPixel;
        set
        {
            if (SelectedLine is not { } l)
            {
                return;
            }

            // Same paper-end rule as LineEndXmm, applied to Y.
            l.SetPaperEndPoint(new Avalonia.Point(l.PaperEndPoint.X, value / MmPerPixel));
            NotifyElementGeometryChanged();
        }
    }

    /// <summary>
    /// Angle is passed through unconverted; the line is rotated around its centre.
    /// </summary>
    public double LineAngle
    {
        get => SelectedLine?.Angle ?? 0;
        set
        {
            if (SelectedLine is not { } l)
            {
                return;
            }

            l.SetAngleAroundCenter(value);
            NotifyElementGeometryChanged();
        }
    }

    public double LineLengthMm
    {
        get => (SelectedLine?.Length ?? 0) * MmPerPixel;
        set
        {
            if (SelectedLine is not { } l)
            {
                return;
            }

            // Negative lengths are clamped to 0 before conversion to pixels.
            l.SetLength(Math.Max(value, 0) / MmPerPixel);
            NotifyElementGeometryChanged();
        }
    }

    /// <summary>
    /// Summary for the line panel: length in mm with one decimal and the angle normalised to the
    /// range -180 to 180.
    /// </summary>
    public string LineInfoText =>
        SelectedLine is not { } l
            ? string.Empty
            : $"长 {l.Length * MmPerPixel:0.0}mm，角度 {NormalizeAngle(l.Angle):0.#}°";

    /// <summary>
    /// Folds an angle into the range -180 to 180 and snaps values within 0.05 of zero to 0: 370
    /// gives 10, 190 gives -170, -190 gives 170.
    /// </summary>
    private static double NormalizeAngle(double deg)
    {
        double a = deg % 360;
        if (a > 180) a -= 360;
        if (a < -180) a += 360;
        return Math.Abs(a) < 0.05 ? 0 : a;
    }
    public bool HasActiveTemplate => _activeDocument?.ActiveTemplate != null;

    /// <summary>UI 文案访问器：.axaml 里写 <c>{Binding Localizer[Key]}</c>。</summary>
    public IUiLocalizer Localizer { get; }

    /// <summary>
    /// Raises change notifications for every property derived from element geometry; called after
    /// canvas drags and line edits so all editors and the status bar re-read.
    /// </summary>
    public void NotifyElementGeometryChanged()
    {
        OnPropertyChanged(nameof(SelectedX));
        OnPropertyChanged(nameof(SelectedY));
        OnPropertyChanged(nameof(SelectedWidth));
        OnPropertyChanged(nameof(SelectedHeight));
        OnPropertyChanged(nameof(SelectedRotation));
        OnPropertyChanged(nameof(SelectedXmm));
        OnPropertyChanged(nameof(SelectedYmm));
        OnPropertyChanged(nameof(SelectedWidthMm));
        OnPropertyChanged(nameof(SelectedHeightMm));
        OnPropertyChanged(nameof(PositionText));
        OnPropertyChanged(nameof(StatusBarLeft));
        OnPropertyChanged(nameof(StatusBarLeftDisplay));
        OnPropertyChanged(nameof(LineStartXmm));
        OnPropertyChanged(nameof(LineStartYmm));
        OnPropertyChanged(nameof(LineEndXmm));
        OnPropertyChanged(nameof(LineEndYmm));
        OnPropertyChanged(nameof(LineAngle));
        OnPropertyChanged(nameof(LineLengthMm));
        OnPropertyChanged(nameof(LineInfoText));
    }

    /// <summary>
    /// Click selection: a plain click replaces the selection, an additive click toggles the element
    /// in or out.
    /// </summary>
    public void SelectElement(ElementBase el, bool isAdditive = false)
    {
        // ✅ Ctrl+Click 取消已选中元素时不打开属性面板。
        if (!isAdditive || !SelectedElements.Contains(el))
        {
            // The properties panel opens for every click except an additive click that removes an
            // element.
            EnsurePropertiesOpen();
        }

        if (isAdditive)
        {
            if (SelectedElements.Contains(el)) SelectedElements.Remove(el);
            else SelectedElements.Add(el);
        }
        else
        {
            // 重复点击已选中元素：不重建选区（避免打断已开始的拖动）
            if (SelectedElements.Count == 1 && SelectedElements[0] == el) return;
            // After the change, UpdateSelectionFlags makes the clicked or added element the
            // primary SelectedElement.
            SelectedElements.Clear();
            SelectedElements.Add(el);
        }

        UpdateSelectionFlags();
    }

    /// <summary>框选/全选：一次性替换整个选区。primary 决定 SelectedElement（带手柄的那个）。</summary>
    public void SetSelection(IEnumerable<ElementBase> elements, ElementBase primary = null)
    {
        // Duplicates are dropped, and the primary is moved to the end because UpdateSelectionFlags
        // takes the last element as SelectedElement: [A, B, C] with primary A becomes [B, C, A].
        var list = elements.Distinct().ToList();
        if (primary != null && list.Remove(primary))
        {
            list.Add(primary);
        }

        // The panel opens for any non-empty selection, even when the early return below then skips
        // rebuilding.
        if (list.Count > 0)
        {
            EnsurePropertiesOpen();
        }

        // ✅ 程序性回写（如画布自动对齐）若等于当前选区则不重建：否则会打断正在进行的拖动
        if (list.Count == SelectedElements.Count &&
            list.All(SelectedElements.Contains) &&
            (primary == null || SelectedElement == primary))
        {
            return;
        }

        // Full replacement: clear, refill, then recompute flags.
        SelectedElements.Clear();
        foreach (var e in list) SelectedElements.Add(e);
        UpdateSelectionFlags();
    }

    /// <summary>当前可选中（会被全选包含）的元素：可见且非空。</summary>
    public IEnumerable<ElementBase> SelectableElements =>
        Elements.Where(e => e.VisibleAndNotEmpty);

    /// <summary>
    /// Selects every visible, non-empty element; with none, only a status message is set and the
    /// selection is kept.
    /// </summary>
    [RelayCommand]
    private void SelectAllElements()
    {
        var all = SelectableElements.ToList();
        if (all.Count == 0)
        {
            StatusText = Loc.T("Msg:DocNoSelectableElements");
            return;
        }

        SetSelection(all);
        StatusText = $"已全选 {all.Count} 个元素";
    }

    /// <summary>
    /// Empties the selection and resets every element's flags and SelectedElement to null.
    /// </summary>
    public void ClearSelection()
    {
        SelectedElements.Clear();
        UpdateSelectionFlags();
    }

    /// <summary>
    /// Syncs element flags, the primary element and delete/duplicate/align availability from
    /// SelectedElements; called after every selection change.
    /// </summary>
    private void UpdateSelectionFlags()
    {
        bool single = SelectedElements.Count == 1;
        foreach (var e in Elements)
        {
            e.IsSelected = SelectedElements.Contains(e);
            // 尺寸徽章只在「单个选中」时显示：框选多个时不出现一堆数值，
            // 也避免围绕整组算出的 X/Y 误导
            e.ShowSizeBadge = single && e.IsSelected;
        }

        // The *last* selected keeps the primary editor; Ctrl+Click additions take it over.
        SelectedElement = SelectedElements.Count > 0 ? SelectedElements[^1] : null;
        // Command availability depends on both selection size and locks, so it is refreshed on
        // every selection change.
        RaiseDeleteCanExecute();
    }

    /// <summary>
    /// Alignment needs at least two unlocked elements; locked ones do not count.
    /// </summary>
    public bool CanAlignSelection => EditableSelection.Count >= 2;

    /// <summary>
    /// Re-raises every selection-dependent property and command state, then updates the
    /// delete-button host.
    /// </summary>
    private void RaiseDeleteCanExecute()
    {
        OnPropertyChanged(nameof(CanDeleteSelection));
        OnPropertyChanged(nameof(CanDuplicateSelection));
        OnPropertyChanged(nameof(CanAlignSelection));
        DeleteCommand.NotifyCanExecuteChanged();
        DuplicateElementsCommand.NotifyCanExecuteChanged();
        RefreshDeleteButton();
    }

    private void RefreshDeleteButton()
    {
        // The delete button is shown only for a single selected element that is unlocked and
        // visible; otherwise desired is null and the collection is emptied.
        ElementBase desired = SelectedElements.Count == 1 && SelectedElements[0] is { IsLocked: false, Visible: true }
            ? SelectedElements[0]
            : null;
        // If the host already holds exactly the desired element, the collection is left untouched
        // to avoid needless UI churn.
        if (DeleteButtonElements.Count == 1 && DeleteButtonElements[0] == desired)
        {
            return;
        }

        DeleteButtonElements.Clear();
        if (desired != null)
        {
            DeleteButtonElements.Add(desired);
        }
    }

    /// <summary>
    /// Locking or unlocking the watched element changes what may be deleted, duplicated or aligned,
    /// so availability is recomputed.
    /// </summary>
    private void OnWatchedElementChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ElementBase.IsLocked))
        {
            RaiseDeleteCanExecute();
        }
    }

    /// <summary>
    /// Keeps at most one element subscribed for lock changes: the previous one is unhooked before
    /// the new one is hooked, and re-watching the same element returns early so the handler is
    /// never attached twice.
    /// </summary>
    private void WatchElementLock(ElementBase el)
    {
        if (ReferenceEquals(_lockWatched, el))
        {
            return;
        }

        if (_lockWatched != null)
        {
            _lockWatched.PropertyChanged -= OnWatchedElementChanged;
        }

        _lockWatched = el;
        if (el != null)
        {
            el.PropertyChanged += OnWatchedElementChanged;
        }
    }

    // ✅ 图层锁定：锁定元素不可被删除/移动。只对「可编辑」部分进行操作。
    private List<ElementBase> EditableSelection =>
        SelectedElements.Where(e => !e.IsLocked).ToList();

    // ---- 表格单元格选区（多选），由画布小方块点击触发 ----
    public ObservableCollection<TableCell> SelectedCells { get; } = new();

    /// <summary>
    /// Listener on the table whose cells are selected, attached by SetCellSelectionTable.
    /// </summary>
    private void OnCellSelectionTablePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // structural change → any selection is stale
        if (e.PropertyName is nameof(TableElement.Rows) or nameof(TableElement.Columns))
        {
            ClearCellSelection();
            return;
        }

        // style/content of the selection changed → sync toolbar + canvas highlight
        if (e.PropertyName is nameof(TableElement.Bold)
            or nameof(TableElement.Italic)
            or nameof(TableElement.Underline)
            or nameof(TableElement.FontFamily)
            or nameof(TableElement.Foreground)
            or nameof(TableElement.FontSize)
            or nameof(TableElement.TextAlignment)
            or nameof(TableElement.TextVerticalAlignment))
        {
            RaiseCellStyleChanged();
        }
    }

    /// <summary>
    /// Tracks the one table that owns the cell selection, moving the active flag and the property
    /// listener from the old table to the new one; null releases the current table.
    /// </summary>
    private void SetCellSelectionTable(TableElement table)
    {
        if (ReferenceEquals(_cellSelectionTable, table))
        {
            // same table still selected (e.g. canvas re-sync) — keep cells
            if (table != null)
            {
                table.IsCellSelectionActive = true;
            }

            return;
        }

        if (_cellSelectionTable != null)
        {
            _cellSelectionTable.IsCellSelectionActive = false;
            _cellSelectionTable.PropertyChanged -= OnCellSelectionTablePropertyChanged;
        }

        _cellSelectionTable = table;
        if (table != null)
        {
            table.IsCellSelectionActive = true;
            table.PropertyChanged += OnCellSelectionTablePropertyChanged;
        }
    }

    // 表格样式/元素样式工具栏用
    public TableElement SelectedTable => SelectedElement as TableElement;
    /// <summary>
    /// SelectedCell is the first selected cell, or null when none is selected.
    /// </summary>
    public bool HasCellSelection => SelectedCells.Count > 0;
    public TableCell SelectedCell => SelectedCells.Count > 0 ? SelectedCells[0] : null;

    // ---- 单元格内文字选区（样式工具栏的"当前范围"）----

    /// <summary>文字范围；(0,0) 即清除。</summary>
    public void SetCellCharSelection(int start, int length)
    {
        // Ranges that are empty, out of bounds, or cover the whole text collapse to (0,0). For
        // text "abcde": (1,2) is kept, (0,5) and (4,3) reset.
        var cell = SelectedCell;
        var len = cell?.Text?.Length ?? 0;
        if (cell == null || length <= 0 || start < 0 || start + length > len ||
            (start == 0 && length >= len))
        {
            start = 0;
            length = 0;
        }

        // An unchanged range skips the style-changed notification.
        if (_charSelStart == start && _charSelLength == length)
        {
            return;
        }

        _charSelStart = start;
        _charSelLength = length;
        RaiseCellStyleChanged();
    }

    /// <summary>
    /// Resets the character range quietly, without raising the style-changed notification.
    /// </summary>
    private void ClearCellCharSelection()
    {
        if (_charSelLength == 0 && _charSelStart == 0)
        {
            return;
        }

        _charSelStart = 0;
        _charSelLength = 0;
    }

    /// <summary>样式工具栏"当前范围"：表格本身 → 所选单元格 → 文字范围（像 Word 的选区层级）。</summary>
    public StyleScopeKind StyleScope
    {
        // Table scope when no table owns a cell selection; otherwise Characters if a text range is
        // set, else Cells.
        get
        {
            if (_cellSelectionTable == null)
            {
                return StyleScopeKind.Table;
            }

            return _charSelLength > 0 ? StyleScopeKind.Characters : StyleScopeKind.Cells;
        }
    }
}
