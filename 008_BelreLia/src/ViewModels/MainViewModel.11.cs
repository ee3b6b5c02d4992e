using System.Collections.Specialized;
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media;
using BelreLia.Abp.Localization;
using BelreLia.Core;
using BelreLia.Core.Barcode;
using BelreLia.Core.DataSource;
using BelreLia.Core.Drawing;
using BelreLia.Core.Icons;
using BelreLia.Core.Printing;
using BelreLia.Core.Project;
using BelreLia.Core.RichText;
using BelreLia.Core.Serial;
using BelreLia.Core.Tasks;
using BelreLia.Core.Tables;
using BelreLia.Models;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using BelreLia.Core.LabelStyle;

namespace BelreLia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private static readonly TimeSpan CardDataJsonAutoApplyDelay = TimeSpan.FromMilliseconds(600);

    #region 带变量文字（{字段名} / {{:值名}}：编辑模板与数据源均可）

    /// <summary>合法的字段名探测：用于在右键菜单里决定是否列出单个字段，与 <see cref="BelreLia.Core.DataSource.DataBindingResolver"/> 的宽容规则保持一致。</summary>
    private static readonly Regex FieldTokenRegex = new(@"\{([^{}]+)\}", RegexOptions.Compiled);

    #endregion

    /// <summary>
    /// "All" maps to int.MaxValue so that a single page holds every record. Sizes are record counts
    /// per page.
    /// </summary>
    private static readonly RecordPageSizeOption[] DefaultPageSizeOptions =
    {
        new RecordPageSizeOption(10, "10"),
        new RecordPageSizeOption(25, "25"),
        new RecordPageSizeOption(50, "50"),
        new RecordPageSizeOption(100, "100"),
        new RecordPageSizeOption(int.MaxValue, "All"),
    };

    /// <summary>
    /// The first option, 10 records per page, is the default.
    /// </summary>
    private static readonly RecordPageSizeOption DefaultPageSize = DefaultPageSizeOptions[0];

    /// <summary>
    /// Sizes are in millimetres, width then height. The 0 × 0 entry means paper that matches the
    /// label size rather than a fixed sheet.
    /// </summary>
    public static readonly (string Name, double WidthMm, double HeightMm)[] PrintPapers =
    {
        ("与标签同大（单标签）", 0, 0),
        ("A4（210 × 297 mm）", 210, 297),
        ("A4 横向（297 × 210 mm）", 297, 210),
        ("A5（148 × 210 mm）", 148, 210),
        ("A3（297 × 420 mm）", 297, 420),
        ("Letter（216 × 279 mm）", 216, 279),
        ("标签纸 100 × 150 mm", 100, 150),
        ("标签纸 100 × 60 mm", 100, 60),
    };

    /// <summary>记录分页的每页条数选项。</summary>
    public sealed class RecordPageSizeOption
    {
        public RecordPageSizeOption(int size, string label)
        {
            Size = size;
            Label = label;
        }

        public int Size { get; }

        public string Label { get; }
    }

    public enum QuickPanelKind
    {
        None = 0,
        ElementPalette = 1,
        ElementList = 2,
        Data = 3,
        ElementProps = 4,
    }

    public enum StyleScopeKind
    {
        Table = 0,
        Cells = 1,
        Characters = 2,
    }

    /// <summary>把一条记录按数据源字段顺序写成 JSON 对象；记录缺失的字段取字段当前值。</summary>
    internal static void WriteRecordJson(Utf8JsonWriter writer, DataSourceDefinition ds, Dictionary<string, string>? record)
    {
        writer.WriteStartObject();
        // Properties follow the order of ds.Fields. Record keys with no matching field are not
        // written, and a null current value is written as an empty string.
        foreach (var field in ds.Fields)
        {
            var value = record != null && record.TryGetValue(field.Name, out var recordValue) ? recordValue : field.CurrentValue;
            writer.WriteString(field.Name, value ?? "");
        }
        writer.WriteEndObject();
    }

    /// <summary>按数据源字段生成一条完整记录；记录缺失的字段取字段当前值。</summary>
    internal static Dictionary<string, string> BuildRecordValues(Dictionary<string, string>? record, DataSourceDefinition ds)
    {
        // Keys are ordinal, so names that differ only in case stay distinct. A null record yields
        // every field's current value, and a repeated field name keeps the value of the last one.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in ds.Fields)
        {
            values[field.Name] = record != null && record.TryGetValue(field.Name, out var recordValue)
                ? recordValue
                : field.CurrentValue ?? "";
        }
        return values;
    }

    private void OnLanguageChanged()
    {
        // The status text is reset before the broadcast so it is also re-read in the new language.
        StatusText = Loc.T("StatusReady");
        // An empty property name tells bindings that every property changed, so all localized text
        // is fetched again.
        OnPropertyChanged(string.Empty);
    }

    private void OnCurrentUserChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CurrentUserName));
        OnPropertyChanged(nameof(CurrentUserInitial));
        OnPropertyChanged(nameof(CurrentUserMenuHeader));
    }

    private void OnStatusPanelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsOpen")
            OnPropertyChanged(nameof(IsStatusBarVisible));
    }

    private void OnPageElementsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // This runs on every add, remove or reset, so z-order stays normalized without each caller
        // doing it.
        NormalizeZIndex();
        OnPropertyChanged(nameof(ElementCount));
    }

    private void OnUndoStateChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        // CanExecute is separate from the properties, so the commands must be notified too or the
        // buttons keep a stale state.
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    public void CreateSampleDocument()
    {

        // The sample label is 100 × 60 mm, with a text and a QR code on one layer.
        var document = new Document
        {
            Unit = DesignUnit.Millimeter,
            Width = 100,
            Height = 60,
        };
        document.Layers.Add(new Layer());
        var layer = document.Layers[0];
        layer.Elements.Add(new TextElement
        {
            X = 10, Y = 8, Width = 45, Height = 14, FontSize = 22, ContentKey = "content"
        });
        layer.Elements.Add(new BarcodeElement
        {
            X = 60, Y = 8, Width = 30, Height = 30, BarcodeType = "qrcode", Content = "BarNet"
        });

        OpenDocument(document);
        StatusText = "SampleCreated";
        NormalizeZIndex();
        // Undo history is cleared last so that building and opening the sample cannot be undone.
        UndoManager.Clear();
    }

    [RelayCommand(CanExecute = nameof(CanDuplicateSelection))]
    public void DuplicateElements()
    {
        if (Document == null) return;
        // This runs before the emptiness check, so the check sees the selection as this call
        // leaves it.
        Document.RemoveLineSelfOverlaps(SelectedElements);

        if (SelectedElements.Count == 0 && SelectedLine == null) return;
        var sourceList = SelectedElements.ToList();
        // The selected line is added only if it is not already in the list, so it is cloned once.
        if (SelectedLine != null && !sourceList.Contains(SelectedLine)) sourceList.Add(SelectedLine);

        var clones = new List<ElementBase>();
        foreach (var el in sourceList)
        {
            var clone = el.Clone();
            // Each clone gets a fresh Id so it never shares one with its source.
            clone.Id = Guid.NewGuid().ToString();
            // A 2-unit offset keeps the copy from sitting exactly on top of the original.
            clone.X += 2;
            clone.Y += 2;
            clones.Add(clone);
        }

        var page = Document.CurrentPage;
        foreach (var clone in clones)
        {
            page.Elements.Add(clone);
        }
        // If any clone is a line, the first such clone becomes the selected line and the element
        // selection is cleared. Otherwise SelectedLine becomes null and SelectedElements stays as
        // it was.
        SelectedLine = clones.FirstOrDefault(c => c is LineElement);
        if (SelectedLine != null) SelectedElements.Clear();
        StatusText = string.Format(Loc.T("StatusCopyElements"), clones.Count);
        NormalizeZIndex();
    }

    #region 命令

    [RelayCommand]
    private void SaveDocument()
    {
        if (Document == null) return;
        // 重新序列化以刷新 DocumentJson
        Document.DocumentJson = new DocumentService().SaveToJson(Document.System);

        // The editing project's path is tried first, then the last recent project. With neither,
        // no file is written and the document is only marked clean.
        var projectPath = EditingProject?.FilePath
                          ?? RecentProjectService.Instance.LastProjectPath;
        if (!string.IsNullOrWhiteSpace(projectPath))
        {
            EditingProject?.AttachDocument(Document);
            try
            {
                new DocumentService().SaveProject(projectPath, Document.System);
                StatusText = "SaveSuccess";
                // The dirty flag is cleared only after SaveProject returns. On an exception it
                // stays set and the message goes to the status bar.
                DocumentDirty = false;
                RefreshPagePickerDescriptionForCurrentDocument();
            }
            catch (Exception ex)
            {
                StatusText = string.Format(Loc.T("SaveFailed"), ex.Message);
            }
        }
        else
        {
            StatusText = "StatusSaved";
            DocumentDirty = false;
            RefreshPagePickerDescriptionForCurrentDocument();
        }
    }

    /// <summary>在标签管理（CloudLabel）里新建空白文档并置为正在编辑。</summary>
    [RelayCommand]
    private void NewDocument()
    {
        var projectVm = new ProjectViewModel
        {
            Name = "* 未命名项目",
            SourcePath = null
        };
        // A page must exist before its DocumentVm is read. If CurrentPage is still null, Document
        // becomes null.
        projectVm.EnsureCurrentPage();
        EditingProject = projectVm;
        Document = projectVm.CurrentPage?.DocumentVm;
        DocumentDirty = false;
        // 设置打印位图的初始尺寸，以便新建文档后立即预览
        PrintBitmapWidth = 900;
        // 900 × 540 is the same viewport size that ZoomFit assumes.
        PrintBitmapHeight = 540;
        NormalizeZIndex();
        StatusText = "NewDocumentCreated";
    }

    /// <summary>
    /// 关闭指定文档；若无剩余则关闭标签页并退出标注编辑器，留在 CloudLabel 主界面。
    /// </summary>
    [RelayCommand]
    private void CloseDocument(LabelDocument? doc)
    {
        if (doc == null) return;

        var idx = OpenDocuments.IndexOf(doc);
        if (idx < 0) return;

        // This is captured before removal, because the focused document is replaced below.
        var wasFocused = Document == doc;

        OpenDocuments.RemoveAt(idx);

        if (EditingProject != null)
        {
            var page = EditingProject.Pages.FirstOrDefault(p => ReferenceEquals(p.DocumentVm, doc));
            if (page != null)
            {
                EditingProject.Pages.Remove(page);
                // Page clipboard content is dropped whenever a project page goes away with its
                // document.
                _clipboardDocumentShapesBlob = null;
                _clipboardLabelPageDesignSheet = null;
                NotifyPrintBitmapViewsAfterPageClipboardChange();
                UpdatePageClipboardCommandStates();
                RefreshPagePickerDescriptionForCurrentDocument();
            }
        }

        UpdateModeFlags();

        if (OpenDocuments.Count == 0)
        {
            Document = null;
            DocumentDirty = false;
            if (EditingProject != null)
            {
                EditingProject.EndEditing();
                EditingProject = null;
            }

            EditingDatabaseTask = null;
            SelectedElement = null;
            UpdateModeFlags();
            HistoryItems.Clear();
            UndoManager.Clear();
            NotifyCanAlwaysCommands();
            NotifyCommandsCanExecuteChanged();
            StatusText = Loc.T("StatusReady");
            OnPropertyChanged(nameof(Lm2DataReadFilePath));
            OnPropertyChanged(nameof(Lm2DataReadStatusText));
            return;
        }

        // Focus moves to the document that took the closed one's slot, or to the new last one.
        // Closing index 2 of 3 leaves 2 documents and selects index 1.
        var newIdx = Math.Min(idx, OpenDocuments.Count - 1);
        Document = OpenDocuments[newIdx];

        // History is cleared only when the closed document was the focused one.
        if (wasFocused)
        {
            HistoryItems.Clear();
        }

        SelectedElement = null;
        UpdateModeFlags();
        NotifyCanAlwaysCommands();
        NotifyCommandsCanExecuteChanged();
        StatusText = Loc.T("StatusReady");
        OnPropertyChanged(nameof(Lm2DataReadFilePath));
        OnPropertyChanged(nameof(Lm2DataReadStatusText));
    }

    [RelayCommand]
    private void AddTemplate()
    {
        if (Document == null) return;
        // index is the new template's 1-based number, one past the current page. It feeds both the
        // default template and the status text.
        int index = Document.CurrentPageIndex + 1;
        var newPage = PageTemplate.CreateDefault(Document.Width, Document.Height, index);

        Document.Pages.Add(newPage);
        Document.CurrentPageIndex = index - 1;
        NormalizeZIndex();
        StatusText = string.Format(Loc.T("AddNewTemplateSuccess"), index);

        var proj = EditingProject;
        int? insertPos = null;
        if (proj != null)
        {
            var cur = GetSelectedProjectPageOrNull();
            if (cur != null)
            {
                // 插入到「当前选中项目页」之后，使界面上方新项出现在当前项下方（与产品预期的相对位置一致）
                var curIdx = proj.Pages.IndexOf(cur);
                if (curIdx >= 0)
                    insertPos = curIdx + 1;
            }
        }

        // With no project, or no selected page found in its list, the project page goes to the
        // default position.
        if (proj == null || insertPos == null)
            AddProjectPageForCurrentDocument();
        else
            AddProjectPageForCurrentDocument(insertPos);
    }

    [RelayCommand]
    private void CloseTemplate(PageTemplate? page)
    {
        if (Document == null || page == null) return;
        // At least one template always remains.
        if (Document.Pages.Count <= 1)
        {
            StatusText = Loc.T("CannotDeleteLastTemplate");
            return;
        }

        if (Document.CurrentPage == page)
        {
            // The choice is made while the page is still in the list. The last page hands over to
            // the one before it, and any other page to the one after it. With 3 pages, closing
            // index 2 gives 1, and closing index 0 also gives 1.
            int nextIndex = Document.Pages.IndexOf(page) == Document.Pages.Count - 1
                ? Document.Pages.Count - 2
                : Document.Pages.IndexOf(page) + 1;
            Document.CurrentPageIndex = nextIndex;
        }
        if (EditingProject != null && Document.Pages.Count > 0)
        {
            ProjectViewModel.RemoveProjectPageKeepingIsCurrentInvariant(EditingProject, page);
            _clipboardDocumentShapesBlob = null;
            _clipboardLabelPageDesignSheet = null;
            NotifyPrintBitmapViewsAfterPageClipboardChange();
            UpdatePageClipboardCommandStates();
            RefreshPagePickerDescriptionForCurrentDocument();
        }
        else
        {
            Document.Pages.Remove(page);
        }
        // This keeps the 1-based Index contiguous. After closing the middle of 3 pages, the rest
        // read 1 and 2.
        for (int i = 0; i < Document.Pages.Count; i++) Document.Pages[i].Index = i + 1;
        NormalizeZIndex();
        StatusText = Loc.T("CloseTemplateSuccess");
    }

    /// <summary>
    /// 底部「模板」条的删除钮：有待删选项时删该项；否则删当前模板。
    /// </summary>
    [RelayCommand]
    private void RemoveTemplateOrSelected()
    {
        // A page picked for deletion takes precedence over the current page and is cleared
        // afterwards.
        if (SelectedPageForDelete != null)
        {
            CloseTemplate(SelectedPageForDelete);
            SelectedPageForDelete = null;
            return;
        }
        if (Document?.CurrentPage != null)
            CloseTemplate(Document.CurrentPage);
    }

    #endregion

    #region 对齐、微调、与竖排文字的移动/缩放

    [RelayCommand]
    private void AlignLeft()
    {
        // Alignment uses each element's bounding rectangle from the helper, not its X. Vertical
        // text moves through ApplyGeometryChange instead. Example: left edges 5 and 12 both end at
        // 5, with the second shifted by −7.
        var bounds = GetSelectionBoundsForAlignment();
        if (bounds.Count == 0) return;
        double targetX = bounds.Min(b => b.bounds.X);
        foreach (var b in bounds)
        {
            if (b.el is VerticalTextElement)
                ApplyGeometryChange(b.el, b.bounds.X - targetX, 0);
            else
                b.el.X += (targetX - b.bounds.X);
        }
    }

    [RelayCommand]
    private void AlignCenterH()
    {
        var bounds = GetSelectionBoundsForAlignment();
        if (bounds.Count == 0) return;
        // The target is the mean of the centre X values, not the centre of the combined bounds.
        double avgCx = bounds.Average(b => b.bounds.Center.X);
        foreach (var b in bounds)
        {
            var cx = b.bounds.Center.X;
            if (b.el is VerticalTextElement)
                ApplyGeometryChange(b.el, cx - avgCx, 0);
            else
                b.el.X += (avgCx - cx);
        }
    }

    [RelayCommand]
    private void AlignRight()
    {
        var bounds = GetSelectionBoundsForAlignment();
        if (bounds.Count == 0) return;
        double targetR = bounds.Max(b => b.bounds.Right);
        foreach (var b in bounds)
        {
            if (b.el is VerticalTextElement)
                ApplyGeometryChange(b.el, b.bounds.Right - targetR, 0);
            else
                b.el.X += (targetR - b.bounds.Right);
        }
    }

    [RelayCommand]
    private void DistributeH()
    {
        var items = SelectedElements.ToList();
        // At least 3 elements are needed. The leftmost and rightmost keep their place and only the
        // inner ones move.
        if (items.Count < 3) return;
        var bounds = items.Select(e => (el: e, bounds: e.GetBoundingRect())).OrderBy(b => b.bounds.X).ToList();
        double left = bounds.First().bounds.X;
        double right = bounds.Last().bounds.Right;
        double totalW = bounds.Sum(b => b.bounds.Width);
        // Gaps between neighbours are equal, in left-edge order. Example: a span of 0–100 with
        // widths 10, 20 and 10 gives a gap of 30 and left edges 0, 40 and 90. Overlapping elements
        // give a negative gap.
        double gap = (right - left - totalW) / (bounds.Count - 1);
        double current = left;
        foreach (var b in bounds)
        {
            if (b.el is VerticalTextElement)
                ApplyGeometryChange(b.el, current - b.bounds.X, 0);
            else
                b.el.X = current;
            current += b.bounds.Width + gap;
        }
    }

    [RelayCommand]
    private void MakeSameSize()
    {
        var items = SelectedElements.ToList();
        foreach (var b in items)
        {
            // Every selected element gets a fixed 40 × 20 document units, not the size of another
            // member of the selection.
            b.Width = 40;
            b.Height = 20;
        }
    }

    [RelayCommand]
    private void BringToFront()
    {
        // Each selected element gets its own value above the page maximum, in selection order.
        // NormalizeZIndex then compacts the values.
        int maxZ = Document?.CurrentPage?.Elements.Max(e => e.ZIndex) ?? 0;
        foreach (var el in SelectedElements) el.ZIndex = ++maxZ;
        NormalizeZIndex();
    }

    [RelayCommand]
    private void SendToBack()
    {
        // All selected elements share 0, and ordering among them is left to NormalizeZIndex.
        foreach (var el in SelectedElements) el.ZIndex = 0;
        NormalizeZIndex();
    }

    [RelayCommand]
    private void BringForward()
    {
        foreach (var el in SelectedElements) el.ZIndex++;
        NormalizeZIndex();
    }

    [RelayCommand]
    private void SendBackward()
    {
        // The value may drop below 0 until NormalizeZIndex runs.
        foreach (var el in SelectedElements) el.ZIndex--;
        NormalizeZIndex();
    }

    [RelayCommand]
    private void Rotate90CW()
    {
        // With a design layout holding units, only selected single-segment tables rotate and the
        // method returns, so other selected elements are left as they are. This branch is skipped
        // when the primary selection is vertical text.
        if (SelectedElement is not VerticalTextElement && Document?.DesignLayout is { Units.Count: > 0 } tableLayoutC)
        {
            var ids = SelectedElements.Select(e => e.Id).OrderBy(x => x).ToHashSet();
            foreach (var unit in tableLayoutC.Units.Where(u => u.Table != null && ids.Contains(u.Table.Id) && u.Table.Segments.Count == 1))
            {
                RotateTableToDocumentOrientation(unit, 90, tableLayoutC);
            }
            NormalizeZIndex();
            return;
        }
        bool any = false;
        foreach (var el in SelectedElements.ToList())
        {
            if (el is not VerticalTextElement)
            {
                // Wraps within 0–270: 270 + 90 gives 0.
                el.RotationAngle = (el.RotationAngle + 90) % 360;
                any = true;
            }
        }
        // Vertical text never rotates, so the hint appears when nothing else was selected.
        if (!any) StatusText = Loc.T("RotateSelectHint");
    }

    [RelayCommand]
    private void Rotate90CCW()
    {
        if (SelectedElement is not VerticalTextElement && Document?.DesignLayout is { Units.Count: > 0 } tableLayoutCcw)
        {
            var ids = SelectedElements.Select(e => e.Id).OrderBy(x => x).ToHashSet();
            foreach (var unit in tableLayoutCcw.Units.Where(u => u.Table != null && ids.Contains(u.Table.Id) && u.Table.Segments.Count == 1))
            {
                RotateTableToDocumentOrientation(unit, -90, tableLayoutCcw);
            }
            NormalizeZIndex();
            return;
        }
        bool any = false;
        foreach (var el in SelectedElements.ToList())
        {
            if (el is not VerticalTextElement)
            {
                // C# % keeps the sign of the left operand, so 360 is added back. 0 − 90 gives −90,
                // which becomes 270.
                el.RotationAngle = ((el.RotationAngle - 90) % 360 + 360) % 360;
                any = true;
            }
        }
        if (!any) StatusText = Loc.T("RotateSelectHint");
    }

    #endregion

    #region 线条 / 画图类 / 工作区

    [RelayCommand]
    private void ZoomIn()
    {
        // Steps are 0.25, capped at 10, and are not snapped to a grid. After hitting the 0.1
        // floor, zoom-in goes to 0.35.
        ZoomLevel = Math.Min(10, ZoomLevel + 0.25);
        NotifyPrintBitmapViewNeedsRedraw();
    }

    [RelayCommand]
    private void ZoomOut()
    {
        // The floor is 0.1, so from 0.3 the result is 0.1, not 0.05.
        ZoomLevel = Math.Max(0.1, ZoomLevel - 0.25);
        NotifyPrintBitmapViewNeedsRedraw();
    }

    [RelayCommand]
    private void ZoomReset()
    {
        ZoomLevel = 1;
        PageScrollOffset = new Vector(0, 0);
        NotifyPrintBitmapViewNeedsRedraw();
    }

    [RelayCommand]
    private void ZoomFit()
    {
        // 基于页面尺寸和视口大小（900x540）计算适合缩放
        if (Document != null && Document.Width > 0 && Document.Height > 0)
        {
            var margin = new Avalonia.Thickness(PageMarginMm, PageMarginMm, PageMarginMm, PageMarginMm);
            // The page is laid out in a fixed 900 × 540 viewport at 96 DPI, with the page margin
            // on every side.
            var succeeded = TryLayoutCurrentPage(900, 540, margin, 96, out var layout);

            if (succeeded && layout is { ScaledPageWidth: > 0, ScaledPageHeight: > 0 })
            {
                var scaleX = 900 / (double)layout.ScaledPageWidth;
                var scaleY = 540 / (double)layout.ScaledPageHeight;
                // The smaller ratio keeps the whole page visible. A 450 × 180 scaled page gives 2
                // and 3, so 2. The result is not clamped to the 0.1–10 range used by the zoom
                // buttons.
                ZoomLevel = Math.Min(scaleX, scaleY);
                PageScrollOffset = new Vector(0, 0);
                NotifyPrintBitmapViewNeedsRedraw();
            }
            else
            {
                // A failed or empty layout falls back to 100 %, with the scroll reset.
                ZoomLevel = 1;
                PageScrollOffset = new Vector(0, 0);
                NotifyPrintBitmapViewNeedsRedraw();
            }
        }
        else
        {
            ZoomLevel = 1;
            PageScrollOffset = new Vector(0, 0);
            NotifyPrintBitmapViewNeedsRedraw();
        }
    }

    #endregion

    #region 阅读视图开关

    [RelayCommand]
    private void TogglePreviewMode()
    {
        // 仅切换标注中的阅读视图（打印位图叠加），不改动标标签页模式
        PrintModeImmediateService.Instance.IsPrintModeEnabled = !PrintModeImmediateService.Instance.IsPrintModeEnabled;
    }

    [RelayCommand]
    private void ToggleRuler() => ShowRuler = !ShowRuler;

    [RelayCommand]
    private void ToggleSnap() => IsSnapEnabled = !IsSnapEnabled;

    #endregion
}
