/*
 * Handles element duplication, lock and visibility toggles, toast notifications, image insertion,
 * and the document and card (template) lifecycle: saving the live tree to a DocumentFile,
 * rebuilding it from one, switching, adding, closing and renaming cards, and horizontal alignment.
 * Only the active template's elements live in the shared Elements collection. Every other
 * template's elements are parked in _templateStores under the template Id. So any change of active
 * template must call SaveCurrentTemplateElements before the switch and LoadActiveTemplateElements
 * after it, or edits are lost. Loading clears the undo stack because undo commands hold the shared
 * Elements collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BelreLia.Core.DataSource;
using BelreLia.Core.Persistence;
using BelreLia.Models;
using BelreLia.Services.Fonts;
using BelreLia.Commands;
using BelreLia.Abp.Localization;
using BelreLia.Core.Integration;
using BelreLia.Hosting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelreLia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// True when at least one selected element is unlocked; an empty selection or one made only of
    /// locked elements gives false.
    /// </summary>
    public bool CanDeleteSelection => SelectedElements.Any(e => !e.IsLocked);

    [RelayCommand(CanExecute = nameof(CanDuplicateSelection))]
    private void DuplicateElements()
    {
        // Locked elements are skipped. If nothing selected is unlocked, the method returns without
        // touching the undo stack or the selection.
        var sources = SelectedElements.Where(e => !e.IsLocked).ToList();
        if (sources.Count == 0) return;

        var copies = new List<ElementBase>();
        foreach (var src in sources)
        {
            // Each copy is a DTO round trip of its source, offset by 10 on both axes; for example,
            // a source at (30, 40) yields a copy at (40, 50).
            var dto = DocumentStore.ToDto(src);
            dto.X += 10; dto.Y += 10;
            var clone = DocumentStore.FromDto(dto);
            // The copy gets a fresh name from NextElementName instead of keeping the name carried
            // over in the DTO.
            clone.Name = NextElementName(clone.TypeName);
            copies.Add(clone);
        }

        // All additions go into one CompositeCommand, so a single undo removes every copy
        // together.
        UndoStack.Execute(new CompositeCommand(
            copies.Select(c => (IUndoableCommand)new AddElementCommand(Elements, c)).ToArray()));
        // The selection moves to the new copies, with the last copy as the primary element.
        SetSelection(copies, copies[^1]);
        StatusText = sources.Count == 1 ? "已复制：" + copies[0].Name : $"已复制 {sources.Count} 个元素";
    }

    public bool CanDuplicateSelection => SelectedElements.Any(e => !e.IsLocked);

    public void ToggleElementLock(ElementBase el)
    {
        // The lock flag also drives CanDeleteSelection and CanDuplicateSelection, so a locked
        // element is left out of duplication.
        el.IsLocked = !el.IsLocked;
        var name = ElementDisplayName(el);
        StatusText = el.IsLocked
            ? "已锁定「" + name + "」：不可移动、缩放、旋转，也不可删除"
            : "已取消锁定「" + name + "」";
    }

    public void ToggleElementVisible(ElementBase el)
    {
        el.Visible = !el.Visible;
        var name = ElementDisplayName(el);
        StatusText = el.Visible
            ? "已显示「" + name + "」"
            : "已隐藏「" + name + "」：画布与导出都不再输出";
    }

    /// <summary>
    /// Uses the user-given Name when it has visible characters, otherwise the element's
    /// DisplayName.
    /// </summary>
    public static string ElementDisplayName(ElementBase el) =>
        !string.IsNullOrWhiteSpace(el.Name) ? el.Name : el.DisplayName;

    [RelayCommand]
    private void SaveDocument()
    {
        // Only clears the dirty flag and sets the status text; nothing is written anywhere by this
        // method.
        MarkSaved("已保存：" + ActiveDocumentName);
    }

    public void MarkSaved(string message)
    {
        IsDirty = false;
        StatusText = message;
    }

    /// <summary>
    /// HasToasts is computed, so every method that changes Toasts raises its change notification by
    /// hand.
    /// </summary>
    public ObservableCollection<SaveToast> Toasts { get; } = new();
    public bool HasToasts => Toasts.Count > 0;

    public void ShowToast(ToastSeverity severity, string message, string? detail = null)
    {
        var toast = new SaveToast(severity, message, detail, OnToastDismissRequested);
        for (var i = 0; i < Toasts.Count; i++)
        {
            // A new toast is dropped when an open toast already has the same Key. A toast that is
            // already closing does not block a repeat.
            if (!Toasts[i].IsClosing && Toasts[i].Key == toast.Key) return; // 同 key 去重
        }
        Toasts.Add(toast);
        while (Toasts.Count > MaxToasts) Toasts.RemoveAt(0);
        OnPropertyChanged(nameof(HasToasts));
    }

    private void OnToastDismissRequested(SaveToast toast)
    {
        // A dismiss only starts the close phase. The toast stays in the collection until
        // TickToasts sees AdvanceClose report it finished.
        toast.BeginClose();
    }

    public void TickToasts(double elapsedMs)
    {
        // Walks backwards because RemoveToast can drop the current entry during the loop. With
        // RemainingMs 3000 and 16 ms ticks, the 188th tick takes it to -8 and begins closing.
        // Paused toasts keep their remaining time.
        for (var i = Toasts.Count - 1; i >= 0; i--)
        {
            var t = Toasts[i];
            if (t.IsClosing)
            {
                if (t.AdvanceClose(elapsedMs)) RemoveToast(t);
                continue;
            }
            if (!t.IsPaused)
            {
                t.RemainingMs -= elapsedMs;
                if (t.RemainingMs <= 0) t.BeginClose();
            }
        }
    }

    public void ClearToasts()
    {
        // Returns early on an empty collection to avoid a needless HasToasts notification.
        // Otherwise it removes every toast at once, skipping close animations.
        if (Toasts.Count == 0) return;
        Toasts.Clear();
        OnPropertyChanged(nameof(HasToasts));
    }

    private void RemoveToast(SaveToast toast)
    {
        Toasts.Remove(toast);
        OnPropertyChanged(nameof(HasToasts));
    }

    public void AddImageElement(byte[] data, string fileName, string? localPath = null)
    {
        ImageElement img;
        try
        {
            // The image is decoded into a new element first. On any exception only the status text
            // changes and no placement starts.
            img = new ImageElement { X = 20, Y = 20 };
            img.LoadFromStream(new System.IO.MemoryStream(data),
                string.IsNullOrWhiteSpace(localPath) ? fileName : localPath);
        }
        catch (Exception ex)
        {
            StatusText = "图片载入失败：" + UserFacingError.Describe(ex);
            return;
        }
        FitImageSize(img);
        // The placement factory returns this same instance, so the size fitted here is the size
        // the tool starts with.
        BeginPlacement(new PlacementTool("image", "图片", img.Width, img.Height, () => img), true);
        StatusText = "单击放置图片「" + fileName + "」，或拖动确定大小（Esc 取消）";
    }

    /// 把当前选中的图片元素替换为新文件，保留坐标/旋转/圆角/顺序等版面属性。
    public void ReplaceSelectedImage(byte[] data, string fileName, string? localPath = null)
    {
        // Only acts when the primary selection is an ImageElement; otherwise it returns silently.
        if (SelectedElement is not ImageElement img) return;
        try
        {
            img.LoadFromStream(new System.IO.MemoryStream(data),
                string.IsNullOrWhiteSpace(localPath) ? fileName : localPath);
        }
        catch (Exception ex)
        {
            StatusText = "图片载入失败：" + UserFacingError.Describe(ex);
            return;
        }
        // Width and Height are recalculated from the new bitmap's pixel size, so the previous
        // dimensions are not kept.
        FitImageSize(img);
        StatusText = "已替换图片：" + fileName;
    }

    // 按原图比例缩放，使最大边不超过 160（最小 8）
    private static void FitImageSize(ImageElement img)
    {
        var bmp = img.Image;
        if (bmp == null) return;
        var iw = bmp.PixelSize.Width;
        var ih = bmp.PixelSize.Height;
        // A missing bitmap or a zero pixel dimension leaves the current size untouched.
        if (iw <= 0 || ih <= 0) return;
        // Scale is capped at 1, so small images keep their size. 800×400 gives scale 0.2 and a
        // size of 160×80, while 50×30 stays 50×30. With 2000×10 the height rounds to 1 and is then
        // raised to the minimum of 8.
        var scale = Math.Min(1.0, 160.0 / Math.Max(iw, ih));
        img.Width = Math.Max(8, Math.Round(iw * scale));
        img.Height = Math.Max(8, Math.Round(ih * scale));
    }

    public DocumentFile CaptureDocumentFile()
    {
        // Copies the live Elements into the store first, so the active card's current edits are
        // included in the snapshot.
        SaveCurrentTemplateElements();
        var file = new DocumentFile
        {
            ActiveDocumentIndex = _activeDocument == null
                ? 0
                : Math.Max(0, Documents.IndexOf(_activeDocument))
        };
        foreach (var doc in Documents)
        {
            var docDto = new DocumentDto
            {
                Name = doc.Name,
                ActiveTemplateIndex = doc.ActiveTemplate == null
                    ? 0
                    : Math.Max(0, doc.PageTemplates.IndexOf(doc.ActiveTemplate))
            };
            foreach (var tpl in doc.PageTemplates)
            {
                var tplDto = new TemplateDto
                {
                    Name = tpl.Name,
                    DataSourceName = tpl.DataSource?.Name,
                    DataSource = tpl.DataSource is { } tplDs
                        ? DataSourceSnapshot.ToDto(tplDs, sampleOnly: false)
                        : null,
                    GridSpacingMm = tpl.GridSpacingMm,
                    CornerRadiusMm = tpl.CornerRadiusMm,
                    WidthMm = tpl.WidthMm,
                    HeightMm = tpl.HeightMm,
                    Guides = tpl.Guides.Select(g => new GuideDto
                    {
                        IsVertical = g.Orientation == GuideOrientation.Vertical,
                        PositionMm = g.PositionMm,
                    }).ToList(),
                    Rfid = tpl.Rfid.Clone(),
                };
                // A template with no stored element list is saved with an empty Elements list.
                if (_templateStores.TryGetValue(tpl.Id, out var stored))
                    tplDto.Elements.AddRange(stored.Select(DocumentStore.ToDto));
                docDto.Templates.Add(tplDto);
            }
            file.Documents.Add(docDto);
        }
        CaptureDataSourcesInto(file);
        return file;
    }

    private void CaptureDataSourcesInto(DocumentFile file)
    {
        var collected = new List<DataSourceDefinition>();
        foreach (var doc in Documents)
        foreach (var tpl in doc.PageTemplates)
        {
            var ds = tpl.DataSource;
            // Duplicates are found by reference, so a definition shared by several templates
            // appears once in the top-level list. With no data sources the list is set to null
            // rather than left empty.
            if (ds != null && !collected.Any(x => ReferenceEquals(x, ds)))
                collected.Add(ds);
        }
        file.DataSources = collected.Count == 0
            ? null
            : collected.Select(ds => DataSourceSnapshot.ToDto(ds, sampleOnly: false)).ToList();
    }

    /// 把读回的磁盘快照重新变成活的文档/模板树；不经过 ActiveDocument 的 setter，最后手动刷新 UI。
    public void ApplyDocumentFile(DocumentFile file)
    {
        Documents.Clear();
        _templateStores.Clear();
        _activeDocument = null;

        // 顶层 DataSources 里的快照是附属数据——每个模板仍然内嵌自己那一份。
        // 顶层池只兜底承接"模板丢了但数据源本体还在"的场景（极端情况）。
        if ((file.DataSources is { Count: > 0 }
             || file.Documents.Any(d => d.Templates.Any(t => t.DataSource != null))))
        {
            // The designer's data source pool is cleared only when the file carries some data
            // source. Otherwise existing entries stay, so the lookup by name and the active-source
            // fallback below can still use them.
            DataSourceService.DataSources.Clear();
            DataSourceService.ActiveDataSource = null;
        }

        // Names are trimmed and compared ordinally, and a later entry overwrites an earlier one
        // with the same name. poolFallback is the first non-null entry whatever its name.
        var poolByName = new Dictionary<string, DataSourceDto>(StringComparer.Ordinal);
        DataSourceDto? poolFallback = null;
        foreach (var poolDto in file.DataSources ?? new List<DataSourceDto>())
        {
            if (poolDto == null) continue;
            poolFallback ??= poolDto;
            var key = (poolDto.Name ?? "").Trim();
            if (key.Length > 0) poolByName[key] = poolDto;
        }

        // 把每张卡片的数据源作为「卡片自己的 DataSource」安装上去；
        // 旧文件没有 DataSource 时按名字引用 / 池首项兜底，老文件缺省也不会哑掉。
        foreach (var docDto in file.Documents)
        {
            var doc = new LabelDocument { Name = docDto.Name };
            foreach (var tplDto in docDto.Templates)
            {
                var tpl = new PageTemplate
                {
                    Name = tplDto.Name,
                    GridSpacingMm = tplDto.GridSpacingMm,
                    CornerRadiusMm = tplDto.CornerRadiusMm,
                    WidthMm = tplDto.WidthMm,
                    HeightMm = tplDto.HeightMm,
                };
                // The embedded snapshot wins, then a pool entry with the template's
                // DataSourceName, then the first pool entry. So when the pool is non-empty, a
                // template whose name is not found there still gets the first entry.
                var source = tplDto.DataSource
                             ?? (tplDto.DataSourceName is { Length: > 0 } key && poolByName.TryGetValue(key, out var named) ? named : null)
                             ?? poolFallback;
                if (source != null)
                {
                    // Each call registers a separate definition. Two templates embedding sources
                    // called "A" end up with "A" and "A（2）".
                    tpl.DataSource = RegisterCardDataSource(source);
                }
                else if (tplDto.DataSourceName is { Length: > 0 } wanted
                         && DataSourceService.DataSources.FirstOrDefault(d2 => d2.Name == wanted)
                             is { } named2)
                {
                    tpl.DataSource = CloneCardDataSource(named2);
                }
                else if (DataSourceService.ActiveDataSource is { } fallback)
                {
                    tpl.DataSource = CloneCardDataSource(fallback);
                }
                // Guides may be null in the file, in which case the template starts without
                // guides.
                if (tplDto.Guides != null)
                {
                    foreach (var g in tplDto.Guides)
                    {
                        tpl.Guides.Add(new DesignerGuide
                        {
                            Orientation = g.IsVertical ? GuideOrientation.Vertical : GuideOrientation.Horizontal,
                            PositionMm = g.PositionMm,
                        });
                    }
                }
                tpl.Rfid.CopyFrom(tplDto.Rfid);
                doc.PageTemplates.Add(tpl);
                // Elements go into the store under the newly created template's Id. They reach
                // Elements only when that template's elements are loaded.
                _templateStores[tpl.Id] = tplDto.Elements.Select(DocumentStore.FromDto).ToList<ElementBase>();
            }
            if (doc.PageTemplates.Count > 0)
            {
                // Out-of-range indices from the file are clamped; for example, index 5 with three
                // templates selects index 2, and a negative index selects 0.
                var ti = Math.Clamp(docDto.ActiveTemplateIndex, 0, doc.PageTemplates.Count - 1);
                doc.SetActive(doc.PageTemplates[ti]);
            }
            Documents.Add(doc);
        }
        if (Documents.Count == 0)
        {
            SetActiveDocument(null);
        }
        else
        {
            SetActiveDocument(Documents[
                Math.Clamp(file.ActiveDocumentIndex, 0, Documents.Count - 1)]);
        }
        OnPropertyChanged(nameof(ActiveTemplate));
        OnPropertyChanged(nameof(HasActiveTemplate));
    }

    /// 把卡片自带的数据源登记到设计器里：
    /// 同名碰撞时自动加 "（2）" 后缀；入池保证编辑器下拉能看到它。
    private DataSourceDefinition RegisterCardDataSource(DataSourceDto dto)
    {
        var ds = DataSourceSnapshot.FromDto(dto, sampleOnly: false);
        var unique = ds.Name;
        var n = 2;
        // Suffixes are always built from the original name. If "库存" and "库存（2）" exist, the loop
        // tries "库存（2）" and then settles on "库存（3）".
        while (DataSourceService.DataSources.Any(d => d.Name == unique))
        {
            unique = $"{ds.Name}（{n++}）";
        }
        ds.Name = unique;
        DataSourceService.DataSources.Add(ds);
        return ds;
    }

    private void SaveCurrentTemplateElements()
    {
        var tpl = _activeDocument?.ActiveTemplate;
        if (tpl == null) return;
        // Stores a new list holding the same element instances under the active template's Id;
        // nothing happens when there is no active template.
        _templateStores[tpl.Id] = Elements.ToList();
    }

    private void LoadActiveTemplateElements()
    {
        // 撤销命令握着共享的 Elements 集合：换页、换标签后旧的撤销历史不能再用。
        UndoStack.Clear();
        // Clearing happens even when no template is active, so the canvas and selection empty out
        // in that case too.
        Elements.Clear();
        SelectedElements.Clear();
        SelectedElement = null;
        var tpl = _activeDocument?.ActiveTemplate;
        WatchActiveTemplate();
        RaisePageMetricsChanged();
        // FitRequest is a counter, so each load changes its value.
        FitRequest++;
        if (tpl == null) return;
        if (_templateStores.TryGetValue(tpl.Id, out var items))
        {
            // Sorting by ZIndex ascending and then reversing puts the highest ZIndex first in
            // Elements.
            foreach (var el in items.OrderBy(e => e.ZIndex).Reverse())
                Elements.Add(el);
        }
        // 切换模板时把当前模板用到的远程字体异步补齐；文字/条码里的字体名会被刷新以使用真实字体
        PreloadTemplateFontsAsync();
    }

    private async System.Threading.Tasks.Task PreloadTemplateFontsAsync()
    {
        if (Elements.Count == 0) return;
        // Only font names that DesignerFonts reports as remote-pending are loaded, with
        // case-insensitive duplicates removed. They are loaded one after another.
        var names = CollectUsedFontFamilies(Elements)
            .Where(DesignerFonts.IsRemotePending)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (names.Count == 0) return;
        var svc = ServiceLocator.TryGetService<DesignerFontService>();
        // If no DesignerFontService is registered, preloading is skipped without a message.
        if (svc == null) return;
        bool anyChanged = false;
        foreach (var n in names)
        {
            anyChanged |= await svc.EnsureLoadedAsync(n);
        }
        // Elements are told to refresh their font only when at least one load reported a change.
        if (!anyChanged) return;
        // 通知所有元素刷新字体
        foreach (var el in Elements)
        {
            el.NotifyFontFamilyChanged();
        }
    }

    private static IEnumerable<string> CollectUsedFontFamilies(IEnumerable<ElementBase> elements)
    {
        foreach (var el in elements)
        {
            // Text, serial, barcode caption and table fonts are yielded, including each cell's
            // resolved font and each span's font; other element types add nothing. Names are
            // yielded lazily and may repeat.
            switch (el)
            {
                case TextElement t:
                    if (!string.IsNullOrWhiteSpace(t.FontFamily)) yield return t.FontFamily;
                    break;
                case SerialElement s:
                    if (!string.IsNullOrWhiteSpace(s.FontFamily)) yield return s.FontFamily;
                    break;
                case BarcodeElement bc:
                    if (!string.IsNullOrWhiteSpace(bc.TextFontFamily)) yield return bc.TextFontFamily;
                    break;
                case TableElement tbl:
                    if (!string.IsNullOrWhiteSpace(tbl.FontFamily)) yield return tbl.FontFamily;
                    foreach (var cell in tbl.Cells)
                    {
                        if (!string.IsNullOrWhiteSpace(cell.ResolvedFontFamily))
                            yield return cell.ResolvedFontFamily;
                        foreach (var span in cell.Spans)
                            if (!string.IsNullOrWhiteSpace(span.FontFamily)) yield return span.FontFamily;
                    }
                    break;
            }
        }
    }

    public bool TemplateHasElements(PageTemplate? tpl)
    {
        if (tpl == null) return false;
        // The active template is checked against the live Elements, because its stored list may be
        // out of date.
        if (ReferenceEquals(tpl, ActiveTemplate)) return Elements.Count > 0;
        return _templateStores.TryGetValue(tpl.Id, out var items) && items.Count > 0;
    }

    /// <summary>卡片上有没有元素引用 {字段}（条码值也算）：没有时样例数据源的值不会上纸。</summary>
    public bool TemplateUsesFields(PageTemplate tpl) =>
        (ReferenceEquals(tpl, ActiveTemplate) ? (IEnumerable<ElementBase>)Elements : _templateStores.GetValueOrDefault(tpl.Id) ?? [])
        .Any(el => CollectTemplateStrings(el).Append(el is BarcodeElement b ? b.Value : null).SelectMany(ExtractFieldNames).Any());

    public bool DocumentHasAnyElements(LabelDocument? doc)
    {
        // A null document or one whose templates are all empty gives false.
        if (doc == null) return false;
        foreach (var tpl in doc.PageTemplates)
            if (TemplateHasElements(tpl)) return true;
        return false;
    }

    [RelayCommand]
    private void NewDocument()
    {
        SetActiveDocument(null);
        // Clears every document and stored element list, so the new label replaces the whole
        // session. Documents is empty at this point, so the name is always "未命名 1".
        Documents.Clear();
        _templateStores.Clear();
        var doc = new LabelDocument { Name = $"未命名 {Documents.Count + 1}" };
        var tpl = doc.AddTemplate(null);
        tpl.DataSource = CreateDataSourceForNewCard();
        doc.SetActive(tpl);
        Documents.Add(doc);
        // Unlike ApplyDocumentFile, activation goes through the ActiveDocument setter.
        ActiveDocument = doc;
        StatusText = $"新建标签：{doc.Name}（已创建卡片：{tpl.Name}）";
    }

    [RelayCommand]
    private void CloseDocument(LabelDocument? doc)
    {
        if (doc == null) return;
        foreach (var tpl in doc.PageTemplates)
            _templateStores.Remove(tpl.Id);
        // The index is read before removal. If the closed document was active, the one now at that
        // index, or the last one, takes its place; for example, closing index 2 of 3 selects index
        // 1. Closing an inactive document leaves the active one unchanged.
        var idx = Documents.IndexOf(doc);
        Documents.Remove(doc);
        if (ReferenceEquals(_activeDocument, doc))
        {
            SetActiveDocument(Documents.Count == 0 ? null : Documents[Math.Min(idx, Documents.Count - 1)]);
        }
        StatusText = Documents.Count == 0 ? Loc.T("Msg:DocClosedAllLabelCategories") : Loc.T("Msg:DocClosedLabelCategory");
    }

    // ---- 画布标签切换：SwitchTemplate 方法 + 两个命令 ----
    public void SwitchTemplate(PageTemplate tpl)
    {
        if (_activeDocument == null) return;
        // Selecting the card that is already active does nothing, which keeps the store from being
        // rewritten needlessly.
        if (ReferenceEquals(_activeDocument.ActiveTemplate, tpl)) return;
        // Pending card data JSON is applied, then the current elements are saved, and only then
        // does the active template change.
        FlushCardDataJsonAutoApply();
        SaveCurrentTemplateElements();
        _activeDocument.SetActive(tpl);
        LoadActiveTemplateElements();
        OnPropertyChanged(nameof(ActiveTemplate));
        OnPropertyChanged(nameof(HasActiveTemplate));
        StatusText = "已切换到：" + tpl.Name;
    }

    [RelayCommand]
    private void AddTemplate()
    {
        if (_activeDocument == null)
        {
            StatusText = Loc.T("Msg:DocCreateLabelCategoryFirst");
            return;
        }
        // Same order as SwitchTemplate: the outgoing card's data and elements are saved before the
        // new card becomes active.
        FlushCardDataJsonAutoApply();
        SaveCurrentTemplateElements();
        var tpl = _activeDocument.AddTemplate(null);
        tpl.DataSource = CreateDataSourceForNewCard();
        _activeDocument.SetActive(tpl);
        LoadActiveTemplateElements();
        OnPropertyChanged(nameof(ActiveTemplate));
        OnPropertyChanged(nameof(HasActiveTemplate));
        StatusText = "已添加卡片：" + tpl.Name;
    }

    [RelayCommand]
    private void CloseTemplate(PageTemplate? tpl)
    {
        if (tpl == null || _activeDocument == null) return;
        // The last remaining card of a label cannot be closed.
        if (_activeDocument.PageTemplates.Count <= 1)
        {
            StatusText = Loc.T("Msg:DocLabelCategoryKeepAtLeastOne");
            return;
        }
        // Closing an inactive card only drops its store and list entry. Closing the active one
        // also stops the card-data auto-apply and activates the card now at the same index, or the
        // last one.
        var removed = _activeDocument.PageTemplates.IndexOf(tpl);
        _templateStores.Remove(tpl.Id);
        _activeDocument.PageTemplates.Remove(tpl);
        if (ReferenceEquals(_activeDocument.ActiveTemplate, tpl))
        {
            StopCardDataJsonAutoApply();
            var next = _activeDocument.PageTemplates[Math.Min(removed, _activeDocument.PageTemplates.Count - 1)];
            _activeDocument.SetActive(next);
            LoadActiveTemplateElements();
            OnPropertyChanged(nameof(ActiveTemplate));
            OnPropertyChanged(nameof(HasActiveTemplate));
        }
        StatusText = Loc.T("Msg:DocLabelDeleted");
    }

    [RelayCommand]
    private void CreateSampleDocument()
    {
        NewDocument();
    }

    // ---- 重命名：两个 API 方法 ----
    public void RenameDocument(LabelDocument doc, string name)
    {
        // The name is trimmed. An empty result or an unchanged name just leaves edit mode without
        // renaming.
        name = name?.Trim();
        if (string.IsNullOrEmpty(name) || doc.Name == name)
        {
            doc.IsEditingName = false;
            return;
        }
        doc.Name = name;
        doc.IsEditingName = false;
        OnPropertyChanged(nameof(ActiveDocumentName));
        StatusText = "已重命名为：" + name;
    }

    public void RenameTemplate(PageTemplate tpl, string name)
    {
        name = name?.Trim();
        // The rename box is bound two-way, so tpl.Name already holds the typed name here; the
        // duplicate check below skips tpl itself.
        if (string.IsNullOrEmpty(name))
        {
            tpl.IsEditingName = false;
            return;
        }
        if (_activeDocument != null)
        {
            var baseName = name;
            var suffix = 2;
            // 剔除自己 再判断
            while (_activeDocument.NameExists(name, tpl))
                name = $"{baseName} ({suffix++})";
        }
        tpl.Name = name;
        tpl.IsEditingName = false;
        StatusText = "已重命名为：" + name;
    }

    [RelayCommand]
    private void AlignLeft()
    {
        var targets = EditableSelection;
        if (targets.Count == 0 || SelectedElements.Count < 2) return;
        // The target edge comes from all selected elements, but only those in EditableSelection
        // are moved. At least two must be selected, and a single undo reverts every move.
        var minX = SelectedElements.Min(e => e.X);
        UndoStack.Execute(new CompositeCommand(
            targets.Select(el => (IUndoableCommand)new MoveElementCommand(el, el.X, el.Y, minX, el.Y)).ToArray()));
        StatusText = Loc.T("Msg:DocAlignedLeft");
    }

    [RelayCommand]
    private void AlignCenterH()
    {
        var targets = EditableSelection;
        if (targets.Count == 0 || SelectedElements.Count < 2) return;
        // The target is the mean of all selected centres. With X=0, W=100 (centre 50) and X=200,
        // W=50 (centre 225), centerX is 137.5, so the elements move to X=87.5 and X=112.5.
        var centerX = SelectedElements.Average(e => e.X + e.Width / 2);
        UndoStack.Execute(new CompositeCommand(
            targets.Select(el => (IUndoableCommand)new MoveElementCommand(el, el.X, el.Y, centerX - el.Width / 2, el.Y)).ToArray()));
        StatusText = Loc.T("Msg:DocCenteredHorizontally");
    }
}
