/*
 * View model for a template library page. InitializeAsync loads the industry categories once, then
 * RefreshAsync drops the current cards and fetches the first page from the template service.
 * LoadMoreAsync appends further pages for infinite scroll. Cards are added, and thumbnails
 * fetched, in small batches with a frame yielded between them so the UI keeps responding.
 * _pageGeneration, _nextSkip and _totalCount are the paging state shared by these methods.
 * Separate members size the cards from the host and content widths, open a large preview, and
 * apply a template by handing a server-cloned document to whoever subscribes to OpenRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelreLia.Abp.Localization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.ViewModels;

public partial class TemplateLibraryViewModel : ObservableObject
{
    /// <summary>
    /// Ids per GetThumbnailsAsync call: 50 pending cards go out as 32 then 18.
    /// </summary>
    private const int ThumbnailBatchSize = 32;

    /// <summary>每批卡片入列后放出一帧，避免主线程长时间占用导致整窗卡死</summary>
    private const int CardBatchSize = 12;

    /// <summary>"取出所有模板"一次也只拉这一页，完全走无限滚动：首屏只拿这一页、滚到底再拿下一页</summary>
    private const int ListPageSize = 24;

    /// <summary>
    /// Subtracted from each column's share of the cell width in TileWidth.
    /// </summary>
    private const double TileGap = 16.0;
    private const double ScrollBarWidth = 14.0;

    // HostWidth = 整个 AppHost / ContentWidth = 内容列的宽度，卡片宽度由它再扣掉内边距和滚动条算出。
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWideLayout))]
    [NotifyPropertyChangedFor(nameof(AppBarHeight))]
    [NotifyPropertyChangedFor(nameof(TileWidth))]
    [NotifyPropertyChangedFor(nameof(CardTitleFontSize))]
    [NotifyPropertyChangedFor(nameof(CardMetaFontSize))]
    private double _hostWidth = 1400.0;

    /// <summary>
    /// Changing only the content width re-raises TileWidth; the padding and column logic also
    /// depend on HostWidth through IsWideLayout.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TileWidth))]
    private double _contentWidth  = 600.0;

    /// <summary>
    /// Wide when the host is at least 860 wide, unless mobile layout is forced globally.
    /// </summary>
    public bool IsWideLayout => !Hosting.LayoutMode.ForceMobileLayout && HostWidth >= 860;
    // 宽窄两档，浮动 AppBar 高度也跟着变。
    public double AppBarHeight => IsWideLayout ? 64 : 48;

    public void SetHostWidth(double width)
    {
        // Changes under half a pixel are ignored, so resize jitter does not set off the chain of
        // dependent property notifications.
        if (Math.Abs(width - HostWidth) < 0.5) return;
        HostWidth = width;
    }

    /// <summary>
    /// Not observable on its own; it is only read inside TileWidth, which HostWidth already
    /// re-raises.
    /// </summary>
    private double ContentPadding => IsWideLayout ? 32.0 : 24.0;

    public void SetContentWidth(double width)
    {
        if (Math.Abs(width - ContentWidth) < 0.5) return;
        ContentWidth = width;
    }

    /// <summary>
    /// 卡片宽度按"真正分给瓦片网格的宽度"算（ContentWidth 再扣掉内边距和滚动条），
    /// 再由 MyLabelsViewModel.ResolveCardColumns 按窗口档位定列数。
    /// 这样页面和列表任何时刻都拿固定列数去除，一张卡多宽就是它真正占的宽度。
    /// </summary>
    public double TileWidth
    {
        get
        {
            // Usable grid width, floored at 116. For example, ContentWidth 600 in wide layout
            // gives 600-32-14-8 = 546.
            double cell = Math.Max(116, ContentWidth - ContentPadding - ScrollBarWidth - 8);
            int cols = MyLabelsViewModel.ResolveCardColumns(Hosting.LayoutMode.ForceMobileLayout, IsWideLayout, cell);
            // Continuing the example, if ResolveCardColumns returns 3, the width is floor(546/3) -
            // 16 = 166; the result never drops below 100.
            return Math.Max(100, Math.Floor(cell / cols) - TileGap);
        }
    }

    public double CardTitleFontSize => IsWideLayout ? 15 : 13;
    public double CardMetaFontSize => IsWideLayout ? 12 : 11;

    public ObservableCollection<TemplateIndustryItem> Industries { get; } = new();
    public ObservableCollection<TemplateCardItem> Templates { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyTitle))]
    private TemplateIndustryItem _selectedIndustry;

    /// <summary>
    /// Exactly the instance matching by reference is marked selected; a null value clears every
    /// flag.
    /// </summary>
    partial void OnSelectedIndustryChanged(TemplateIndustryItem value)
    {
        foreach (var industry in Industries)
            industry.IsSelected = ReferenceEquals(industry, value);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyTitle))]
    private string _keyword = "";
    [ObservableProperty] private bool _isAvailable = true;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = Loc.T("Msg:LabelsLoadingTemplates");
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLoadError))]
    private string _loadError = "";
    public bool HasLoadError => !string.IsNullOrEmpty(LoadError);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoading = true;
    [ObservableProperty] private string _loadingText = Loc.T("Msg:LabelsLoadingTemplates");

    /// <summary>
    /// Sentinel "all" entry with IsAll set; when it is selected, no CategoryId is sent to the
    /// server.
    /// </summary>
    private TemplateIndustryItem _allIndustry;

    public string EmptyTitle => SelectedIndustry is { IsAll: false } ? "「" + SelectedIndustry.Name + "」下暂时没有模板" : "模板库还是空的";
    /// <summary>
    /// Templates changes do not raise this, so RefreshAsync and InitializeAsync raise IsEmpty
    /// explicitly when loading ends.
    /// </summary>
    public bool IsEmpty => !IsLoading && Templates.Count == 0;

    /// <summary>服务器报的总数，"还有没有更多"就是 Loaded &lt; Total。</summary>
    private long _totalCount;

    /// <summary>下一页从第几条拉 = 已经拿到几条。筛选条件一换就清零从头来。</summary>
    private int _nextSkip;

    /// <summary>每次刷新加一，晚到的旧页据此丢弃。</summary>
    private int _pageGeneration;

    /// <summary>刷新进行中又来了新的刷新请求，等当前这次结束后再刷一次。</summary>
    private bool _refreshPending;

    [ObservableProperty] private bool _isLoadingMore;

    /// <summary>
    /// Needs at least one card, so an empty first page never counts as more to load. For example,
    /// 24 loaded of 50 total is true.
    /// </summary>
    public bool CanLoadMore => Templates.Count > 0 && Templates.Count < _totalCount;

    /// <summary>
    /// CanLoadMore reads plain fields, so every change to Templates or _totalCount must be followed
    /// by this call.
    /// </summary>
    private void NotifyPaging() => OnPropertyChanged(nameof(CanLoadMore));

    /// <summary>当前点开看大预览的那张卡。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPreviewOpen))]
    private TemplateCardItem _previewCard;

    public bool IsPreviewOpen => PreviewCard != null;

    /// <summary>
    /// 点击卡片上"点击查看大图"才到这个方法，网格里的小图走 Thumbnail。
    /// 开的那张如果还没大图，就在这里补拉一次。
    /// </summary>
    public void OpenPreview(TemplateCardItem card)
    {
        // The dialog opens at once; the large image is filled in later by the async fetch.
        PreviewCard = card;
        if (card.Preview == null && card.Dto.HasThumbnail)
        {
            _ = LoadPreviewAsync(card);
        }
    }

    public void ClosePreview() => PreviewCard = null;

    private async Task LoadPreviewAsync(TemplateCardItem card)
    {
        var service = Core.Integration.LabelLibraryIntegration.Templates;
        // The IsPreviewLoading flag stops a second open of the same card from starting a duplicate
        // request.
        if (service is null || card.IsPreviewLoading) return;

        card.IsPreviewLoading = true;
        try
        {
            var result = await service.GetPreviewAsync(card.Id);
            // A null result leaves Preview null; DecodeBitmap also yields null for undecodable
            // data.
            if (result == null) return;
            card.Preview = DecodeBitmap(result.PngBase64);
        }
        catch (Exception ex)
        {
            Console.WriteLine(Loc.T("Msg:LabelsFetchLargePreviewFailed") + ex.Message);
        }
        finally
        {
            // Reset even on failure, so a later OpenPreview can retry the fetch.
            card.IsPreviewLoading = false;
        }
    }

    /// <summary>点卡片的"在工作台打开"把整份 DTO 交出去，窗口只管关和导。</summary>
    public event Action<Labeling.Documents.LabelDocumentWithContentDto> OpenRequested;

    /// <summary>关掉这个页面时通知宿主把它收回去。</summary>
    public event Action CloseRequested;

    public void RequestClose() => CloseRequested?.Invoke();

    public void SelectIndustry(TemplateIndustryItem industry)
    {
        if (industry == null) return;
        SelectedIndustry = industry;
        // Not awaited; if a refresh is already running, RefreshAsync records the request and
        // replays it afterwards.
        _ = RefreshAsync();
    }

    public async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            // Categories load only on the first call; later calls just refresh the template list.
            if (Industries.Count == 0)
            {
                LoadingText = Loc.T("Msg:LabelsLoadingIndustries");
                await LoadIndustriesAsync();
            }
            await RefreshAsync();
        }
        finally { IsLoading = false; OnPropertyChanged(nameof(IsEmpty)); }
    }

    /// <summary>行业分类这层还是"全部"加按分类拉，分类少、一屏放得下，不走分页。</summary>
    private async Task LoadIndustriesAsync()
    {
        var service = Core.Integration.LabelLibraryIntegration.Templates;
        // The "all" entry is always first and survives a failed category fetch.
        _allIndustry = new TemplateIndustryItem { Name = Loc.T("Msg:LabelsAllTemplates"), Icon = "apps", IsAll = true };
        Industries.Clear();
        Industries.Add(_allIndustry);

        // Without a backend, only the "all" entry is offered.
        if (service is null)
        {
            SelectedIndustry = _allIndustry;
            return;
        }

        try
        {
            var categories = await service.GetCategoriesAsync();
            // Categories are ordered by SortOrder, then by Name within equal SortOrder.
            foreach (var category in categories.Items
                         .OrderBy(x => x.SortOrder)
                         .ThenBy(x => x.Name))
            {
                Industries.Add(new TemplateIndustryItem
                {
                    Name = category.Name,
                    Id = category.Id,
                    Code = category.Code,
                    Icon = category.Icon ?? "",
                    Count = category.TemplateCount,
                });
            }
        }
        catch (Exception ex)
        {
            // On failure, only the "all" entry remains in the list.
            LoadError = Core.Integration.LabelLibraryIntegration.Describe(ex);
            Console.WriteLine(Loc.T("Msg:LabelsFetchIndustryCategoryFailed") + ex.Message);
        }

        // Setting this runs OnSelectedIndustryChanged, which marks the "all" entry as selected.
        SelectedIndustry = _allIndustry;
    }

    /// <summary>
    /// 筛选条件一变就推倒重来：清空卡片、把已载入条数清零，再拿第一页。
    /// 筛选完全在服务器端做（关键词、分类），前端只管翻第几页。
    /// </summary>
    public async Task RefreshAsync()
    {
        var service = Core.Integration.LabelLibraryIntegration.Templates;
        if (service is null)
        {
            // With no service, the page shows the offline message as both status and error, and
            // stops its loading state.
            IsAvailable = false;
            StatusText = Loc.T("Msg:LabelsBackendOfflineTemplateLibrary");
            LoadError = StatusText;
            IsLoading = false;
            return;
        }

        // Requests that arrive while busy collapse into a single pending flag, so any number of
        // them cause just one more refresh.
        if (IsBusy) { _refreshPending = true; return; }
        _refreshPending = false;
        IsBusy = true;
        LoadError = "";

        Templates.Clear();
        _totalCount = 0;
        _nextSkip = 0;
        // Bumping the generation makes any page request still in flight, from an older refresh or
        // LoadMoreAsync, discard its result.
        _pageGeneration++;
        NotifyPaging();

        IsLoading = true;
        LoadingText = Loc.T("Msg:LabelsLoadingTemplates");
        try
        {
            await LoadNextPageAsync(service);
            StatusText = $"共 {_totalCount} 个模板";
        }
        catch (Exception ex)
        {
            // Drops any batches already added before the failure.
            Templates.Clear();
            LoadError = Core.Integration.LabelLibraryIntegration.Describe(ex);
            StatusText = Loc.T("Msg:LabelsTemplateLoadFailed");
            Console.WriteLine(Loc.T("Msg:LabelsFetchTemplateFailed") + ex.Message);
        }
        finally
        {
            IsBusy = false;
            IsLoading = false;
            NotifyPaging();
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(EmptyTitle));
        }

        // A request queued during this run restarts from scratch and skips thumbnails for the
        // superseded list; the replayed refresh loads them.
        if (_refreshPending)
        {
            _refreshPending = false;
            await RefreshAsync();
            return;
        }

        await LoadThumbnailsAsync();
    }

    /// <summary>
    /// 接着上一页往后拿。
    /// </summary>
    public async Task LoadMoreAsync()
    {
        var service = Core.Integration.LabelLibraryIntegration.Templates;
        // Load-more does nothing during a refresh, during another load-more, or when the server
        // total is already reached.
        if (service is null || IsBusy || IsLoadingMore || !CanLoadMore) return;

        IsLoadingMore = true;
        try
        {
            var added = await LoadNextPageAsync(service);
            // Thumbnails are requested only when this page added cards.
            if (added) await LoadThumbnailsAsync();
        }
        catch (Exception ex)
        {
            LoadError = Core.Integration.LabelLibraryIntegration.Describe(ex);
            Console.WriteLine(Loc.T("Msg:LabelsLoadNextPageFailed") + ex.Message);
        }
        finally
        {
            IsLoadingMore = false;
            NotifyPaging();
        }
    }

    /// <summary>
    /// 拿下一页并追加进 Templates，返回这次有没有拿到新卡片。
    /// </summary>
    private async Task<bool> LoadNextPageAsync(Labeling.Templates.ILabelTemplateAppService service)
    {
        int before = Templates.Count;
        // Captured before the await so the result can be compared with any refresh that ran
        // meanwhile.
        int generation = _pageGeneration;
        var result = await service.GetListAsync(new Labeling.Templates.GetLabelTemplateListInput
        {
            CategoryId = SelectedIndustry is { IsAll: false } ? SelectedIndustry.Id : null,
            Keyword = string.IsNullOrWhiteSpace(Keyword) ? null : Keyword.Trim(),
            MaxResultCount = ListPageSize,
            SkipCount = _nextSkip,
        });

        // Stale page: a refresh started while this request was in flight.
        if (generation != _pageGeneration) return false;

        _totalCount = result.TotalCount;
        if (result.Items.Count == 0)
        {
            // 筛选条件和总数对不上时会撞上这里，别死循环。
            return false;
        }

        // Advanced by the real item count, not ListPageSize, so a short page of 20 makes the next
        // skip 20.
        _nextSkip += result.Items.Count;

        // 分批入列，每批之后让出一帧，整页同帧 Add 会让界面卡住。
        foreach (var batch in Chunk(result.Items, CardBatchSize))
        {
            // Checked again per batch, because RefreshAsync can clear Templates during a yield
            // (for example while LoadMoreAsync is running); this keeps old-filter cards out of the
            // new list.
            if (generation != _pageGeneration) return false;
            foreach (var item in batch)
                Templates.Add(new TemplateCardItem { Dto = item });

            await YieldToUiAsync();

            // 第一帧到了就撤掉占位，不然用户滚动时会盯着转圈等整页。
            if (IsLoading) IsLoading = false;
        }

        // CanLoadMore depends on both Templates.Count and _totalCount, which have just changed.
        NotifyPaging();
        return true;
    }

    /// <summary>
    /// 给 UI 做一帧的处理窗口（1 ms 足够进下一帧调度），把主线程让出来。
    /// 配合 CardBatchSize 每次只塞一小批卡片，渲染完一批再塞一批。
    /// </summary>
    private static Task YieldToUiAsync() => Task.Delay(1);

    /// <summary>
    /// Fetches thumbnails in batches for every card whose IsThumbnailPending is true, so it also
    /// picks up cards from earlier pages.
    /// </summary>
    private async Task LoadThumbnailsAsync()
    {
        var service = Core.Integration.LabelLibraryIntegration.Templates;
        if (service is null) return;

        // Ids are snapshotted up front, so cards added later are left to the next call.
        var pending = Templates.Where(x => x.IsThumbnailPending).Select(x => x.Id).ToList();
        if (pending.Count == 0) return;

        foreach (var batch in Chunk(pending, ThumbnailBatchSize))
        {
            try
            {
                // A failed batch is logged and skipped; the remaining batches still run.
                var result = await service.GetThumbnailsAsync(new Labeling.Templates.GetLabelTemplateThumbnailsInput { Ids = batch });
                foreach (var thumb in result.Items)
                {
                    // The card may be gone if a refresh cleared Templates; its thumbnail is then
                    // dropped.
                    var card = Templates.FirstOrDefault(x => x.Id == thumb.TemplateId);
                    if (card is null) continue;
                    var bitmap = DecodeBitmap(thumb.PngBase64);
                    if (bitmap is null) continue;
                    card.Thumbnail = bitmap;
                    card.NotifyThumbnailState();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(Loc.T("Msg:LabelsFetchThumbnailFailed") + ex.Message);
            }

            // 缩略图落地时 Notify + 重排也是一笔活，每批之后让出一帧，别堆在同一拍。
            await YieldToUiAsync();
        }
    }

    /// <summary>
    /// Lazy, fixed-size slices: 30 items at size 12 yield 12, 12 and 6; an empty source yields
    /// nothing.
    /// </summary>
    private static IEnumerable<List<T>> Chunk<T>(IReadOnlyList<T> source, int size)
    {
        for (int i = 0; i < source.Count; i += size)
        {
            int take = Math.Min(size, source.Count - i);
            var slice = new List<T>(take);
            for (int j = 0; j < take; j++) slice.Add(source[i + j]);
            yield return slice;
        }
    }

    private static Avalonia.Media.Imaging.Bitmap DecodeBitmap(string base64)
    {
        try
        {
            // Any decode or format failure returns null, which callers treat as no image.
            var bytes = Convert.FromBase64String(base64);
            using var stream = new MemoryStream(bytes);
            return new Avalonia.Media.Imaging.Bitmap(stream);
        }
        catch (Exception ex)
        {
            Console.WriteLine(Loc.T("Msg:LabelsThumbnailDecodeFailed") + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Page-wide flag, separate from the per-card IsApplying flag.
    /// </summary>
    [ObservableProperty] private bool _isApplying;
    [ObservableProperty] private string _applyingName = "";

    /// <summary>
    /// 点击卡片按钮后服务器克隆一份新文档再交给工作台打开，这一步必须等服务器返回。
    /// </summary>
    public async Task ApplyAsync(TemplateCardItem card)
    {
        var service = Core.Integration.LabelLibraryIntegration.Templates;
        var docs    = Core.Integration.LabelLibraryIntegration.Labels;
        if (service is null || docs is null)
        {
            LoadError = "未连接后端，无法套用模板。";
            return;
        }
        // Only one apply runs at a time.
        if (IsApplying) return;

        IsApplying = true;
        ApplyingName = card.Name;
        card.IsApplying = true;
        try
        {
            // The server clones the template into a new document; its full content is then fetched
            // by id and handed to OpenRequested.
            var record = await service.ApplyAsync(card.Id, new Labeling.Templates.ApplyLabelTemplateDto());
            var full = await docs.GetWithContentAsync(record.Id);
            OpenRequested?.Invoke(full);
        }
        catch (Exception ex)
        {
            LoadError = Core.Integration.LabelLibraryIntegration.Describe(ex);
            Console.WriteLine(Loc.T("Msg:LabelsApplyTemplateFailed") + ex.Message);
        }
        finally
        {
            // Cleared on success or failure so the card and page can accept another apply.
            card.IsApplying = false;
            IsApplying = false;
            ApplyingName = "";
        }
    }
}
