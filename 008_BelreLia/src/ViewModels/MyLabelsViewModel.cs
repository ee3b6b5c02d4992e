/*
 * Backs the cloud label library page. It reads folders and pages of labels from
 * LabelLibraryIntegration.Labels, mirrors them in FolderCards, Labels and MoveTargets, and sends
 * renames, copies, moves and deletions back to the service. RefreshAsync resets paging and reloads
 * folders before the first page, and LoadMoreAsync appends later pages through the same
 * LoadNextPageAsync. A generation counter lets a newer refresh discard late results of older ones,
 * and a ticket counter debounces keyword typing. Local edits adjust _nextSkip and _totalCount so
 * later pages neither skip nor repeat labels, then reload folders for fresh counts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BelreLia.Abp.Localization;
using BelreLia.Core.Integration;
using BelreLia.Core.Persistence;
using BelreLia.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using Labeling.Documents;

namespace BelreLia.ViewModels;

/// <summary>
/// 「我的标签」：云端标签库的文件夹卡片 + 标签卡片，带搜索、排序、分页与整理操作。
/// 根目录列出根文件夹和全部标签；进入文件夹后只列它的子文件夹和直属标签。
/// </summary>
public partial class MyLabelsViewModel : ObservableObject
{
    /// <summary>
    /// TileGap and ScrollBarWidth are subtracted in TileWidth; KeywordDelayMs is the debounce wait
    /// in RefreshAfterTypingAsync.
    /// </summary>
    private const double TileGap = 16.0;
    private const double ScrollBarWidth = 14.0;
    private const int KeywordDelayMs = 300;

    /// <summary>
    /// HostWidth decides IsWideLayout, and through it the content padding, the minimum column width
    /// and both card font sizes, hence the notifications listed here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWideLayout))]
    [NotifyPropertyChangedFor(nameof(TileWidth))]
    [NotifyPropertyChangedFor(nameof(CardTitleFontSize))]
    [NotifyPropertyChangedFor(nameof(CardMetaFontSize))]
    private double _hostWidth = 1400.0;

    /// <summary>
    /// ContentWidth feeds only TileWidth.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TileWidth))]
    private double _contentWidth = 600.0;

    /// <summary>
    /// Forced mobile layout is always narrow; otherwise a host of 860 or more counts as wide.
    /// </summary>
    public bool IsWideLayout => !Hosting.LayoutMode.ForceMobileLayout && HostWidth >= 860;

    public void SetHostWidth(double width)
    {
        // Half-pixel jitter from layout is ignored.
        if (Math.Abs(width - HostWidth) < 0.5) return;
        HostWidth = width;
    }

    /// <summary>
    /// Wide layout reserves 32 for padding, narrow 24; TileWidth subtracts it from the content
    /// width.
    /// </summary>
    private double ContentPadding => IsWideLayout ? 32.0 : 24.0;

    public void SetContentWidth(double width)
    {
        // Same half-pixel guard as SetHostWidth, so layout jitter does not recompute TileWidth.
        if (Math.Abs(width - ContentWidth) < 0.5) return;
        ContentWidth = width;
    }

    /// <summary>
    /// Same split as the template library: the grid width is divided into ResolveCardColumns
    /// columns and each tile gives up one TileGap.
    /// </summary>
    public double TileWidth
    {
        get
        {
            // The cell is the usable grid width after padding, scroll bar and 8 more, never below
            // 116. With the defaults, 600 wide in the wide layout: 600 − 32 − 14 − 8 = 546.
            double cell = Math.Max(116, ContentWidth - ContentPadding - ScrollBarWidth - 8);
            int cols = ResolveCardColumns(Hosting.LayoutMode.ForceMobileLayout, IsWideLayout, cell);
            // Continuing the example, 546 over 2 columns is floor(273) − 16 = 257; the result
            // never drops below 100.
            return Math.Max(100, Math.Floor(cell / cols) - TileGap);
        }
    }

    public double CardTitleFontSize => IsWideLayout ? 15 : 13;
    public double CardMetaFontSize => IsWideLayout ? 12 : 11;

    /// <summary>
    /// Column count for a card grid of the given width: as many columns as fit a minimum tile of
    /// 220 (wide), 170 (narrow) or 150 (forced mobile), never fewer than one. For example, 546 in
    /// the wide layout gives 2 columns.
    /// </summary>
    public static int ResolveCardColumns(bool forceMobile, bool isWide, double cellWidth)
    {
        double minTile = forceMobile ? 150 : isWide ? 220 : 170;
        // The cast truncates, so a partial column is dropped; a width under the minimum tile, such
        // as 116 against 150, still yields one column.
        return Math.Max(1, (int)(cellWidth / minTile));
    }

    /// <summary>当前目录的子文件夹卡片（按 SortOrder）。</summary>
    public ObservableCollection<CloudFolderItem> FolderCards { get; } = new();

    /// <summary>当前目录已载入的标签卡片。</summary>
    public ObservableCollection<CloudLabelItem> Labels { get; } = new();

    /// <summary>「移动到」候选：第一项是「未分类」（Id 为 null），其后是全部文件夹。</summary>
    public ObservableCollection<CloudFolderItem> MoveTargets { get; } = new();

    /// <summary>
    /// Every folder from the last LoadFoldersAsync, ordered by SortOrder then Name. FolderCards,
    /// MoveTargets, the folder names on label cards and the cycle check in MoveFolderAsync all read
    /// it.
    /// </summary>
    private readonly List<CloudFolderItem> _allFolders = new();

    /// <summary>当前所在文件夹；null 为根目录。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRootView))]
    [NotifyPropertyChangedFor(nameof(CurrentFolderName))]
    private CloudFolderItem? _currentFolder;

    public bool IsRootView => CurrentFolder is null;

    public string CurrentFolderName => CurrentFolder?.Name ?? "我的标签";

    [ObservableProperty] private bool _isCrumbDropTarget;

    /// <summary>
    /// Each change goes through OnKeywordChanged into the debounced refresh.
    /// </summary>
    [ObservableProperty] private string _keyword = "";

    /// <summary>0 = 最近修改，1 = 名称，2 = 最近创建。</summary>
    [ObservableProperty] private int _sortIndex;

    /// <summary>
    /// IsEmpty depends on this flag, so an empty list is not reported as empty while loading.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoading;

    [ObservableProperty] private bool _isLoadingMore;

    [ObservableProperty] private string _statusText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLoadError))]
    private string _loadError = "";

    public bool HasLoadError => !string.IsNullOrEmpty(LoadError);

    /// <summary>
    /// The collections do not notify this property, so the code raises IsEmpty by hand after
    /// changing Labels or FolderCards.
    /// </summary>
    public bool IsEmpty => !IsLoading && Labels.Count == 0 && FolderCards.Count == 0;

    /// <summary>服务器报的总数与下一页的起点。</summary>
    private long _totalCount;
    /// <summary>
    /// Kept in step with local inserts and removals so the next SkipCount lines up with the
    /// server's shifted list.
    /// </summary>
    private int _nextSkip;

    /// <summary>
    /// Bumped by every refresh; a page that arrives for an older generation is dropped.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Raised by each keyword change; a delayed refresh runs only if its ticket is still the
    /// latest.
    /// </summary>
    private int _keywordTicket;

    /// <summary>
    /// The one card whose IsCardSelected is true, or null.
    /// </summary>
    private ICardSelectable? _selectedCard;

    /// <summary>
    /// False right after a refresh, until the first page reports a total; an empty page forces it
    /// false.
    /// </summary>
    public bool HasMoreLabels => _nextSkip < _totalCount;

    /// <summary>打开标签：交出带内容的完整 DTO。</summary>
    public event Action<LabelDocumentWithContentDto>? OpenRequested;

    /// <summary>快捷打印标签：交出带内容的完整 DTO。</summary>
    public event Action<LabelDocumentWithContentDto>? QuickPrintRequested;

    /// <summary>打开模板库。</summary>
    public event Action? TemplatesRequested;

    public void RequestTemplates() => TemplatesRequested?.Invoke();

    /// <summary>
    /// The task is not awaited; RefreshAsync reports its own load failures through LoadError and
    /// StatusText.
    /// </summary>
    partial void OnKeywordChanged(string value) => _ = RefreshAfterTypingAsync();

    /// <summary>
    /// A sort change refreshes at once, without the typing delay.
    /// </summary>
    partial void OnSortIndexChanged(int value) => _ = RefreshAsync();

    /// <summary>
    /// The keyword changes on every key press; only the last change within KeywordDelayMs
    /// refreshes.
    /// </summary>
    private async Task RefreshAfterTypingAsync()
    {
        // Typing "ab" quickly: "a" takes ticket 1, "b" ticket 2; after 300 ms ticket 1 no longer
        // matches, so only the second wait refreshes.
        int ticket = ++_keywordTicket;
        await Task.Delay(KeywordDelayMs);
        if (ticket == _keywordTicket)
            await RefreshAsync();
    }

    /// <summary>
    /// Index 1 sorts by name ascending, 2 by creation time descending, and any other value by last
    /// modification descending.
    /// </summary>
    private string Sorting => SortIndex switch
    {
        1 => "Name",
        2 => "CreationTime DESC",
        _ => "LastModificationTime DESC",
    };

    public void GoToRoot()
    {
        // Already at the root: nothing changes and no reload is made.
        if (CurrentFolder is null) return;
        CurrentFolder = null;
        _ = RefreshAsync();
    }

    /// <summary>
    /// A folder without an Id (the uncategorized move target) leads back to the root.
    /// </summary>
    public void SelectFolder(CloudFolderItem folder)
    {
        // The IsAll entry also counts as the root.
        if (folder.IsAll || folder.Id is null)
        {
            GoToRoot();
            return;
        }
        CurrentFolder = folder;
        _ = RefreshAsync();
    }

    /// <summary>At most one card carries IsCardSelected; null clears the selection.</summary>
    public void SelectCard(ICardSelectable? card)
    {
        if (ReferenceEquals(_selectedCard, card)) return;
        if (_selectedCard is not null) _selectedCard.IsCardSelected = false;
        _selectedCard = card;
        if (card is not null) card.IsCardSelected = true;
    }

    /// <summary>重新拉取文件夹与第一页标签。</summary>
    public async Task RefreshAsync()
    {
        var service = LabelLibraryIntegration.Labels;
        // Bumping the generation first makes any refresh or page load still in flight drop its
        // results.
        int generation = ++_generation;
        // Cards are about to be replaced, so the old selection is cleared.
        SelectCard(null);
        Labels.Clear();
        _totalCount = 0;
        _nextSkip = 0;
        // Notified before any await so the view sees the empty, no-more state at once.
        NotifyPaging();
        LoadError = "";

        if (service is null)
        {
            FolderCards.Clear();
            // Both texts carry the message; FolderCards is emptied so stale folders do not remain.
            LoadError = StatusText = "未连接后端，无法读取我的标签。";
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
            return;
        }

        IsLoading = true;
        try
        {
            // Folders load first, so NewLabelItem can resolve folder names and a current folder
            // that no longer exists has already fallen back to the root before labels are queried.
            await LoadFoldersAsync(service);
            // A newer refresh started during the await; this one stops without touching state.
            if (generation != _generation) return;
            await LoadNextPageAsync(service, generation);
            if (generation != _generation) return;
            StatusText = $"共 {_totalCount} 个标签";
        }
        catch (Exception ex)
        {
            // A failure from a superseded refresh is ignored; the newer one decides what is shown.
            if (generation != _generation) return;
            Labels.Clear();
            LoadError = LabelLibraryIntegration.Describe(ex);
            StatusText = "读取我的标签失败";
        }
        finally
        {
            // A newer refresh owns the loading flag once it has started.
            if (generation == _generation)
            {
                // Clears loading and republishes paging and emptiness only for the latest refresh.
                IsLoading = false;
                NotifyPaging();
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    /// <summary>
    /// 接着往后拿一页。Returns false when nothing was added: no more labels, a load already
    /// running, or a failure.
    /// </summary>
    public async Task<bool> LoadMoreAsync()
    {
        var service = LabelLibraryIntegration.Labels;
        // Refused while a refresh or another load is running, so two requests never read the same
        // _nextSkip.
        if (service is null || IsLoading || IsLoadingMore || !HasMoreLabels) return false;

        IsLoadingMore = true;
        try
        {
            // Uses the current generation; if a refresh starts meanwhile, the page is dropped and
            // false comes back.
            return await LoadNextPageAsync(service, _generation);
        }
        catch (Exception ex)
        {
            // StatusText is left as it was; only LoadError shows the failure.
            LoadError = LabelLibraryIntegration.Describe(ex);
            return false;
        }
        finally
        {
            IsLoadingMore = false;
            NotifyPaging();
        }
    }

    private async Task<bool> LoadNextPageAsync(ILabelDocumentAppService service, int generation)
    {
        // The query takes Keyword, folder and sort as they are at call time; a blank keyword is
        // sent as null.
        var result = await service.GetListAsync(new GetLabelDocumentListInput
        {
            Keyword = string.IsNullOrWhiteSpace(Keyword) ? null : Keyword.Trim(),
            FolderId = CurrentFolder?.Id,
            Sorting = Sorting,
            SkipCount = _nextSkip,
            MaxResultCount = LabelLibraryConsts.DefaultPageSize,
        });
        // Checked before any state changes, so a stale page leaves the counters and list alone.
        if (generation != _generation) return false;

        // Each page refreshes the total, so a server-side change in count is picked up.
        _totalCount = result.TotalCount;
        // If the server reports 120 but returns nothing at skip 100, _totalCount becomes 100 and
        // HasMoreLabels turns false.
        if (result.Items.Count == 0)
        {
            // Guards against a total that disagrees with the pages: stop asking.
            _totalCount = _nextSkip;
            return false;
        }

        // Advance by what actually came back, so a short page skips nothing.
        _nextSkip += result.Items.Count;
        foreach (var dto in result.Items)
            Labels.Add(NewLabelItem(dto));
        NotifyPaging();
        return true;
    }

    private void NotifyPaging()
    {
        OnPropertyChanged(nameof(HasMoreLabels));
        OnPropertyChanged(nameof(IsEmpty));
    }

    private CloudLabelItem NewLabelItem(LabelDocumentDto dto)
    {
        var item = new CloudLabelItem { Dto = dto };
        // The folder name comes from _allFolders, so it is only as current as the last folder
        // load.
        item.FolderText = FolderNameOf(dto.FolderId);
        return item;
    }

    /// <summary>
    /// The first folder whose Id matches; when none does, the localized uncategorized text.
    /// </summary>
    private string FolderNameOf(Guid? folderId) =>
        _allFolders.FirstOrDefault(f => f.Id == folderId)?.Name ?? Loc.T("Msg:LabelsUncategorized");

    /// <summary>
    /// Rebuilds the folder list, the folder cards of the current folder and the move targets
    /// from the server. The current folder is looked up again by Id; if it is gone the view
    /// returns to the root.
    /// </summary>
    private async Task LoadFoldersAsync(ILabelDocumentAppService service)
    {
        var folders = await service.GetFoldersAsync();
        _allFolders.Clear();
        // Ties in SortOrder fall back to Name, so the order stays stable between loads.
        foreach (var dto in folders.Items.OrderBy(f => f.SortOrder).ThenBy(f => f.Name))
        {
            _allFolders.Add(new CloudFolderItem
            {
                Id = dto.Id,
                Name = dto.Name,
                ParentId = dto.ParentId,
                SortOrder = dto.SortOrder,
                Count = dto.DocumentCount,
                IsFolder = true,
            });
        }

        // Swaps in the fresh item with the same Id, so a rename shows in CurrentFolderName; if the
        // folder is gone this becomes null, which is the root.
        if (CurrentFolder is { Id: { } currentId })
            CurrentFolder = _allFolders.FirstOrDefault(f => f.Id == currentId);

        FolderCards.Clear();
        // At the root CurrentFolder?.Id is null, which matches the folders whose ParentId is null.
        foreach (var folder in _allFolders.Where(f => f.ParentId == CurrentFolder?.Id))
            FolderCards.Add(folder);

        MoveTargets.Clear();
        // The uncategorized target has a null Id and sits at index 0, so MoveToFolderAsync
        // receives null for it.
        MoveTargets.Add(new CloudFolderItem { Name = Loc.T("Msg:LabelsUncategorized") });
        foreach (var folder in _allFolders)
            MoveTargets.Add(folder);

        // Folder names may have changed, so the loaded cards get their folder text again.
        foreach (var label in Labels)
        {
            label.FolderText = FolderNameOf(label.FolderId);
            label.NotifyChanged();
        }
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// Folder counts change with every label move, copy, creation or deletion, so the folders
    /// are read again afterwards. A failure here only leaves the counts stale.
    /// </summary>
    private async Task ReloadFoldersQuietlyAsync(ILabelDocumentAppService service)
    {
        // The failure is only logged to the console; the view keeps its previous folder data.
        try { await LoadFoldersAsync(service); }
        catch (Exception ex) { Console.WriteLine("读取文件夹失败：" + ex.Message); }
    }

    public async Task OpenAsync(CloudLabelItem item)
    {
        var service = LabelLibraryIntegration.Labels;
        if (service is null) return;
        try
        {
            // The full content is fetched by Id when opening, and the event fires only after it
            // arrives.
            OpenRequested?.Invoke(await service.GetWithContentAsync(item.Id));
        }
        catch (Exception ex)
        {
            StatusText = "打开「" + item.Name + "」失败：" + LabelLibraryIntegration.Describe(ex);
        }
    }

    public async Task QuickPrintAsync(CloudLabelItem item)
    {
        var service = LabelLibraryIntegration.Labels;
        if (service is null) return;
        try
        {
            QuickPrintRequested?.Invoke(await service.GetWithContentAsync(item.Id));
        }
        catch (Exception ex)
        {
            StatusText = "快捷打印「" + item.Name + "」失败：" + LabelLibraryIntegration.Describe(ex);
        }
    }

    /// <summary>
    /// Leaves the rename state first, so the LostFocus after Enter does not submit again. An
    /// empty or unchanged name is not sent.
    /// </summary>
    public async Task RenameAsync(CloudLabelItem item, string name)
    {
        item.IsRenaming = false;
        name = name.Trim();
        var service = LabelLibraryIntegration.Labels;
        if (service is null || name.Length == 0 || name == item.Name) return;
        try
        {
            var updated = await service.UpdateAsync(item.Id, new UpdateLabelDocumentDto { Name = name });
            // Only the name and modification time are copied from the response into the card's
            // DTO.
            item.Dto.Name = updated.Name;
            item.Dto.LastModificationTime = updated.LastModificationTime;
            item.NotifyChanged();
        }
        catch (Exception ex)
        {
            StatusText = "重命名失败：" + LabelLibraryIntegration.Describe(ex);
        }
    }

    /// <summary>复制一份到同一文件夹，副本排在原标签后面。</summary>
    public async Task DuplicateAsync(CloudLabelItem item)
    {
        var service = LabelLibraryIntegration.Labels;
        if (service is null) return;
        try
        {
            var copy = await service.CopyAsync(item.Id, new CopyLabelDocumentDto
            {
                Name = item.Name + " 副本",
                FolderId = item.FolderId,
            });
            // If the original card has left the list, the copy goes to the top instead.
            int index = Labels.IndexOf(item);
            Labels.Insert(index < 0 ? 0 : index + 1, NewLabelItem(copy));
            // The loaded list and the server total both grew by one, so both counters move with
            // them and the next page does not repeat a label.
            _nextSkip++;
            _totalCount++;
            NotifyPaging();
            StatusText = $"共 {_totalCount} 个标签";
            await ReloadFoldersQuietlyAsync(service);
        }
        catch (Exception ex)
        {
            StatusText = "复制失败：" + LabelLibraryIntegration.Describe(ex);
        }
    }

    /// <summary>按卡片上选中的 MoveTargetIndex 移动。</summary>
    public async Task MoveAsync(CloudLabelItem item)
    {
        item.IsMoving = false;
        // An index outside the candidates, such as −1 for no choice, does nothing beyond closing
        // the move state.
        if (item.MoveTargetIndex < 0 || item.MoveTargetIndex >= MoveTargets.Count) return;
        var target = MoveTargets[item.MoveTargetIndex];
        await MoveToFolderAsync(item, target.Id, target.Name);
    }

    /// <summary>
    /// folderId null moves the label out of every folder. Inside a folder view the label leaves
    /// the list once it belongs elsewhere.
    /// </summary>
    public async Task MoveToFolderAsync(CloudLabelItem item, Guid? folderId, string folderName)
    {
        var service = LabelLibraryIntegration.Labels;
        // Moving into the folder it is already in sends no request.
        if (service is null || item.FolderId == folderId) return;
        try
        {
            await service.UpdateAsync(item.Id, new UpdateLabelDocumentDto { ChangeFolder = true, FolderId = folderId });
            item.Dto.FolderId = folderId;
            item.FolderText = folderName;
            item.NotifyChanged();
            // The root view lists labels of every folder and keeps the card; a folder view drops
            // it.
            if (CurrentFolder is not null && CurrentFolder.Id != folderId)
                RemoveLabel(item);
            StatusText = "已移动到「" + folderName + "」";
            await ReloadFoldersQuietlyAsync(service);
        }
        catch (Exception ex)
        {
            StatusText = "移动失败：" + LabelLibraryIntegration.Describe(ex);
        }
    }

    public async Task DeleteAsync(CloudLabelItem item)
    {
        var service = LabelLibraryIntegration.Labels;
        if (service is null) return;
        try
        {
            await service.DeleteAsync(item.Id);
            RemoveLabel(item);
            await ReloadFoldersQuietlyAsync(service);
        }
        catch (Exception ex)
        {
            StatusText = "删除失败：" + LabelLibraryIntegration.Describe(ex);
        }
    }

    /// <summary>
    /// The server's list shrank by one, so the next page starts one earlier to skip nothing.
    /// </summary>
    private void RemoveLabel(CloudLabelItem item)
    {
        // 按 id 找卡片：弹窗期间列表可能已重载，手里的卡片已被换掉。
        item = Labels.FirstOrDefault(l => l.Id == item.Id) ?? item;
        // A card no longer in the list leaves the counters untouched.
        if (!Labels.Remove(item)) return;
        if (ReferenceEquals(_selectedCard, item)) _selectedCard = null;
        // With 40 loaded of 100, removing one makes the next page start at 39 of 99.
        _nextSkip = Math.Max(0, _nextSkip - 1);
        _totalCount = Math.Max(0, _totalCount - 1);
        NotifyPaging();
        StatusText = $"共 {_totalCount} 个标签";
    }

    /// <summary>
    /// 按幅面新建一个空白标签（放进当前文件夹），返回插在最前面的卡片；失败时为 null。
    /// </summary>
    public async Task<CloudLabelItem?> CreateLabelAsync(PageSetupRequest setup)
    {
        var service = LabelLibraryIntegration.Labels;
        if (service is null) return null;
        // A blank name falls back to a default name, which is used for both the document and the
        // record.
        string name = string.IsNullOrWhiteSpace(setup.Name) ? "标签" : setup.Name.Trim();
        // One document holding one template with the requested size, corner radius and grid.
        var file = new DocumentFile
        {
            Documents =
            {
                new DocumentDto
                {
                    Name = name,
                    Templates =
                    {
                        new TemplateDto
                        {
                            WidthMm = setup.WidthMm,
                            HeightMm = setup.HeightMm,
                            CornerRadiusMm = setup.CornerRadiusMm,
                            GridSpacingMm = setup.GridSpacingMm,
                        },
                    },
                },
            },
        };
        try
        {
            var created = await service.CreateAsync(new CreateLabelDocumentDto
            {
                Name = name,
                ContentJson = DocumentStore.ToJson(file),
            });
            // The label is created without a folder and, inside a folder view, moved there by a
            // second call; the card uses the DTO from that call.
            if (CurrentFolder?.Id is { } folderId)
                created = await service.UpdateAsync(created.Id, new UpdateLabelDocumentDto { ChangeFolder = true, FolderId = folderId });
            var item = NewLabelItem(created);
            // The new card goes first, whatever the current sort order.
            Labels.Insert(0, item);
            _nextSkip++;
            _totalCount++;
            NotifyPaging();
            StatusText = $"共 {_totalCount} 个标签";
            await ReloadFoldersQuietlyAsync(service);
            return item;
        }
        catch (Exception ex)
        {
            StatusText = "新建标签失败：" + LabelLibraryIntegration.Describe(ex);
            return null;
        }
    }

    /// <summary>
    /// 在当前目录下新建「新建文件夹」，返回它在 FolderCards 里的卡片，便于随后内联改名。
    /// </summary>
    public async Task<CloudFolderItem?> CreateNewFolderAsync()
    {
        var service = LabelLibraryIntegration.Labels;
        if (service is null) return null;
        try
        {
            var created = await service.CreateFolderAsync(new CreateLabelFolderDto
            {
                Name = "新建文件夹",
                ParentId = CurrentFolder?.Id,
            });
            // Folders are reloaded so the new folder's card exists; null comes back if it is not
            // among the current folder's cards.
            await LoadFoldersAsync(service);
            return FolderCards.FirstOrDefault(f => f.Id == created.Id);
        }
        catch (Exception ex)
        {
            StatusText = "新建文件夹失败：" + LabelLibraryIntegration.Describe(ex);
            return null;
        }
    }

    public void BeginRenameFolder(CloudFolderItem folder)
    {
        // The edit box starts from the current name.
        folder.RenameText = folder.Name;
        folder.IsRenaming = true;
    }

    public void CancelRenameFolder(CloudFolderItem folder) => folder.IsRenaming = false;

    /// <summary>
    /// Same rules as RenameAsync. The folder cards are rebuilt afterwards, since a folder's name
    /// is fixed once the item exists.
    /// </summary>
    public async Task RenameFolderAsync(CloudFolderItem folder, string name)
    {
        folder.IsRenaming = false;
        name = name.Trim();
        var service = LabelLibraryIntegration.Labels;
        // A folder without an Id cannot be renamed.
        if (service is null || folder.Id is not { } id || name.Length == 0 || name == folder.Name) return;
        try
        {
            await service.RenameFolderAsync(id, new RenameLabelFolderDto { Name = name });
            await LoadFoldersAsync(service);
        }
        catch (Exception ex)
        {
            StatusText = "重命名文件夹失败：" + LabelLibraryIntegration.Describe(ex);
        }
    }

    /// <summary>服务器拒绝删除仍有标签的文件夹，原因显示在 StatusText。</summary>
    public async Task DeleteFolderAsync(CloudFolderItem folder)
    {
        var service = LabelLibraryIntegration.Labels;
        if (service is null || folder.Id is not { } id) return;
        try
        {
            // A refusal from the server arrives as an exception, and its description lands in
            // StatusText.
            await service.DeleteFolderAsync(id);
            await LoadFoldersAsync(service);
        }
        catch (Exception ex)
        {
            StatusText = "删除文件夹失败：" + LabelLibraryIntegration.Describe(ex);
        }
    }

    /// <summary>
    /// Puts the folder under parentId (null = root), before the sibling beforeId (null = last).
    /// A move into the folder itself or one of its descendants is refused.
    /// </summary>
    public async Task MoveFolderAsync(CloudFolderItem folder, Guid? parentId, Guid? beforeId)
    {
        var service = LabelLibraryIntegration.Labels;
        // Dropping a folder before itself does nothing.
        if (service is null || folder.Id is not { } id || beforeId == id) return;
        // Same parent with no sibling given is treated as no move.
        if (parentId == folder.ParentId && beforeId is null) return;
        // Walks up from the target parent through _allFolders. Moving A into its grandchild C
        // visits C, then B, then A, finds A and stops; the walk ends at a null or unknown parent.
        for (Guid? cur = parentId; cur is { } c; cur = _allFolders.FirstOrDefault(f => f.Id == c)?.ParentId)
        {
            if (c == id)
            {
                StatusText = "不能把文件夹移到它自己或它的子文件夹里";
                return;
            }
        }
        try
        {
            await service.MoveFolderAsync(id, new MoveLabelFolderDto { ParentId = parentId, BeforeId = beforeId });
            // The reload brings back the server's new order and parentage.
            await LoadFoldersAsync(service);
        }
        catch (Exception ex)
        {
            StatusText = "移动文件夹失败：" + LabelLibraryIntegration.Describe(ex);
        }
    }
}
