/*
 * Drives an assistant drawer beside the label designer: it tracks drawer geometry, holds pending
 * file attachments, and talks to two platform services that are looked up at call time. Submitting
 * with attachments uploads them into one specification, parses it, polls until the parse ends,
 * loads the returned .ldproj JSON through the host's ApplyLdproj callback, then deletes the
 * specification. Submitting text alone either refines the template captured from the canvas or,
 * when the canvas is empty, falls back to a chat that keeps its own history. Every long operation
 * raises IsBusy, which creates a fresh stop token that StoppableAsync uses to abandon waiting. The
 * host injects all canvas access (capture, apply, selection, undo and redo) as delegates, and any
 * of them may be left null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelreLia.Abp.Localization;
using BelreLia.Core.Integration;
using BelreLia.Hosting;
using Avalonia;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Volo.Abp.Content;
using Labeling.Specifications;
using Labeling.Specifications.Assistant;

namespace BelreLia.ViewModels;

/// <summary>
/// AI 助手侧边栏：固定在标注画布旁的折叠抽屉。
///
/// 两件事同一个入口：
/// 1. 上传文档 → 在平台创建 <c>LabelSpecification</c> 规范 → <c>ParseAsync</c> 解析
///    → 取回 .ldproj JSON → <see cref="ApplyLdproj"/> 回调灌进设计器。
/// 2. 文字指令 → 微调当前模板（<see cref="RefineAsync"/>）；画布上没有模板时走自由对话（<see cref="SendAsync"/>）。
///
/// 所有 AI 请求都带当前选中的工作区 Id（<see cref="SelectedWorkspace"/>）。
/// 解析失败时后端的 ErrorMessage 会原样显示给用户。
/// </summary>
public partial class AssistantViewModel : ObservableObject
{
    // ---- 抽屉几何 ----

    /// <summary>展开面板的目标宽。</summary>
    public const double ExpandedWidth = 340;

    /// <summary>窄内容区时展开面板的目标高；装不下时取可用高度的 72%。</summary>
    public const double ExpandedHeight = 460;

    /// <summary>宿主窗口内容区的宽。</summary>
    private double _hostWidth = 1400;

    /// <summary>宿主窗口内容区的高。</summary>
    private double _hostHeight = 800;

    /// <summary>是否是"宽内容区"布局。由宿主通过 <see cref="SetHostSize"/> 推送。</summary>
    private bool _isWide = true;

    /// <summary>面板在当前布局里的有效宽：展开宽与宿主宽取小。</summary>
    public double EffectiveWidth => Math.Max(0, Math.Min(ExpandedWidth, _hostWidth));

    /// <summary>展开面板的目标高：不超过宿主高度的 72%，最低 200。</summary>
    public double PanelHeight => Math.Max(200, Math.Min(ExpandedHeight, _hostHeight * 0.72));

    /// <summary>
    /// 展开时各尺度模式下的可用长度。作为 <see cref="DrawerExtent"/> 的**唯一**来源
    /// （ToggleAsync、SetHostSize 都读这个属性），从而不可能出现两处算分叉。
    /// </summary>
    private double ExpandedExtent => _isWide ? EffectiveWidth : PanelHeight;

    // ---- DrawerExtent 的消费者：宽/高、对齐、边线 ----

    /// <summary>一级面板的宽：宽内容区时等于 <see cref="DrawerExtent"/>，否则 NaN（撑满）。</summary>
    public double DrawerWidth => _isWide ? DrawerExtent : double.NaN;

    /// <summary>一级面板的高：窄内容区时等于 <see cref="DrawerExtent"/>，否则 NaN（撑满）。</summary>
    public double DrawerHeight => _isWide ? double.NaN : DrawerExtent;

    /// <summary>一级面板宽内容区时贴宿主右侧，窄内容区时横向撑满。</summary>
    public HorizontalAlignment DrawerHAlign => _isWide ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;

    /// <summary>一级面板宽内容区时纵向撑满，窄内容区时贴底部。</summary>
    public VerticalAlignment DrawerVAlign => _isWide ? VerticalAlignment.Stretch : VerticalAlignment.Bottom;

    // ---- 面板内容区自身的尺寸 ----

    /// <summary>面板**内容区**的有效宽：宽内容区时是面板的展开宽，窄内容区时撑满。</summary>
    public double ContentWidth => _isWide ? EffectiveWidth : double.NaN;

    /// <summary>面板**内容区**的高：宽内容区时撑满，窄内容区时是展开高。</summary>
    public double ContentHeight => _isWide ? double.NaN : PanelHeight;

    /// <summary>窄内容区时内容区贴顶；宽内容区时撑满抽屉高度。</summary>
    public VerticalAlignment ContentVAlign => _isWide ? VerticalAlignment.Stretch : VerticalAlignment.Top;

    // ---- 边线 ----

    /// <summary>左边一根竖边线（宽内容区） vs 上边一根横边线（窄内容区）。</summary>
    public Thickness DrawerBorderThickness => _isWide
        ? new Thickness(1, 0, 0, 0)
        : new Thickness(0, 1, 0, 0);

    /// <summary>
    /// 宿主推送当前内容区尺寸 + 断点，由 ViewModel 计算抽屉各几何量。
    /// 无效（NaN 或非正）的尺寸被忽略，保留上一次的值。
    /// </summary>
    public void SetHostSize(double width, double height, bool isWide)
    {
        // NaN, zero or negative sizes are skipped, so a layout pass reporting 0 keeps the last
        // good size instead of collapsing the panel.
        if (!double.IsNaN(width) && width > 0) _hostWidth = width;
        if (!double.IsNaN(height) && height > 0) _hostHeight = height;
        // The breakpoint is always taken as given, even when both sizes were rejected.
        _isWide = isWide;
        // A closed drawer keeps DrawerExtent at 0, so only an open one is resized. For example,
        // host 1000×300 in narrow mode gives PanelHeight = max(200, min(460, 216)) = 216.
        if (IsOpen)
        {
            // 走展开公式：见 ExpandedExtent 的文档说明。
            DrawerExtent = ExpandedExtent;
        }
        // The computed geometry properties have no backing fields, so bindings only refresh when
        // these notifications are raised after every size or breakpoint change.
        RaiseGeometry();
    }

    /// <summary>
    /// Raises change notifications for every derived geometry property. DrawerWidth and
    /// DrawerHeight are also raised by OnDrawerExtentChanged, so they refresh on either path.
    /// </summary>
    private void RaiseGeometry()
    {
        OnPropertyChanged(nameof(EffectiveWidth));
        OnPropertyChanged(nameof(PanelHeight));
        OnPropertyChanged(nameof(DrawerWidth));
        OnPropertyChanged(nameof(DrawerHeight));
        OnPropertyChanged(nameof(DrawerHAlign));
        OnPropertyChanged(nameof(DrawerVAlign));
        OnPropertyChanged(nameof(ContentWidth));
        OnPropertyChanged(nameof(ContentHeight));
        OnPropertyChanged(nameof(ContentVAlign));
        OnPropertyChanged(nameof(DrawerBorderThickness));
    }

    /// <summary>
    /// 忙碌状态下用户请求中断（<c>Msg:AiStopping</c>）。这是**客户端侧**的中断：
    /// 丢弃正在等待的结果。代价：已发出的请求仍在平台端跑完。
    /// </summary>
    private bool IsStopRequested => _stopCts?.IsCancellationRequested == true;

    /// <summary>
    /// Stop is honoured only while busy and only once per busy period. A second press finds the
    /// token already cancelled and does nothing.
    /// </summary>
    [RelayCommand]
    private void Stop()
    {
        // Outside a busy period the token is either absent or already cancelled by
        // OnIsBusyChanged, so nothing is left to stop.
        if (!IsBusy) return;
        var cts = _stopCts;
        if (cts == null || cts.IsCancellationRequested) return;
        StatusText = Loc.T("Msg:AiStopping");
        // Cancelling makes every pending StoppableAsync wait throw OperationCanceledException. The
        // catch blocks filtered on IsStopRequested turn that into a stopped message rather than an
        // error.
        cts.Cancel();
    }

    /// <summary>
    /// 等任务结果，但一旦用户请求中断就换成取消异常。
    /// 靠 <see cref="Task.WaitAsync(CancellationToken)"/> 把"等待"这件事取消掉。
    /// </summary>
    private async Task<T> StoppableAsync<T>(Task<T> task)
    {
        // The token is read at call time. With no token yet, the task is awaited plainly and
        // cannot be stopped. Stopping abandons the wait, not the task itself.
        var cts = _stopCts;
        return cts == null ? await task : await task.WaitAsync(cts.Token);
    }

    /// <summary>
    /// Non-generic twin of the method above, with the same token rule.
    /// </summary>
    private async Task StoppableAsync(Task task)
    {
        var cts = _stopCts;
        if (cts == null) await task;
        else await task.WaitAsync(cts.Token);
    }

    /// <summary>工作区选择器显隐：只有一个或没有可用工作区时藏起来。</summary>
    public bool ShowWorkspacePicker => Workspaces.Count > 1;

    /// <summary>
    /// Chat turns sent with every SendAsync call. RefineAsync appends to it but does not send it.
    /// ClearChat empties it.
    /// </summary>
    private readonly List<AssistantChatMessageDto> _history = new();

    /// <summary>
    /// Reset by the constructor's localization callback, so the initial prompt follows the current
    /// language.
    /// </summary>
    [ObservableProperty] private string _statusText = Loc.T("Msg:AiUploadDocOrType");

    [ObservableProperty] private string _inputText = string.Empty;

    /// <summary>
    /// Its Id is sent with every chat, refine and parse request. When nothing is selected,
    /// Guid.Empty is sent instead.
    /// </summary>
    [ObservableProperty] private AssistantWorkspaceDto? _selectedWorkspace;

    public ObservableCollection<AssistantWorkspaceDto> Workspaces { get; } = new();

    /// <summary>平台声明的可上传文件模式（例如 <c>*.pdf</c>）。</summary>
    public ObservableCollection<string> AllowedPatterns { get; } = new();

    /// <summary>
    /// Replaced in ReloadAsync with the platform's allowed extensions and size limit the first time
    /// upload options are read.
    /// </summary>
    [ObservableProperty] private string _uploadHint = Loc.T("Msg:AiUploadRequirementDoc");

    /// <summary>
    /// Files picked but not yet submitted. Any change must be followed by RaiseAttachmentState,
    /// because the attachment summary properties are computed and have no notifications of their
    /// own.
    /// </summary>
    public ObservableCollection<AssistantAttachment> PendingAttachments { get; } = new();

    public ObservableCollection<AssistantMessage> Messages { get; } = new();

    /// <summary>短请求（工作区、上传选项、解析进度）的等待上限。</summary>
    public TimeSpan FetchTimeout { get; set; } = DefaultFetchTimeout;

    /// <summary>单次解析的最长等待，默认 10 分钟。</summary>
    public TimeSpan ParseWaitTimeout { get; set; } = DefaultParseWaitTimeout;

    /// <summary>解析轮询间隔。</summary>
    public TimeSpan ParsePollInterval { get; set; } = DefaultParsePollInterval;

    /// <summary>
    /// Static defaults. The instance timeouts start from these values but can be overridden per
    /// instance.
    /// </summary>
    public static TimeSpan DefaultFetchTimeout { get; } = TimeSpan.FromSeconds(15);

    public static TimeSpan DefaultParseWaitTimeout { get; } = TimeSpan.FromMinutes(10);

    public static TimeSpan DefaultParsePollInterval { get; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Wires localization refresh and workspace-count notifications. No service is touched here;
    /// services are resolved lazily when used.
    /// </summary>
    public AssistantViewModel()
    {
        // The callback resets the status prompt and then raises a change with an empty property
        // name, which tells bindings that every property may have changed.
        LocalizedDefaults.Apply(Loc.Resolve(), () =>
        {
            StatusText = Loc.T("Msg:AiUploadDocOrType");
            OnPropertyChanged(string.Empty);
        });
        // ShowWorkspacePicker is computed from Workspaces.Count, so it is re-announced on every
        // collection change, including each Add during a reload.
        Workspaces.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ShowWorkspacePicker));
    }

    public bool HasPendingAttachment => PendingAttachments.Count > 0;

    public bool HasMultipleAttachments => PendingAttachments.Count > 1;

    /// <summary>
    /// Example: three attachments give "3 个附件".
    /// </summary>
    public string PendingAttachmentCountText => $"{PendingAttachments.Count} 个附件";

    /// <summary>
    /// Zero attachments give an empty string. One gives its name and size through Display. Several
    /// give the count plus file names joined with "、", without sizes.
    /// </summary>
    public string PendingAttachmentText => PendingAttachments.Count switch
    {
        0 => string.Empty,
        1 => PendingAttachments[0].Display,
        _ => $"{PendingAttachments.Count} 个附件：{string.Join("、", PendingAttachments.Select(a => a.FileName))}",
    };

    /// <summary>
    /// Call after every add, remove or clear of PendingAttachments.
    /// </summary>
    private void RaiseAttachmentState()
    {
        OnPropertyChanged(nameof(HasPendingAttachment));
        OnPropertyChanged(nameof(HasMultipleAttachments));
        OnPropertyChanged(nameof(PendingAttachmentText));
        OnPropertyChanged(nameof(PendingAttachmentCountText));
    }

    /// <summary>把一个文件加入待发送列表：空文件、不允许的类型、同名同大小的重复文件都会被拒绝。</summary>
    public bool Attach(PickedFile file)
    {
        // Checks run in this order: empty, disallowed type, duplicate. Only the first two post a
        // chat message; a duplicate only updates the status text.
        if (file.Size == 0)
        {
            StatusText = Loc.T("Msg:AiAttachmentEmptyFile");
            AddMessage(false, "附件「" + file.Name + "」是空文件，已忽略。");
            return false;
        }

        // With no patterns loaded yet, IsAllowedExtension accepts everything. Type filtering
        // therefore only starts after ReloadAsync has read the upload options.
        if (!IsAllowedExtension(file.Name))
        {
            // The message lists the platform's patterns when known, otherwise the picker's default
            // pattern text.
            var allowed = AllowedPatterns.Count > 0
                ? string.Join(" / ", AllowedPatterns)
                : PlatformFilePicker.DefaultRequirementPatternsText;
            StatusText = "不支持的附件类型：" + file.Name;
            AddMessage(false, $"附件「{file.Name}」的类型不在允许范围内（{allowed}）。");
            return false;
        }

        // A duplicate means the same name, ignoring case, and the same size. The same name with a
        // different size is accepted as a separate file.
        if (PendingAttachments.Any(a => a.FileName.Equals(file.Name, StringComparison.OrdinalIgnoreCase) && a.File.Size == file.Size))
        {
            StatusText = "已经在列表里了：" + file.Name;
            return false;
        }

        PendingAttachments.Add(new AssistantAttachment(file.Name, file));
        RaiseAttachmentState();
        // The first attachment shows name and size. Later ones show the running count and only the
        // new file name.
        StatusText = PendingAttachments.Count == 1
            ? "已添加附件：" + PendingAttachments[0].Display
            : $"已添加附件（共 {PendingAttachments.Count} 个）：{file.Name}";
        return true;
    }

    /// <summary>批量加入附件，返回实际加入的个数。</summary>
    public int AttachMany(IEnumerable<PickedFile> files)
    {
        // Each file goes through Attach, so rejected files post their own status and messages. The
        // summary below then overrides the status text only when more than one file was added.
        var added = 0;
        foreach (var file in files)
        {
            if (Attach(file)) added++;
        }

        if (added > 1)
            StatusText = $"已添加 {added} 个附件，共 {PendingAttachments.Count} 个。";
        return added;
    }

    /// <summary>
    /// Null or already-removed items are ignored. The file is released only after a successful
    /// removal, so it is never released twice through this path.
    /// </summary>
    [RelayCommand]
    public void RemoveAttachment(AssistantAttachment? attachment)
    {
        if (attachment == null) return;
        if (PendingAttachments.Remove(attachment))
        {
            PlatformFilePicker.Release(attachment.File);
            RaiseAttachmentState();
            StatusText = PendingAttachments.Count == 0
                ? "已移除附件。"
                : $"已移除附件「{attachment.FileName}」，还剩 {PendingAttachments.Count} 个。";
        }
    }

    /// <summary>清空所有待发送附件。</summary>
    [RelayCommand]
    public void ClearAttachments()
    {
        if (PendingAttachments.Count == 0) return;
        // The list is copied before Clear so each file can still be released after the collection
        // is emptied.
        var removed = PendingAttachments.ToList();
        PendingAttachments.Clear();
        foreach (var a in removed) PlatformFilePicker.Release(a.File);
        RaiseAttachmentState();
        StatusText = $"已移除 {removed.Count} 个附件。";
    }

    /// <summary>粘贴的内容里没有文件时的提示。</summary>
    public void ReportPasteHadNoFile()
    {
        StatusText = Loc.T("Msg:AiPasteNoFileClipboardText");
        AddMessage(false, Loc.T("Msg:AiPasteNoFileOnlyText"));
    }

    /// <summary>AI 返回的结果没能应用到画布时的提示。</summary>
    public void ReportApplyFailed(string detail)
    {
        StatusText = "应用 AI 结果失败：" + detail;
        AddMessage(false, "AI 返回的修改没能应用到画布：" + detail);
    }

    /// <summary>
    /// A pattern matches when it ends with the file's extension or equals "*" plus it, ignoring
    /// case. For example, "*.pdf" accepts "spec.PDF", whose extension is ".PDF".
    /// </summary>
    private bool IsAllowedExtension(string fileName)
    {
        if (AllowedPatterns.Count == 0) return true;
        var ext = Path.GetExtension(fileName);
        return AllowedPatterns.Any(p =>
            p.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ||
            p.Equals("*" + ext, StringComparison.OrdinalIgnoreCase));
    }

    // ---- 宿主注入的回调 ----

    public Func<Task<IReadOnlyList<PickedFile>>>? FilePicker { get; set; }

    /// <summary>
    /// Returns a single image or null when the user cancels. It is used by PickTemplatePhotoAsync.
    /// </summary>
    public Func<Task<PickedFile?>>? ImagePicker { get; set; }

    /// <summary>把 .ldproj JSON 载入设计器（第二个参数是撤销记录的说明）。</summary>
    public Action<string, string>? ApplyLdproj { get; set; }

    /// <summary>取当前设计器内容的 .ldproj JSON。</summary>
    public Func<string?>? CaptureLdproj { get; set; }

    /// <summary>
    /// Reports the designer's current undo depth. RefineAsync records this value on each applied
    /// message so UndoAppliedStep can work out how many steps to undo.
    /// </summary>
    public Func<int>? UndoDepthProvider { get; set; }

    /// <summary>
    /// Undoes the given number of steps. Only a true result counts as success.
    /// </summary>
    public Func<int, bool>? UndoStepsProvider { get; set; }

    /// <summary>
    /// Redoes the given number of steps. Only a true result counts as success.
    /// </summary>
    public Func<int, bool>? RedoStepsProvider { get; set; }

    /// <summary>
    /// Selected template and element indexes, or null when nothing is selected. It is captured
    /// fresh for each refine request.
    /// </summary>
    public Func<(int templateIndex, int elementIndex)?>? CaptureSelection { get; set; }

    /// <summary>
    /// Index of the template currently shown in the designer, sent as ActiveTemplateIndex on refine
    /// requests.
    /// </summary>
    public Func<int?>? CaptureActiveTemplate { get; set; }

    /// <summary>
    /// Resolved on each access, so a service registered after construction is picked up. A null
    /// result is reported as an unavailable backend by each caller.
    /// </summary>
    private ILabelSpecificationAppService? SpecService => ServiceLocator.TryGetService<ILabelSpecificationAppService>();

    private ILabelTemplateAssistantAppService? AssistantService => ServiceLocator.TryGetService<ILabelTemplateAssistantAppService>();

    /// <summary>等一个远程任务（超时才放弃；底层 SDK 不可取消）。</summary>
    private async Task<T> WithTimeoutAsync<T>(Task<T> task, string what)
    {
        // The race leaves the remote task running. On timeout only the wait is given up; the task
        // itself is not cancelled.
        var completed = await Task.WhenAny(task, Task.Delay(FetchTimeout));
        if (!ReferenceEquals(completed, task))
        {
            // Observes a later fault of the abandoned task so its exception does not surface as
            // unobserved.
            _ = task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            throw new TimeoutException($"{what}超时（超过 {FetchTimeout.TotalSeconds:0.##} 秒没响应）");
        }

        return await task;
    }

    // ---- 抽屉状态 ---------------------------------------------------------
    //
    // 折叠态下 DrawerExtent = 0 让整个抽屉彻底消失；展开时长度见 ExpandedExtent。

    /// <summary>抽屉当前的展开长度（宽内容区为宽，窄内容区为高）。</summary>
    [ObservableProperty] private double _drawerExtent;

    /// <summary>是否打开。</summary>
    [ObservableProperty] private bool _isOpen;
    /// <summary>
    /// Set to 1 when the drawer opens and 0 when it closes, both by OnIsOpenChanged and by the open
    /// and close methods.
    /// </summary>
    [ObservableProperty] private double _drawerOpacity;

    /// <summary>请求中（上传 / 解析 / 微调 / 对话）。</summary>
    [ObservableProperty] private bool _isBusy;

    /// <summary>Stop 请求的取消源：每次进入忙碌状态时新建，离开忙碌状态时取消。</summary>
    private CancellationTokenSource? _stopCts;

    /// <summary>
    /// DrawerWidth and DrawerHeight read DrawerExtent, so they are re-announced whenever it
    /// changes.
    /// </summary>
    partial void OnDrawerExtentChanged(double value) { OnPropertyChanged(nameof(DrawerWidth)); OnPropertyChanged(nameof(DrawerHeight)); }

    /// <summary>打开时显示抽屉并读取平台数据；关闭时隐藏。</summary>
    partial void OnIsOpenChanged(bool value)
    {
        // Any change to IsOpen, whether from Open, Close, ToggleAsync or a binding, shows or hides
        // the drawer. Opening also starts a fire-and-forget load of platform data.
        DrawerOpacity = value ? 1 : 0;
        if (value) _ = InitializeAsync();
    }

    /// <summary>
    /// Each busy period gets its own token, so a stop from an earlier period cannot cancel a later
    /// request.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        if (value)
        {
            // The previous source is disposed only here, when the next one replaces it. Until then
            // it stays readable so IsStopRequested keeps working after the busy period ends.
            _stopCts?.Dispose();
            _stopCts = new CancellationTokenSource();
        }
        else
        {
            // Leaving busy cancels the source. After that, IsStopRequested reports true until the
            // next busy period starts.
            _stopCts?.Cancel();
        }
    }

    public void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        // Extent 0 makes the drawer disappear entirely, as described in the drawer-state notes.
        DrawerExtent = 0.0;
        DrawerOpacity = 0.0;
    }

    /// <summary>
    /// Setting IsOpen starts InitializeAsync through OnIsOpenChanged. Here only the extent has to
    /// be set.
    /// </summary>
    public void Open()
    {
        if (IsOpen) return;
        IsOpen = true;
        // ExpandedExtent is the only source for the open extent, so this value matches what
        // SetHostSize computes.
        DrawerExtent = ExpandedExtent;
    }

    /// <summary>切换抽屉开关；打开时读取平台数据。</summary>
    [RelayCommand]
    private async Task ToggleAsync()
    {
        // Setting IsOpen here already starts InitializeAsync through OnIsOpenChanged. That call
        // sets IsBusy before its first await, so the awaited call below returns at its busy check
        // whenever the services are present.
        IsOpen = !IsOpen;
        DrawerExtent = IsOpen ? ExpandedExtent : 0.0;
        DrawerOpacity = IsOpen ? 1.0 : 0.0;
        if (IsOpen) await InitializeAsync();
    }

    // ---- 面板初始化（打开时自动读取平台数据）----

    /// <summary>面板打开时读取工作区列表 + 上传选项；正在忙时跳过。</summary>
    public async Task InitializeAsync()
    {
        // Skipping while busy keeps a reopen from cutting across an upload, parse or refine that
        // is still in progress.
        if (IsBusy) return;
        await ReloadAsync();
    }

    /// <summary>刷新：重新读取工作区 + 上传选项。</summary>
    [RelayCommand]
    public async Task ReloadAsync()
    {
        // Both services are needed: one lists workspaces, the other supplies upload options.
        // Missing either one stops the reload before IsBusy is raised.
        var aiService = AssistantService;
        var specService = SpecService;
        if (aiService == null || specService == null)
        {
            StatusText = Loc.T("Msg:AiBackendUnavailableProxies");
            return;
        }

        try
        {
            IsBusy = true;
            StatusText = Loc.T("Msg:AiRefreshingWorkspaces");

            // Bounded by FetchTimeout and abandonable through Stop; whichever comes first ends the
            // wait.
            var workspaces = await StoppableAsync(WithTimeoutAsync(aiService.GetWorkspacesAsync(), "读取 AI 工作区"));
            // Read before Workspaces.Clear so the earlier choice can be restored after the list is
            // rebuilt.
            var previous = SelectedWorkspace?.Id;

            Workspaces.Clear();
            foreach (var w in workspaces)
                Workspaces.Add(w);

            // 自动选：优先上次选中的；否则有 DeepSeek flash 模型就用它，
            // 否则有 DeepSeek 就用，再没有才退到平台标活动的，最后任一个。
            var ws =
                Workspaces.FirstOrDefault(w => w.Id == previous)
                ?? Workspaces.FirstOrDefault(IsDeepSeekFlash)
                ?? Workspaces.FirstOrDefault(IsDeepSeek)
                ?? Workspaces.FirstOrDefault(w => w.IsActive)
                ?? Workspaces.FirstOrDefault();
            SelectedWorkspace = ws;

            // 可上传类型只来自平台的 GetUploadOptionsAsync，只读一次。
            if (AllowedPatterns.Count == 0)
            {
                // Runs only while AllowedPatterns is empty, so a later reload does not duplicate
                // patterns or change UploadHint.
                var opts = await StoppableAsync(WithTimeoutAsync(specService.GetUploadOptionsAsync(), "读取上传选项"));
                // Accept is split on commas and each entry is trimmed and prefixed with "*" if
                // needed. For example, ".pdf, .docx" becomes "*.pdf" and "*.docx". A null Accept
                // yields no patterns.
                foreach (var raw in (opts.Accept ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var ext = raw.Trim();
                    if (ext.Length > 0) AllowedPatterns.Add(ext.StartsWith("*") ? ext : "*" + ext);
                }
                UploadHint = $"允许：{opts.AllowedExtensionsDisplay}；单个文件上限：{opts.MaxFileSizeDisplay}";
            }

            StatusText = Workspaces.Count == 0
                ? "没有可用的 AI 工作区，请先在后台「AI 管理」里配置。"
                : $"就绪：{Workspaces.Count} 个工作区。";
        }
        catch (OperationCanceledException) when (IsStopRequested)
        {
            StatusText = Loc.T("Msg:AiStoppedWaiting");
        }
        catch (Exception ex)
        {
            StatusText = $"加载失败：{Describe(ex)}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Matches when the provider contains the first token and the model name contains "flash",
    /// ignoring case. It ranks second in the workspace auto-selection order.
    /// </summary>
    private static bool IsDeepSeekFlash(AssistantWorkspaceDto w)
        => Contains(w.Provider, "deepseek") && Contains(w.ModelName, "flash");

    private static bool IsDeepSeek(AssistantWorkspaceDto w)
        => Contains(w.Provider, "deepseek");

    /// <summary>
    /// Null or empty values never match, so workspaces with missing provider or model names fall
    /// through to later choices.
    /// </summary>
    private static bool Contains(string value, string token)
        => !string.IsNullOrEmpty(value) && value.Contains(token, StringComparison.OrdinalIgnoreCase);

    /// <summary>选文件加入待发送列表。</summary>
    [RelayCommand]
    public async Task PickAttachmentAsync()
    {
        if (FilePicker == null)
        {
            StatusText = Loc.T("Msg:AiPlatformNoLocalFilePicker");
            return;
        }

        IReadOnlyList<PickedFile> files;
        try
        {
            // Exceptions from the host picker are shown both in the status text and in the chat.
            files = await FilePicker();
        }
        catch (Exception ex)
        {
            StatusText = $"选择文件失败：{Describe(ex)}";
            AddMessage(false, $"选择文件失败：{Describe(ex)}");
            return;
        }

        // An empty result, such as a cancelled dialog, leaves the status text unchanged.
        if (files.Count == 0) return;

        // 已经在待发送列表里的（同名同大小）会被过滤掉。
        AttachMany(files);
    }

    [RelayCommand]
    public async Task PickTemplatePhotoAsync()
    {
        if (ImagePicker == null)
        {
            StatusText = Loc.T("Msg:AiPlatformNoLocalFilePicker");
            return;
        }

        PickedFile? file;
        // The host picker returns null on cancel, which is handled just below without any message.
        try { file = await ImagePicker(); }
        catch (Exception ex)
        {
            StatusText = $"选择图片失败：{Describe(ex)}";
            AddMessage(false, $"选择图片失败：{Describe(ex)}");
            return;
        }

        if (file == null) return;
        // A rejected image, for example an empty file or a disallowed type, leaves the input text
        // unchanged.
        if (!Attach(file))
            return;

        // The instruction is filled in only when the box is empty, so text the user has typed is
        // kept. The next submit uploads the photo and, once it is parsed, refines with this text.
        if (string.IsNullOrWhiteSpace(InputText))
            InputText = Loc.T("Msg:AiPhotoTemplateInstruction");
    }

    /// <summary>发送键：有附件时走"上传并解析"（成功后若还有指令再微调），没有附件时走微调。</summary>
    [RelayCommand]
    public async Task SubmitAsync()
    {
        // With nothing attached, submit is a refine, which itself falls back to chat when the
        // canvas is empty.
        if (PendingAttachments.Count == 0)
        {
            await RefineAsync();
            return;
        }

        // 发送即清空待发送列表 —— 避免同一批文件被重复解析。
        var toUpload = PendingAttachments.ToList();
        // Cleared before upload starts, so a failed upload does not leave the files queued. The
        // user has to attach them again.
        PendingAttachments.Clear();
        RaiseAttachmentState();

        // Runs in its own busy period. A following RefineAsync starts a new one with a fresh stop
        // token.
        var parsed = await UploadAndParseAsync(toUpload);

        // The refine runs only if the parse loaded a template and the input box still holds text.
        // The photo instruction set by PickTemplatePhotoAsync takes this path.
        if (parsed && !string.IsNullOrWhiteSpace(InputText))
            await RefineAsync();
    }

    /// <summary>
    /// 把一批附件作为一次（合并）解析来提交：第一个文件创建规范、AddFile 追加其余文件、Parse 一次。
    /// 解析完成后规范由 <see cref="ParseAndApplyCoreAsync"/> 删除。
    /// </summary>
    private async Task<bool> UploadAndParseAsync(IReadOnlyList<AssistantAttachment> attachments)
    {
        var specService = SpecService;
        if (specService == null)
        {
            StatusText = Loc.T("Msg:AiBackendUnavailableNotSignedIn");
            AddMessage(false, Loc.T("Msg:AiBackendUnavailableNotSignedIn"));
            return false;
        }

        // Per-file failures are collected rather than thrown, so one bad file does not abort the
        // whole batch.
        var total = attachments.Count;
        // Stays null until the first successful upload. That upload creates the specification, and
        // later files are appended to it.
        Guid? specificationId = null;
        var okCount = 0;
        var failedNames = new List<string>();

        try
        {
            IsBusy = true;

            for (var i = 0; i < total; i++)
            {
                var attachment = attachments[i];
                // A "[2/3] " prefix appears only for batches larger than one.
                var prefix = total > 1 ? $"[{i + 1}/{total}] " : string.Empty;

                try
                {
                    StatusText = $"{prefix}正在读取附件：{attachment.FileName} …";
                    // A stop during any file's read or upload skips the rest of the batch through
                    // the rethrow below.
                    var payload = await StoppableAsync(PlatformFilePicker.ReadAsync(attachment.File));
                    // A null or empty payload counts as a failure and the loop moves on to the
                    // next file.
                    if (payload == null || payload.Length == 0)
                    {
                        failedNames.Add(attachment.FileName);
                        AddMessage(false, $"附件「{attachment.FileName}」读取失败（浏览器侧拿不到内容）。可以改用 📎 重新选择。");
                        continue;
                    }

                    StatusText = $"{prefix}上传中：{attachment.FileName} …";
                    AddMessage(false, $"上传需求文档：{attachment.FileName}（{attachment.SizeText}）");

                    // The stream is disposed at the end of each loop pass, after the upload call
                    // has finished.
                    using var stream = new MemoryStream(payload);
                    var content = new RemoteStreamContent(stream, attachment.FileName, null, stream.CanSeek ? stream.Length : null);

                    LabelSpecificationDto spec;
                    // If the first file fails, the next successful one creates the specification
                    // instead, because only a successful upload sets the id.
                    if (specificationId == null)
                    {
                        spec = await StoppableAsync(specService.UploadAsync(content));
                    }
                    else
                    {
                        spec = await StoppableAsync(specService.AddFileAsync(specificationId.Value, content));
                    }

                    specificationId = spec.Id;
                    okCount++;
                }
                catch (OperationCanceledException) when (IsStopRequested)
                {
                    // A stop request must escape the per-file catch so the outer handler can
                    // report it and end the batch.
                    throw;
                }
                catch (Exception ex)
                {
                    failedNames.Add(attachment.FileName);
                    AddMessage(false, $"附件「{attachment.FileName}」上传失败：{Describe(ex)}");
                }
            }

            // Every file failed, so there is nothing to parse.
            if (specificationId == null)
            {
                StatusText = $"上传失败：{total} 个附件都没能传上去。";
                return false;
            }

            // A partial failure is reported, but parsing still goes ahead with the files that were
            // uploaded.
            if (failedNames.Count > 0)
            {
                StatusText = total > 1
                    ? $"上传完成（{okCount}/{total} 个），失败的：{string.Join("、", failedNames)}。"
                    : $"上传失败：{failedNames[0]}";
                AddMessage(false, $"有 {failedNames.Count} 个附件没能上传：{string.Join("、", failedNames)}。其余已合并解析。");
            }

            // True only when the parse succeeded and its template was loaded.
            // ParseAndApplyCoreAsync reports its own failures without throwing.
            return await ParseAndApplyCoreAsync(specificationId.Value, busyText: total > 1 ? $"已上传 {okCount} 个文件，正在合并解析…" : null);
        }
        catch (OperationCanceledException) when (IsStopRequested)
        {
            StatusText = Loc.T("Msg:AiStoppedWaitingParse");
            AddMessage(false, StatusText);
            return false;
        }
        catch (Exception ex)
        {
            StatusText = $"上传失败：{Describe(ex)}";
            AddMessage(false, $"上传失败：{Describe(ex)}");
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>解析一个已上传的规范并把结果载入设计器（也供手动重试用）。</summary>
    [RelayCommand]
    public async Task ParseAndApplyAsync(Guid id)
    {
        // Sets IsBusy here because the core method leaves busy handling to its caller.
        try
        {
            IsBusy = true;
            await ParseAndApplyCoreAsync(id);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// 解析 + 载入设计器 + 删除规范。
    /// IsBusy 由调用方包裹（上传后要在同一次忙碌里继续解析）；这里只发进度通知。
    ///
    /// 规范不留：成败都删；只有用户中断时保留。
    /// 模板只作为本次编辑会话的工作副本留在设计器里。
    /// </summary>
    private async Task<bool> ParseAndApplyCoreAsync(Guid id, string? busyText = null)
    {
        var specService = SpecService;
        if (specService == null)
        {
            StatusText = Loc.T("Msg:AiBackendUnavailableNotSignedIn");
            return false;
        }

        try
        {
            // With no workspace selected, Guid.Empty is passed to the parse.
            var workspaceId = SelectedWorkspace?.Id ?? Guid.Empty;
            StatusText = busyText ?? Loc.T("Msg:AiParsingMayTakeSeconds");

            // Returns once the specification is parsed or has failed. Throws TimeoutException
            // after ParseWaitTimeout and OperationCanceledException on Stop.
            var parsed = await ParseAndWaitAsync(specService, id, workspaceId);

            // The status is compared as the exact string "Failed", matching the checks in
            // ParseAndWaitAsync.
            if (parsed.ParseStatus == "Failed")
            {
                // 平台把解析失败的原因放在 ErrorMessage 里，原样显示。
                var reason = string.IsNullOrWhiteSpace(parsed.ErrorMessage) ? "（后端没有给出原因）" : parsed.ErrorMessage;
                StatusText = $"解析失败：{reason}";
                AddMessage(false, StatusText);
                await DiscardSpecificationAsync(specService, id);
                return false;
            }

            // Fetched separately after the parse ends. An empty or blank result is reported as
            // having no designer project.
            var ldprojJson = await StoppableAsync(specService.GetLdprojJsonAsync(id));
            if (string.IsNullOrWhiteSpace(ldprojJson))
            {
                StatusText = Loc.T("Msg:AiParseNoDesignerProject");
                await DiscardSpecificationAsync(specService, id);
                return false;
            }

            // With no host callback, nothing is loaded, yet success is still reported and the
            // specification is deleted.
            ApplyLdproj?.Invoke(ldprojJson, "AI 解析结果已载入：" + parsed.Name);
            // The merge note appears only when the platform reports more than one file.
            var fileNote = parsed.FileCount > 1 ? $"{parsed.FileCount} 个文件合并解析" : null;
            AddMessage(false, fileNote == null
                ? "已解析并载入设计器（" + parsed.Name + "）。"
                : $"已解析并载入设计器（{parsed.Name}，{fileNote}）。");

            // A successful parse can still carry an ErrorMessage. It is shown as a hint instead of
            // a failure.
            if (!string.IsNullOrWhiteSpace(parsed.ErrorMessage))
                AddMessage(false, "解析提示：" + parsed.ErrorMessage);

            StatusText = Loc.T("Msg:AiAppliedToDesigner");
            // The template now lives only in the designer, so the specification is deleted on
            // success as well as on failure.
            await DiscardSpecificationAsync(specService, id);
            return true;
        }
        catch (OperationCanceledException) when (IsStopRequested)
        {
            // On Stop, the specification is kept so ParseAndApplyAsync can retry it by id without
            // uploading again.
            StatusText = Loc.T("Msg:AiStoppedWaitingParse");
            AddMessage(false, StatusText);
            // 规范保留（重试时直接复用，不用重传文件）。
            return false;
        }
        catch (Exception ex)
        {
            StatusText = $"解析失败：{Describe(ex)}";
            AddMessage(false, $"解析失败：{Describe(ex)}");
            await DiscardSpecificationAsync(specService, id);
            return false;
        }
    }

    /// <summary>删除规范；失败静默（别因为清理问题打断主流程）。</summary>
    private async Task DiscardSpecificationAsync(ILabelSpecificationAppService specService, Guid id)
    {
        // Deletion errors are swallowed so cleanup never changes the result the user sees.
        try
        {
            await specService.DeleteAsync(id);
        }
        catch (Exception)
        {
            // 删不掉也不该影响用户拿到已载入的模板；平台列表里留一条便于排查。
        }
    }

    /// <summary>
    /// 发起解析并轮询直到完成。
    /// Parse 调用本身可能在解析完成前返回，所以这里同时按 <see cref="ParsePollInterval"/> 轮询规范状态，
    /// 总体不超过 <see cref="ParseWaitTimeout"/>。
    /// </summary>
    private async Task<LabelSpecificationDto> ParseAndWaitAsync(
        ILabelSpecificationAppService specService,
        Guid id,
        Guid workspaceId)
    {
        // Started once. Its task is checked on each pass alongside status polling, because the
        // call may return before parsing is done.
        var parseTask = specService.ParseAsync(id, workspaceId);
        // The deadline uses UTC so local clock changes do not shorten or extend the wait.
        var deadline = DateTime.UtcNow + ParseWaitTimeout;
        try
        {
            while (true)
            {
                // Stop is checked at the top of each pass. After a stop during the delay, the loop
                // exits within one ParsePollInterval.
                if (IsStopRequested) throw new OperationCanceledException();

                // A successful parse result ends the loop only if it is parsed or failed.
                // Otherwise polling continues.
                if (parseTask.IsCompleted)
                {
                    if (parseTask.IsCompletedSuccessfully)
                    {
                        var done = parseTask.Result;
                        if (done.IsParsed || done.ParseStatus == "Failed") return done;
                    }
                    else
                    {
                        var ex = parseTask.Exception?.GetBaseException();
                        // Cancellation or timeout faults of the parse call are ignored and polling
                        // decides the outcome. Any other fault is rethrown as its base exception.
                        if (ex != null && ex is not (OperationCanceledException or TimeoutException))
                            throw ex;
                    }
                }

                // The deadline is checked before each delay. With defaults of 10 minutes and 3
                // seconds, that allows about 200 polls.
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException(
                        $"等待解析结果超过 {ParseWaitTimeout.TotalMinutes:0.#} 分钟（后端可能仍在解析，稍后可刷新列表查看）");

                await Task.Delay(ParsePollInterval);

                LabelSpecificationDto current;
                try
                {
                    // Each poll is bounded by FetchTimeout and abandonable by Stop.
                    current = await StoppableAsync(WithTimeoutAsync(specService.GetAsync(id), "读取解析进度"));
                }
                catch (OperationCanceledException) when (IsStopRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    continue; // 单次轮询失败不致命，继续
                }

                // The progress text changes only while the platform reports the "Parsing" status.
                if (current.ParseStatus == "Parsing")
                    StatusText = "解析中…（AI 正在识别版面，最长约 10 分钟）";

                // Same end condition as for the parse task's own result.
                if (current.IsParsed || current.ParseStatus == "Failed") return current;
            }
        }
        finally
        {
            // 超时/出错后 Parse 可能随后才抛出 —— 挂一个续接吞掉它，避免未观察异常。
            _ = parseTask.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    // ---- 自由对话 -----------------------------------------------------------
    //
    // 把话送模型，拿一段文字回来，不碰画布。

    /// <summary>发送：走模型对话，把回复追加进历史。</summary>
    public async Task SendAsync()
    {
        // Null or whitespace-only input does nothing, and no message or status is posted.
        var text = InputText?.Trim();
        if (string.IsNullOrEmpty(text)) return;

        var aiService = AssistantService;
        if (aiService == null)
        {
            StatusText = Loc.T("Msg:AiBackendUnavailableNotSignedIn");
            return;
        }

        // The input is cleared and echoed only after the service is confirmed, so the text is not
        // lost when the backend is unavailable.
        InputText = string.Empty;
        AddMessage(true, text);

        try
        {
            IsBusy = true;
            StatusText = Loc.T("Msg:AiThinking");

            // The user turn is added before the call and stays in history even if the call fails
            // or is stopped.
            _history.Add(new AssistantChatMessageDto { Role = "user", Content = text });
            // The full history is sent as a copy, together with the current canvas JSON, which may
            // be null.
            var reply = await StoppableAsync(aiService.ChatAsync(new AssistantChatInput
            {
                WorkspaceId = SelectedWorkspace?.Id ?? Guid.Empty,
                Messages = _history.ToList(),
                LdprojJson = CaptureLdproj?.Invoke(),
            }));

            // An empty reply is replaced with a localized placeholder, and that placeholder is
            // what enters the history.
            var answer = string.IsNullOrWhiteSpace(reply.Text) ? Loc.T("Msg:AiModelReturnedNothing") : reply.Text;
            _history.Add(new AssistantChatMessageDto { Role = "assistant", Content = answer });
            AddMessage(false, answer);
            StatusText = Loc.T("Msg:AiReady");
        }
        catch (OperationCanceledException) when (IsStopRequested)
        {
            StatusText = Loc.T("Msg:AiStoppedWaiting");
            AddMessage(false, StatusText);
        }
        catch (Exception ex)
        {
            StatusText = $"对话失败：{Describe(ex)}";
            AddMessage(false, $"对话失败：{Describe(ex)}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// 微调：把当前模板 + 文字指令发给平台，**返回改完的 .ldproj**。
    /// 请求里只带当前模板、指令和选区，不带聊天历史。
    /// </summary>
    [RelayCommand]
    public async Task RefineAsync()
    {
        // Unlike SendAsync, empty input is answered with a hint telling the user to type an
        // instruction.
        var text = InputText?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            StatusText = Loc.T("Msg:AiEnterInstructionExample");
            AddMessage(false, Loc.T("Msg:AiEnterInstructionFirst"));
            return;
        }

        var refineService = AssistantService;
        if (refineService == null)
        {
            StatusText = Loc.T("Msg:AiBackendUnavailableNotSignedIn");
            AddMessage(false, Loc.T("Msg:AiBackendUnavailableNotSignedIn"));
            return;
        }

        // 画布上没有模板就没什么可改的 —— 改走自由对话。
        var previousLdproj = CaptureLdproj?.Invoke();
        // A blank or null capture, including a missing CaptureLdproj delegate, turns the request
        // into a free chat with the same input text.
        if (string.IsNullOrWhiteSpace(previousLdproj))
        {
            StatusText = Loc.T("Msg:AiNoDocumentOnCanvas");
            await SendAsync();
            return;
        }

        // The input is cleared only after both the service and the canvas checks pass.
        InputText = string.Empty;
        AddMessage(true, text);

        try
        {
            IsBusy = true;
            StatusText = Loc.T("Msg:AiAdjustingTemplate");

            // 选区跟着每一轮微调走（不进对话历史）。
            var sel = CaptureSelection?.Invoke();
            // Each request carries only the current template, the instruction and the selection.
            // The chat history is not sent.
            var result = await StoppableAsync(refineService.RefineAsync(new LabelTemplateRefineRequest
            {
                WorkspaceId = SelectedWorkspace?.Id ?? Guid.Empty,
                LdprojJson = previousLdproj,
                Instruction = text,
                SelectedTemplateIndex = sel?.templateIndex,
                SelectedElementIndex = sel?.elementIndex,
                ActiveTemplateIndex = CaptureActiveTemplate?.Invoke(),
            }));

            // An empty template in the result means nothing usable came back. The template is left
            // as it was.
            if (string.IsNullOrWhiteSpace(result.LdprojJson))
            {
                AddMessage(false, "模型没有返回可用的修改：" + result.Summary);
                StatusText = Loc.T("Msg:AiRefineNoEffect");
                return;
            }

            // 一处都没落下：模板原样，不载入、不挂撤销按钮。
            if (result.AppliedCount <= 0)
            {
                // No changes landed, so the summary and any warnings are shown, and nothing is
                // loaded or made undoable.
                var none = string.IsNullOrWhiteSpace(result.Summary) ? Loc.T("Msg:AiNoChangesMade") : result.Summary;
                if (result.Warnings is { Count: > 0 })
                    none += Environment.NewLine + "⚠ " + string.Join(Environment.NewLine + "⚠ ", result.Warnings);
                // Only the assistant turn is recorded here; the user's instruction is not added to
                // history in this case.
                _history.Add(new AssistantChatMessageDto { Role = "assistant", Content = none });
                AddMessage(false, none);
                StatusText = Loc.T("Msg:AiReplyTemplateUnchanged");
                return;
            }

            // Applied before the undo depth is read below, so the recorded depth already includes
            // this change.
            ApplyLdproj?.Invoke(result.LdprojJson, "AI 微调已应用");

            // The summary goes into history and the chat text. The detail lists each applied
            // change with "•" and each warning with "⚠".
            var summary = string.IsNullOrWhiteSpace(result.Summary)
                ? $"已应用 {result.AppliedCount} 处修改。"
                : result.Summary;
            var detail = $"已应用 {result.AppliedCount} 处修改：";
            if (result.Applied is { Count: > 0 })
                detail += Environment.NewLine + "• " + string.Join(Environment.NewLine + "• ", result.Applied);
            if (result.Warnings is { Count: > 0 })
                detail += Environment.NewLine + "⚠ " + string.Join(Environment.NewLine + "⚠ ", result.Warnings);

            // User and assistant turns are added together, so later chats see the refine as a
            // complete exchange.
            _history.Add(new AssistantChatMessageDto { Role = "user", Content = text });
            _history.Add(new AssistantChatMessageDto { Role = "assistant", Content = summary });
            // A depth of 0, for example when no UndoDepthProvider is set, yields a message without
            // undo or redo buttons.
            AddMessage(false, summary, detail, undoDepth: UndoDepthProvider?.Invoke() ?? 0);
            StatusText = $"微调完成：应用 {result.AppliedCount} 处修改。";
        }
        catch (OperationCanceledException) when (IsStopRequested)
        {
            StatusText = Loc.T("Msg:AiStoppedWaiting");
            AddMessage(false, StatusText);
        }
        catch (Exception ex)
        {
            StatusText = $"微调失败：{Describe(ex)}";
            AddMessage(false, $"微调失败：{Describe(ex)}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ClearChat()
    {
        // Clears both the model history and the visible messages. Pending attachments and the
        // template are left alone.
        _history.Clear();
        Messages.Clear();
        StatusText = Loc.T("Msg:AiSessionCleared");
    }

    /// <summary>
    /// Only assistant messages with a positive undo depth get undo and redo commands, and each
    /// command is bound to its own message.
    /// </summary>
    private void AddMessage(bool isUser, string text, string? detail = null, int undoDepth = 0)
    {
        var msg = new AssistantMessage { IsUser = isUser, Text = text, Detail = detail, UndoDepth = undoDepth };
        if (!isUser && undoDepth > 0)
        {
            msg.UndoCommand = new RelayCommand(() => UndoAppliedStep(msg));
            msg.RedoCommand = new RelayCommand(() => RedoAppliedStep(msg));
        }

        Messages.Add(msg);
    }

    /// <summary>撤销这次微调及之后的全部编辑。步数按当前撤销深度与记录的深度之差计算。</summary>
    private void UndoAppliedStep(AssistantMessage msg)
    {
        var current = UndoDepthProvider?.Invoke() ?? 0;
        // Undoes back to just before this refine. For example, a recorded depth of 5 with a
        // current depth of 7 gives 7 − 5 + 1 = 3 steps, which covers this refine plus the two
        // edits after it.
        var steps = current - msg.UndoDepth + 1;
        // Zero or fewer steps means the depth has already dropped below this message's point.
        if (steps <= 0) { StatusText = Loc.T("Msg:AiChangeAlreadyUndone"); return; }
        // Only a true result from the host marks the message as undone. A null provider counts as
        // failure.
        if (UndoStepsProvider?.Invoke(steps) != true) { StatusText = Loc.T("Msg:AiUndoFailedNoStep"); return; }
        msg.IsUndone = true;
        StatusText = steps > 1
            ? $"已撤销这次微调（连同其后的 {steps - 1} 步编辑）。"
            : "已撤销这次微调。";
    }

    /// <summary>重做一步。</summary>
    private void RedoAppliedStep(AssistantMessage msg)
    {
        // Always redoes a single step, no matter how many steps the matching undo reverted.
        if (RedoStepsProvider?.Invoke(1) != true) { StatusText = Loc.T("Msg:AiRedoFailedNoStep"); return; }
        msg.IsUndone = false;
        StatusText = Loc.T("Msg:AiRefineRedone");
    }

    /// <summary>
    /// All user-facing error text goes through this one formatter.
    /// </summary>
    private static string Describe(Exception ex) => UserFacingError.Describe(ex, null);

    /// <summary>待发送的附件。</summary>
    public sealed record AssistantAttachment(string FileName, PickedFile File)
    {
        /// <summary>
        /// Display joins the file name with SizeText. It is used for single-attachment status and
        /// summary text.
        /// </summary>
        public string SizeText => File.SizeText;

        public string Display => FileName + "（" + SizeText + "）";
    }
}
