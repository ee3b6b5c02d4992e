using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Core.Persistence;
using BelreLia.Hosting;
using BelreLia.Models;
using BelreLia.Services.Platform;
using BelreLia.ViewModels;
using Labeling.Documents;

namespace BelreLia.Views;

/// <summary>
/// 文档的保存状态：自动保存心跳、本机草稿、会话记忆、云标签的打开与分类标签页，以及「我的标签」覆盖层。
/// </summary>
public partial class MainView : UserControl
{
    /// <summary>回到文档库（企业空间切换后等）。</summary>
    public event Action? BackToLibraryRequested;

    /// <summary>「我的标签」里选中了一个标签，由外壳打开。</summary>
    public event Action<LabelDocumentWithContentDto>? OpenFromLibraryRequested;

    public event Action? TemplateLibraryRequested;

    /// <summary>当前文档对应的云标签 id；尚未保存到云端时为 null。</summary>
    public Guid? CurrentCloudLabelId => Vm?.CloudLabelId;

    /// <summary>
    /// 心跳 850 ms，内容连续 AutoSaveQuietTicks 个心跳不变才保存，约 1.7 s 防抖。
    /// </summary>
    private void StartAutoSave()
    {
        _autoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(850) };
        _autoSaveTimer.Tick += (_, _) => OnAutoSaveTick();
        _autoSaveTimer.Start();
    }

    private void OnAutoSaveTick()
    {
        // An open inline editor has not written its text yet; wait until it closes.
        if (Vm is not { } vm || HasInlineEdit) return;
        var json = TryCaptureJson();
        if (json is null) return;
        // An empty label is never saved, so it never counts as changed.
        bool changed = HasSavableContent(vm)
            && (_persistQueued || !string.Equals(json, _autoSaveBaseline, StringComparison.Ordinal));
        if (vm.IsDirty != changed) vm.IsDirty = changed;
        if (!string.Equals(json, _autoSaveLastSeen, StringComparison.Ordinal))
        {
            // Still changing: the quiet count starts again.
            _autoSaveLastSeen = json;
            _autoSaveQuietTicks = 0;
            return;
        }
        // Fires once per quiet period; a failed save is retried only after the next change.
        if (!changed || ++_autoSaveQuietTicks != AutoSaveQuietTicks) return;
        _persistQueued = false;
        if (!string.Equals(json, _draftLastSaved, StringComparison.Ordinal))
        {
            DesignerSessionStore.SaveDraft(vm.CloudLabelId ?? Guid.Empty, vm.CloudLabelName ?? vm.ActiveDocumentName,
                vm.ActiveTemplate?.Name, json);
            _draftLastSaved = json;
        }
        if (vm.AutoSaveEnabled) _ = SaveToCloudAsync(auto: true);
    }

    /// <summary>视图模型请求落盘（数据源等不经撤销栈的修改）：下一段静默期即保存。</summary>
    private void OnPersistRequested()
    {
        _persistQueued = true;
        _autoSaveQuietTicks = 0;
    }

    /// <summary>当前文档的 JSON；读取失败时为 null。</summary>
    private string? TryCaptureJson()
    {
        if (Vm is not { } vm) return null;
        try { return DocumentStore.ToJson(vm.CaptureDocumentFile()); }
        catch { return null; }
    }

    /// <summary>记下云端已有的内容；null 表示云端还没有这份文档。</summary>
    private void MarkCloudBaseline(string? json)
    {
        _autoSaveBaseline = json;
        _autoSaveLastSeen = json;
        _autoSaveQuietTicks = 0;
        _persistQueued = false;
    }

    /// <summary>有内容且与云端不同（或有待落盘的请求）。</summary>
    private bool HasUnsavedChanges()
    {
        if (Vm is not { } vm || !HasSavableContent(vm)) return false;
        return _persistQueued || !string.Equals(TryCaptureJson(), _autoSaveBaseline, StringComparison.Ordinal);
    }

    private void RememberSession()
    {
        if (Vm is { CloudLabelId: { } id } vm)
            DesignerSessionStore.Remember(id, vm.CloudLabelName, vm.ActiveTemplate?.Name);
    }

    /// <summary>把宿主地址（浏览器 URL）改到当前标签。</summary>
    private void SyncEditorUrl(Guid? labelId)
        => ServiceLocator.TryGetService<IDesignerBackGuard>()?.EnterDesigner(labelId, ShowMyLabelsOverlay, false);

    /// <summary>开启自动保存时，把还没保存的修改立即存到云端。</summary>
    private async Task SavePendingAsync()
    {
        if (Vm is { AutoSaveEnabled: true } && HasUnsavedChanges())
            await SaveToCloudAsync(auto: true, waitIfBusy: true);
    }

    /// <summary>
    /// 离开当前标签前确认未保存的修改：保存、不保存继续，或取消（返回 false）。
    /// 开启自动保存时由 <see cref="SavePendingAsync"/> 负责，不询问。
    /// </summary>
    private async Task<bool> ConfirmUnsavedAsync(string action)
    {
        if (Vm is not { } vm || vm.AutoSaveEnabled || !HasUnsavedChanges()) return true;
        if (PopupHost is not { } host) return true;
        var dialog = new ConfirmDialogControl(
            "未保存的修改",
            "当前标签有未保存的修改。" + action + "前要先保存吗？",
            Loc.T("Save"),
            "不保存");
        var result = await dialog.ShowAsync(host);
        if (result == ConfirmResult.Cancel) return false;
        if (result == ConfirmResult.SaveAndDelete)
        {
            await SaveToCloudAsync();
            // A save that did not complete keeps the user on this label.
            return !vm.IsDirty;
        }
        return true;
    }

    /// <summary>切换分类标签页前保存当前云标签（切回时从云端重新载入）。</summary>
    private async Task SaveBeforeCategorySwitchAsync()
    {
        if (Vm is { CloudLabelId: not null } && HasUnsavedChanges())
            await SaveToCloudAsync(auto: true, waitIfBusy: true);
    }

    /// <summary>按当前文档标出活动的分类标签页；未保存的新标签占一个临时页。</summary>
    private void SyncCategoryTabsFromCurrent()
    {
        if (Vm is not { } vm) return;
        var tabs = vm.LabelCategories;
        if (vm.CloudLabelId is null && tabs.Count > 0 && !tabs.Any(t => t.Id is null))
            tabs.Add(new LabelCategoryTab { Name = vm.ActiveDocumentName });
        int committed = tabs.Count(t => t.Id is not null);
        foreach (var tab in tabs)
        {
            tab.IsActive = tab.Id == vm.CloudLabelId;
            // CloseCategoryTabAsync keeps the last committed tab, so it shows no close button.
            tab.ShowClose = tab.Id is not null && committed > 1;
        }
        QueueCategoryIndicatorMove();
    }

    /// <summary>载入一个云标签：内容、云端身份、基线、会话记忆与分类标签页。</summary>
    public void LoadCloudLabel(LabelDocumentWithContentDto dto)
    {
        if (Vm is not { } vm) return;
        CloseInlineEdit();
        if (string.IsNullOrWhiteSpace(dto.ContentJson))
            ResetToBlankDocument();
        else
            ApplyDocumentSnapshot(DocumentStore.LoadFromJson(dto.ContentJson), Loc.T("StatusReady"));
        vm.CloudLabelId = dto.Id;
        vm.CloudLabelName = dto.Name;
        if (vm.ActiveDocument is { } doc) doc.Name = dto.Name;
        MarkCloudBaseline(TryCaptureJson());
        RememberSession();
        EnsureOpenCategoryTab(dto.Id, dto.Name);
        SyncCategoryTabsFromCurrent();
    }

    /// <summary>用本机草稿恢复设计器；草稿无法读取时返回 false。</summary>
    public bool RestoreDraft(DesignerSessionStore.DesignerDraft draft)
    {
        if (Vm is not { } vm) return false;
        try
        {
            ApplyDocumentSnapshot(DocumentStore.LoadFromJson(draft.Json), Loc.T("StatusReady"));
        }
        catch
        {
            return false;
        }
        vm.CloudLabelId = draft.LabelId == Guid.Empty ? null : draft.LabelId;
        vm.CloudLabelName = draft.LabelName;
        // The draft may hold edits the cloud never got, so nothing counts as saved yet.
        MarkCloudBaseline(null);
        _draftLastSaved = draft.Json;
        RememberSession();
        EnsureOpenCategoryTab(vm.CloudLabelId, draft.LabelName ?? string.Empty);
        SyncCategoryTabsFromCurrent();
        return true;
    }

    /// <summary>显示「我的标签」覆盖层；首次显示时创建标签库视图。</summary>
    public void ShowMyLabelsOverlay()
    {
        if (this.FindControl<Border>("MyLabelsOverlay") is not { } overlay) return;
        if (_inlineLabelsView is null)
        {
            _inlineLabelsView = new MyLabelsView();
            if (_inlineLabelsView.Labels is { } labels)
            {
                labels.OpenRequested += OnInlineLabelOpenRequested;
                labels.QuickPrintRequested += OnInlineLabelQuickPrintRequested;
                labels.TemplatesRequested += OnInlineTemplatesRequested;
            }
            if (this.FindControl<Border>("MyLabelsCard") is { } host) host.Child = _inlineLabelsView;
        }
        else
        {
            _inlineLabelsView.RefreshForOpen();
        }
        overlay.IsVisible = true;
        ++_myLabelsMotion;
        if (this.FindControl<Border>("MyLabelsCard") is { } card)
            _ = UiMotion.RunAsync(card, 0, 0, 0, 1, 200);
    }

    private void OnMyLabelsClick(object? sender, RoutedEventArgs e) => ShowMyLabelsOverlay();

    private async void CloseMyLabelsOverlay()
    {
        if (this.FindControl<Border>("MyLabelsOverlay") is not { IsVisible: true } overlay) return;
        int generation = ++_myLabelsMotion;
        if (this.FindControl<Border>("MyLabelsCard") is { } card)
            await UiMotion.RunAsync(card, 0, 0, 1, 0, 200);
        // Reopened while fading out: the overlay stays.
        if (generation == _myLabelsMotion)
            overlay.IsVisible = false;
    }
}
