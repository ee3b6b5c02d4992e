/*
 * Code-behind for a view of cloud labels and folders that loads data through its view model, pages
 * in more labels as the scroll nears the bottom, and runs its own pointer-based drag and drop.
 * Tunnel-routed pointer handlers see each press, move and release before child controls do. A
 * press selects the card, can detect a double tap, and arms a drag. A move past a small threshold,
 * or a touch long press, starts the drag and shows a floating ghost. Hit-testing during the move
 * picks a folder, sort or breadcrumb target, and the release turns the recorded target into a move
 * call on the view model.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.GestureRecognizers;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelreLia.ViewModels;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Hosting;
using BelreLia.Models;
using BelreLia.Services.Auth;
using Material.Icons;
using Material.Icons.Avalonia;

namespace BelreLia.Views
{
    public partial class MyLabelsView : UserControl
    {
        /// <summary>
        /// Guards the first refresh so the fallback timer and explicit starts do not both trigger
        /// it; once set it stays true.
        /// </summary>
        private bool _initialLoadStarted;

        /// <summary>
        /// Distance in pixels from the bottom of the scroll extent inside which more labels are
        /// requested.
        /// </summary>
        private const double LoadMoreThreshold = 480;
        /// <summary>
        /// Debounce interval: the load-more timer restarts on every qualifying scroll event, so
        /// loading waits for this much quiet time.
        /// </summary>
        private const int LoadMoreIdleDelayMs = 160;
        /// <summary>
        /// Created lazily on the first near-bottom scroll event and reused afterwards.
        /// </summary>
        private DispatcherTimer? _loadMoreTimer;
        /// <summary>
        /// Scroll viewer recorded by the last near-bottom scroll event; the timer tick reads its
        /// offsets again before each page.
        /// </summary>
        private ScrollViewer? _loadMoreHost;

        // 拖拽状态
        private CloudLabelItem? _dragItem;
        /// <summary>
        /// Folder being dragged; at most one of this and the label drag item is set for a mouse
        /// drag.
        /// </summary>
        private CloudFolderItem? _dragFolder;
        /// <summary>
        /// Folder card under the pointer whose IsDropTarget flag is currently on; changed only
        /// through SetDragTarget so the old highlight is cleared.
        /// </summary>
        private CloudFolderItem? _dragTarget;
        /// <summary>
        /// True while the pointer is over the breadcrumb bar and no folder or sort target is hit;
        /// mirrored into the view model's IsCrumbDropTarget.
        /// </summary>
        private bool _dragOverCrumb;
        /// <summary>
        /// Folder that the dragged folder would be placed before; its IsSortTarget flag is on while
        /// set.
        /// </summary>
        private CloudFolderItem? _sortBefore;
        private Point _dragOrigin;
        /// <summary>
        /// Set on press over a draggable card; the drag only begins once the pointer moves far
        /// enough.
        /// </summary>
        private bool _dragArmed;
        /// <summary>
        /// True from BeginDrag until EndDrag; the release handler acts only when this was true.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Marks a drag started by long press, which changes the ghost offset and lets the move
        /// handler consume pointer events.
        /// </summary>
        private bool _dragByTouch;

        // 触屏拖拽（长按后移动）
        private bool _touchPending;
        /// <summary>
        /// Label pressed by touch and waiting for the long-press timer; cleared by CancelTouchDrag.
        /// </summary>
        private CloudLabelItem? _touchItem;
        private Point _touchOrigin;
        /// <summary>
        /// A new timer is created for each touch press and dropped on cancel, so a stale tick
        /// cannot start a drag.
        /// </summary>
        private DispatcherTimer? _longPressTimer;

        // 双击打开 / 双击进入文件夹
        private const int DoubleTapIntervalMs = 500;
        /// <summary>
        /// Maximum offset in pixels on each axis between two taps that still count as a double tap.
        /// </summary>
        private const double DoubleTapSlop = 40;
        /// <summary>
        /// Item of the previous tap; reset to null after a double tap fires or a drag begins, so a
        /// third tap starts a new pair.
        /// </summary>
        private object? _lastTapItem;
        private Point _lastTapPos;
        private long _lastTapTime;

        /// <summary>
        /// Scroll recognizer removed from the content scroll viewer during a touch drag; non-null
        /// means it must be added back.
        /// </summary>
        private ScrollGestureRecognizer? _suspendedScrollGesture;


        /// <summary>
        /// When true, the Loaded handler does not refresh directly and only schedules the fallback
        /// load.
        /// </summary>
        private bool _embedded;
        private bool _breadcrumbHooked;

        public MyLabelsView()
        {
            InitializeComponent();
            if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
                Classes.Add("mobile");
            DataContext = new MyLabelsViewModel();
            SizeChanged += (_, e) => Vm?.SetHostWidth(e.NewSize.Width);
            // Registered on the tunnel route with no handledEventsToo, so these run before buttons
            // and cards see the press.
            AddHandler(PointerPressedEvent, OnDragPressed, RoutingStrategies.Tunnel);
            AddHandler(PointerMovedEvent, OnDragMoved, RoutingStrategies.Tunnel);
            AddHandler(PointerReleasedEvent, OnDragReleased, RoutingStrategies.Tunnel);
            AddHandler(PointerCaptureLostEvent, OnDragCaptureLost, RoutingStrategies.Tunnel);

            // Width is pushed again here because SizeChanged may not have fired before the view is
            // loaded.
            Loaded += (_, _) =>
            {
                Vm?.SetHostWidth(Bounds.Width);
                UpdateUserName();
                // 嵌入时由外层壳显式驱动加载
                if (!_embedded)
                    Vm?.RefreshAsync();
                else
                    _ = FallbackInitialLoadAsync();
            };
        }

        /// <summary>
        /// If nothing starts the load within 1.5 seconds, this starts it; StartInitialLoad's flag
        /// check makes a late call harmless.
        /// </summary>
        private async Task FallbackInitialLoadAsync()
        {
            if (_initialLoadStarted) return;
            // The flag is checked again inside StartInitialLoad after this wait, since a start may
            // have happened meanwhile.
            await Task.Delay(1500);
            StartInitialLoad();
        }

        /// <summary>启动首次加载（先 UI 完整显示）。</summary>
        public void StartInitialLoad()
        {
            // Makes repeated calls no-ops, so only the first of the fallback and the explicit
            // start refreshes.
            if (_initialLoadStarted) return;
            _initialLoadStarted = true;
            Vm?.RefreshAsync();
        }

        /// <summary>每次打开「我的标签」时重新拉取标签与计数。</summary>
        public void RefreshForOpen()
        {
            // Sets the flag without checking it, so this always refreshes and also stops a pending
            // fallback from refreshing again.
            _initialLoadStarted = true;
            Vm?.RefreshAsync();
        }

        /// <summary>
        /// Null whenever DataContext has been replaced by something other than this view model;
        /// callers use ?. for that reason.
        /// </summary>
        private MyLabelsViewModel? Vm => DataContext as MyLabelsViewModel;

        public MyLabelsViewModel? Labels => Vm;

        private void UpdateUserName()
        {
            var label = this.FindControl<TextBlock>("UserNameText");
            if (label is null) return;
            var auth = ServiceLocator.TryGetService<IAuthService>();
            var name = auth?.UserName;
            // Shows an empty string when the auth service is missing or has no user name.
            label.Text = string.IsNullOrEmpty(name) ? "" : $"当前用户：{name}";
        }

        private void OnContentAreaSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Vm?.SetContentWidth(e.NewSize.Width);
        }

        private void OnLabelsScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            if (sender is not ScrollViewer sv) return;
            var vm = Vm;
            if (vm is null || !vm.HasMoreLabels) return;
            // Example: offset 1000, viewport 600, extent 2000 gives 1600, which is not below 2000
            // minus 480 = 1520, so loading is scheduled.
            if (sv.Offset.Y + sv.Viewport.Height < sv.Extent.Height - LoadMoreThreshold)
                return;
            // Stop then Start restarts the countdown, so continuous scrolling keeps pushing the
            // load back until scrolling pauses.
            _loadMoreHost = sv;
            _loadMoreTimer ??= new DispatcherTimer(
                TimeSpan.FromMilliseconds(LoadMoreIdleDelayMs),
                DispatcherPriority.Background,
                async (_, _) => await LoadMoreTickAsync());
            _loadMoreTimer.Stop();
            _loadMoreTimer.Start();
        }

        private async Task LoadMoreTickAsync()
        {
            _loadMoreTimer?.Stop();
            var vm = Vm;
            var sv = _loadMoreHost;
            if (vm is null || sv is null) return;

            // At most three pages per tick, each only while the view is still within the threshold
            // of the bottom and the view model reports more labels.
            for (var pages = 0; pages < 3 && vm.HasMoreLabels; pages++)
            {
                if (sv.Offset.Y + sv.Viewport.Height < sv.Extent.Height - LoadMoreThreshold)
                    break;
                // A false result from LoadMoreAsync ends the loop without trying further pages.
                if (!await vm.LoadMoreAsync()) break;
                // Yields at Loaded priority so layout can update Extent for the new items before
                // the distance check runs again.
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            }
        }

        private static CloudLabelItem? ItemOf(object? sender)
            => (sender as Control)?.DataContext as CloudLabelItem;

        private void OnNavItemClick(object? sender, RoutedEventArgs e)
        {
            Vm?.GoToRoot();
        }

        private void OnFolderOpenClick(object? sender, RoutedEventArgs e)
        {
            if (FolderOf(sender) is { } f)
                Vm?.SelectFolder(f);
        }

        private static CloudFolderItem? FolderOf(object? sender)
            => (sender as Control)?.DataContext as CloudFolderItem;

        private void OnCardMoreClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            btn.Flyout?.ShowAt(btn);
        }

        // ---------------- 拖拽：PointerPressed / Moved / Released ----------------

        private void OnDragPressed(object? sender, PointerPressedEventArgs e)
        {
            // Runs on every press, before the early returns below, so a click anywhere can finish
            // an open rename and select the card under it.
            CommitPendingRename(e.Source);
            Vm?.SelectCard(CardOf(e.Source));

            // 粘滞拖拽：上次拖拽未自然结束（部分 Android 设备的指针事件丢失），
            // 新的按下表示上次已经结束，先清理残留
            if (_dragArmed || _dragging)
                EndDrag();
            // Any pending long press is dropped so only the newest touch can start a drag.
            CancelTouchDrag();

            // 在按钮 / TextBox 上按下不参与拖拽
            if (IsInteractiveSource(e.Source)) return;

            // Position relative to this view; the double tap, drag and ghost code all use this
            // coordinate space.
            var pos = e.GetPosition(this);

            // 非触屏：只有左键按下才算拖拽意图
            if (e.Pointer.Type != PointerType.Touch &&
                !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            // 双击打开：整张卡片都算点击区域
            var tapItem = TapItemOf(e.Source);
            // Both the card and the list row classes count for double tap, while dragging below
            // uses only the card class.
            if (tapItem is not null)
            {
                // Example: second tap 300 ms later and 20 px to the right of the first on the same
                // item opens it; 600 ms or 50 px apart just records a new first tap.
                if (tapItem == _lastTapItem &&
                    Stopwatch.GetElapsedTime(_lastTapTime).TotalMilliseconds <= DoubleTapIntervalMs &&
                    Math.Abs(pos.X - _lastTapPos.X) <= DoubleTapSlop &&
                    Math.Abs(pos.Y - _lastTapPos.Y) <= DoubleTapSlop)
                {
                    _lastTapItem = null;
                    if (tapItem is CloudLabelItem label) Vm?.OpenAsync(label);
                    else if (tapItem is CloudFolderItem dblFolder) Vm?.SelectFolder(dblFolder);
                    return;
                }
                // Stopwatch timestamps are monotonic, so wall-clock changes cannot break the
                // interval check.
                _lastTapItem = tapItem;
                _lastTapTime = Stopwatch.GetTimestamp();
                _lastTapPos = pos;
            }
            else
            {
                _lastTapItem = null;
            }

            // 文件夹卡片：只支持拖拽改层级，绝不拖移动标签
            if (FolderCardOf(e.Source) is { } folder)
            {
                if (e.Pointer.Type == PointerType.Mouse &&
                    !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                    return;
                // Folder drags arm immediately on press for both mouse and touch; there is no
                // long-press step for folders.
                _dragFolder = folder;
                _dragOrigin = e.GetPosition(this);
                _dragArmed = true;
                return;
            }

            // 标签卡片
            if (LabelCardOf(e.Source) is not { } item) return;

            // Touch on a label card waits for a 420 ms hold before dragging, so quick taps and
            // swipes still scroll or tap normally.
            if (e.Pointer.Type == PointerType.Touch)
            {
                // 长按后移动才进入拖拽（避免与卡片点按打开冲突）
                _touchItem = item;
                _touchOrigin = e.GetPosition(this);
                _touchPending = true;
                // The tick handler checks _touchPending again because a move or release may have
                // cancelled the press just before it fires.
                _longPressTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(420)
                };
                _longPressTimer.Tick += (_, _) =>
                {
                    _longPressTimer?.Stop();
                    if (_touchPending && _touchItem is not null)
                    {
                        _touchPending = false;
                        _dragItem = _touchItem;
                        BeginDrag(_touchItem, _touchOrigin, byTouch: true);
                    }
                };
                _longPressTimer.Start();
                return;
            }

            // The earlier left-button check is skipped for touch, but touch has returned by this
            // point, so this applies to other pointer types.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

            _dragItem = item;
            _dragOrigin = e.GetPosition(this);
            _dragArmed = true;
        }

        private void OnDragMoved(object? sender, PointerEventArgs e)
        {
            // While a long press is pending, moving more than 10 px on either axis is read as a
            // scroll and cancels the drag.
            if (_touchPending)
            {
                var p = e.GetPosition(this);
                if (Math.Abs(p.X - _touchOrigin.X) > 10 || Math.Abs(p.Y - _touchOrigin.Y) > 10)
                    CancelTouchDrag();
                return;
            }

            // Moves with nothing armed or dragging pass through untouched, leaving normal
            // scrolling alone.
            if (!_dragArmed && !_dragging) return;
            // Armed or dragging state with no item is inconsistent, so everything is reset.
            if (_dragItem is null && _dragFolder is null)
            {
                EndDrag();
                return;
            }

            var pos = e.GetPosition(this);
            if (!_dragging)
            {
                // A mouse or folder drag starts only after more than 8 px on some axis; smaller
                // jitter keeps it a click.
                if (Math.Abs(pos.X - _dragOrigin.X) < 8 && Math.Abs(pos.Y - _dragOrigin.Y) < 8)
                    return;
                // Label item takes precedence; the folder is used only when no label is being
                // dragged.
                BeginDrag((object?)_dragItem ?? _dragFolder!, pos, byTouch: false);
            }
            else if (_dragByTouch)
            {
                // 拖拽中由我们接管事件，防止外层滚动容器(ScrollViewer)兀自滚动
                e.Handled = true;
            }

            // Runs on every move of an active drag, including the one that just started it, so the
            // ghost and highlights follow the pointer.
            MoveDragGhost(pos);
            UpdateDropTarget(e);
        }

        private void OnDragReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_touchPending)
            {
                CancelTouchDrag();
                return;
            }

            // Drag state is copied into locals first because EndDrag clears every field used
            // below.
            var item = _dragItem;
            var folder = _dragFolder;
            var target = _dragTarget;
            var sortTarget = _sortBefore;
            var crumbTarget = _dragOverCrumb;
            var wasDragging = _dragging;

            // Cleanup happens before the view model calls so highlights and the ghost disappear
            // even if a move call is slow.
            EndDrag();

            // A press and release without enough movement was a click, not a drop.
            if (!wasDragging) return;

            if (item is not null)
            {
                // A folder target wins over the breadcrumb, matching UpdateDropTarget which only
                // lights the breadcrumb without a folder target.
                if (target is not null)
                {
                    Vm?.MoveToFolderAsync(item, target.Id, target.Name);
                    return;
                }
                // Dropping a label on the breadcrumb moves it to no folder, named as
                // uncategorized.
                if (crumbTarget)
                {
                    Vm?.MoveToFolderAsync(item, null, "未分类");
                }
            }
            else if (folder is not null)
            {
                // 拖到某文件夹卡片左侧窄条 → 排到该文件夹之前（同目标列表）
                if (sortTarget is not null)
                {
                    Vm?.MoveFolderAsync(folder, sortTarget.ParentId, sortTarget.Id);
                    return;
                }
                if (target is not null)
                {
                    // 拖到文件夹卡片中央 → 放进该文件夹（防环在 VM 校验）
                    Vm?.MoveFolderAsync(folder, target.Id, null);
                    return;
                }
                if (crumbTarget)
                {
                    Vm?.MoveFolderAsync(folder, null, null); // 移到根目录
                }
            }
        }

        private void OnDragCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            EndDrag();
        }

        // ---------------- 工具 ----------------

        private void BeginDrag(object item, Point pos, bool byTouch)
        {
            // Clearing the last tap stops the release of a drag from pairing with the next press
            // as a double tap.
            _lastTapItem = null; // 开始拖拽后不再判定双击
            _dragging = true;
            _dragByTouch = byTouch;
            // 触屏拖拽期间挂起滚动手势，
            // 避免父滚动容器识别滑动而把指针抢走
            if (byTouch)
                SuspendScrollGesture();

            DragGhostText.Text = item is CloudFolderItem f ? f.Name :
                                 item is CloudLabelItem l ? l.Name : string.Empty;
            if (item is CloudFolderItem)
            {
                DragGhostIcon.Kind = MaterialIconKind.FolderOutline;
                DragGhostIcon.Foreground = Avalonia.Media.Brush.Parse("#594AE2");
            }
            else
            {
                DragGhostIcon.Kind = MaterialIconKind.TagOutline;
                DragGhostIcon.Foreground = Avalonia.Media.Brush.Parse("#424242");
            }
            DragGhost.IsVisible = true;
            MoveDragGhost(pos);
        }

        private void MoveDragGhost(Point pos)
        {
            // Ghost sits 12 px right of the pointer; the Math.Max on the top value keeps it from
            // going above the canvas.
            Canvas.SetLeft(DragGhost, pos.X + 12);
            // 触屏时手指在幽灵上，需上移以让幽灵在手指上方
            Canvas.SetTop(DragGhost, Math.Max(0, pos.Y + (_dragByTouch ? -48 : -12)));
        }

        /// <summary>
        /// Resets only the long-press state; callers that also need drag state cleared use EndDrag,
        /// which calls this.
        /// </summary>
        private void CancelTouchDrag()
        {
            _longPressTimer?.Stop();
            _longPressTimer = null;
            _touchPending = false;
            _touchItem = null;
        }

        /// <summary>
        /// Safe to call repeatedly; every step is a reset or a setter that returns early when
        /// nothing changes.
        /// </summary>
        private void EndDrag()
        {
            CancelTouchDrag();
            // Puts back a scroll recognizer removed by a touch drag; does nothing when none was
            // removed.
            ResumeScrollGesture();
            _dragArmed = false;
            _dragging = false;
            _dragByTouch = false;
            _dragItem = null;
            _dragFolder = null;

            // Highlights are cleared through the setters so the flags on the folder items are
            // turned off, not just the fields.
            DragGhost.IsVisible = false;

            // 清除高亮
            SetDragTarget(null);
            SetSortTarget(null);
            SetCrumbDrop(false);
        }

        /// <summary>
        /// Keeps at most one folder flagged as sort target by turning off the previous one before
        /// flagging the new one.
        /// </summary>
        private void SetSortTarget(CloudFolderItem? target)
        {
            // Skipping the same reference avoids toggling the flag on every pointer move over the
            // same folder.
            if (ReferenceEquals(_sortBefore, target)) return;
            if (_sortBefore is not null)
                _sortBefore.IsSortTarget = false;
            _sortBefore = target;
            if (target is not null)
                target.IsSortTarget = true;
        }

        /// <summary>拖拽期间移除内容区的滚动手势。</summary>
        private void SuspendScrollGesture()
        {
            // Guard prevents removing a second recognizer while the first is still held, which
            // would lose one.
            if (_suspendedScrollGesture is not null) return;
            foreach (var rec in ContentScroll.GestureRecognizers)
            {
                if (rec is ScrollGestureRecognizer s)
                {
                    _suspendedScrollGesture = s;
                    break;
                }
            }
            if (_suspendedScrollGesture is not null)
                ContentScroll.GestureRecognizers.Remove(_suspendedScrollGesture);
        }

        /// <summary>拖拽结束时把滚动手势重新加回。</summary>
        private void ResumeScrollGesture()
        {
            // The stored recognizer is added back to the end of the list, and the field is cleared
            // so it is re-added only once.
            if (_suspendedScrollGesture is null) return;
            ContentScroll.GestureRecognizers.Add(_suspendedScrollGesture);
            _suspendedScrollGesture = null;
        }

        /// <summary>
        /// Same pattern as SetSortTarget: the previous folder's IsDropTarget is turned off before
        /// the new one is turned on.
        /// </summary>
        private void SetDragTarget(CloudFolderItem? target)
        {
            if (ReferenceEquals(_dragTarget, target)) return;
            if (_dragTarget is not null)
                _dragTarget.IsDropTarget = false;
            _dragTarget = target;
            if (target is not null)
                target.IsDropTarget = true;
        }

        /// <summary>
        /// Only writes the view model when the value changes, avoiding a property update on every
        /// move.
        /// </summary>
        private void SetCrumbDrop(bool value)
        {
            if (_dragOverCrumb == value) return;
            _dragOverCrumb = value;
            if (Vm is not null)
                Vm.IsCrumbDropTarget = value;
        }

        /// <summary>
        /// Decides the drop target each move; the breadcrumb only counts when no folder or sort
        /// target is under the pointer.
        /// </summary>
        private void UpdateDropTarget(PointerEventArgs e)
        {
            bool overCrumb;
            {
                var bounds = CrumbBar.Bounds;
                // Bounds is in the parent's coordinates, so it is moved to the origin to compare
                // with a point taken relative to the bar itself.
                bounds = new Rect(bounds.Size);
                overCrumb = bounds.Contains(e.GetPosition(CrumbBar));
            }

            // 命中测试指针下的控件，沿视觉树向上找到绑定文件夹的控件作为目标
            CloudFolderItem? target = null;
            CloudFolderItem? sortBefore = null;
            {
                var window = TopLevel.GetTopLevel(this);
                if (window is not null)
                {
                    // Hit-testing from the top level finds the deepest control under the pointer;
                    // the loop walks up to the first control bound to a folder other than IsAll.
                    Visual? cur = window.InputHitTest(e.GetPosition(window)) as Visual;
                    while (cur is not null)
                    {
                        if (cur is Control c)
                        {
                            if (c.DataContext is CloudFolderItem folder &&
                                !folder.IsAll)
                            {
                                // 优先判断排序——拖文件夹到其他文件夹左侧窄条表示排到之前
                                if (_dragFolder is not null &&
                                    c.Classes.Contains("cloud-card"))
                                {
                                    // Sorting applies only between different folders with the same
                                    // parent; otherwise the hit folder becomes a plain drop
                                    // target.
                                    if (_dragFolder.Id != folder.Id &&
                                        _dragFolder.ParentId == folder.ParentId)
                                    {
                                        var relativeX = e.GetPosition(c).X;
                                        // Example: on a 300 px wide card, a pointer at x below 99
                                        // px means place before this folder; further right means
                                        // drop into it.
                                        if (relativeX < c.Bounds.Width * 0.33)
                                        {
                                            sortBefore = folder;
                                            break;
                                        }
                                    }
                                }
                                // A dragged label also reaches here, so labels can target any
                                // non-IsAll folder-bound control, not just cards.
                                target = folder;
                                break;
                            }
                        }
                        cur = cur.GetVisualParent();
                    }
                }
            }

            SetDragTarget(target);
            SetSortTarget(sortBefore);
            // Breadcrumb highlight is exclusive with folder and sort targets, matching the order
            // checked on release.
            SetCrumbDrop(overCrumb && target is null && sortBefore is null);
        }

        /// <summary>从事件源沿视觉树向上找到被点按的项（文件夹或标签卡）。</summary>
        private static object? TapItemOf(object? source)
        {
            // Walks from the event source up the visual tree and returns the nearest card or row
            // item, or null at the root.
            var cur = source as Visual;
            while (cur is not null)
            {
                if (cur is Control c &&
                    (c.Classes.Contains("cloud-card") || c.Classes.Contains("list-row")))
                {
                    // Folder items count only when not IsAll and IsFolder; a card bound to another
                    // kind of folder item stops nothing and the walk continues upward.
                    if (c.DataContext is CloudFolderItem fd && !fd.IsAll && fd.IsFolder)
                        return c.DataContext;
                    if (c.DataContext is CloudLabelItem)
                        return c.DataContext;
                }
                cur = cur.GetVisualParent();
            }
            return null;
        }

        /// <summary>
        /// Unlike TapItemOf, only the card class qualifies, so list rows never start a folder drag.
        /// </summary>
        private static CloudFolderItem? FolderCardOf(object? source)
        {
            var cur = source as Visual;
            while (cur is not null)
            {
                if (cur is Control c)
                {
                    if (cur.DataContext is CloudFolderItem folder &&
                        !folder.IsAll && folder.IsFolder &&
                        c.Classes.Contains("cloud-card"))
                        return folder;
                }
                cur = cur.GetVisualParent();
            }
            return null;
        }

        /// <summary>
        /// Label drags likewise start only from elements with the card class, not from list rows.
        /// </summary>
        private static CloudLabelItem? LabelCardOf(object? source)
        {
            var cur = source as Visual;
            while (cur is not null)
            {
                if (cur is Control c)
                {
                    if (cur.DataContext is CloudLabelItem item &&
                        c.Classes.Contains("cloud-card"))
                        return item;
                }
                cur = cur.GetVisualParent();
            }
            return null;
        }

        /// <summary>
        /// Returns the selectable data of the nearest card or row; the press handler passes null to
        /// SelectCard when none is found.
        /// </summary>
        private static ICardSelectable? CardOf(object? source)
        {
            var cur = source as Visual;
            while (cur is not null)
            {
                if (cur is Control c)
                {
                    // 数据上下文实现了 ICardSelectable 的卡片或列表行
                    if (cur.DataContext is ICardSelectable sel &&
                        (c.Classes.Contains("cloud-card") || c.Classes.Contains("list-row")))
                        return sel;
                }
                cur = cur.GetVisualParent();
            }

            return null;
        }

        private void OnFolderRenameClick(object? sender, RoutedEventArgs e)
        {
            if (FolderOf(sender) is not { } folder)
                return;

            // Rename mode is set on the view model first so the text box exists before focus is
            // moved into it.
            Vm?.BeginRenameFolder(folder);
            FocusRenameBox(folder);
        }

        private void OnFolderRenameKeyDown(object? sender, KeyEventArgs e)
        {
            if (sender is not TextBox textBox || FolderOf(sender) is not { } folder)
                return;

            // Enter commits the current text, with null treated as empty; Escape leaves the name
            // unchanged through the view model.
            if (e.Key == Key.Enter)
            {
                Vm!.RenameFolderAsync(folder, textBox.Text ?? "");
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Vm?.CancelRenameFolder(folder);
                e.Handled = true;
            }
        }

        private void OnFolderRenameLostFocus(object? sender, FocusChangedEventArgs e)
        {
            // Only folders still marked IsRenaming are committed on focus loss.
            if (sender is not TextBox textBox ||
                FolderOf(sender) is not { } folder ||
                !folder.IsRenaming)
                return;

            Vm!.RenameFolderAsync(folder, textBox.Text ?? "");
        }

        private async void OnFolderDeleteClick(object? sender, RoutedEventArgs e)
        {
            if (FolderOf(sender) is not { } item || Vm is null)
                return;

            var confirm = new ConfirmDialogControl(
                "删除文件夹",
                $"确定要删除文件夹「{item.Name}」吗？（里面有标签时无法删除）",
                null,
                Loc.T("Ui:Delete"));

            // Without a dialog host the dialog cannot be shown and the delete is treated as
            // cancelled.
            var result = DialogHost.Resolve(this) is { } primaryWindow
                ? await confirm.ShowAsync(primaryWindow)
                : ConfirmResult.Cancel;

            // Any result other than Cancel goes on to delete.
            if (result == ConfirmResult.Cancel)
                return;

            await Vm.DeleteFolderAsync(item);
        }

        private void OnBreadcrumbRootClick(object? sender, RoutedEventArgs e)
        {
            Vm?.GoToRoot();
        }
    }
}
