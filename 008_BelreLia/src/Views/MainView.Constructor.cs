/*
 * Builds the main editor view. The constructor finds the XAML's named controls and stores them in
 * fields, hooks up pointer, wheel, key, layout and size handlers, and starts auto-save. The
 * remaining methods fit the paper into the canvas scroll viewport. FitToViewport picks a zoom,
 * records the viewport as the baseline, resizes the canvas content and asks for a pending center.
 * RefitIfViewportChanged and RefitAfterViewportSettles run it again when the viewport changes, or
 * only recenter once the user has zoomed. Fitting is paused while the view model reports
 * IsPaneAutoOpening. Small static helpers at the end classify elements that can be edited inline.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BelreLia.Controls;
using BelreLia.Models;
using BelreLia.Services;
using BelreLia.ViewModels;

namespace BelreLia.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Null whenever DataContext is not a MainViewModel, so every use below is null-conditional
        /// or null-checked first.
        /// </summary>
        MainViewModel? Vm => DataContext as MainViewModel;

        // 弹层宿主：由 DialogHost 解析当前的 TopLevel
        TopLevel? PopupHost => DialogHost.Resolve(this);

        public MainView()
        {
            // Must run before the FindControl lookups below, because they resolve names from the
            // loaded XAML.
            InitializeComponent();
            StartAutoSave();
            // This is the first of two SizeChanged subscriptions; the second, near the end of the
            // constructor, also runs on every resize, after this one.
            SizeChanged += (_, e) =>
            {
                Vm?.SetHostSize(e.NewSize.Width, e.NewSize.Height);
                SyncNarrowClass();
            };
            // 主界面挂入窗口树后在窗口级监听指针按下（隧道阶段，含已处理事件）
            this.AttachedToVisualTree += (_, _) =>
            {
                var top = TopLevel.GetTopLevel(this);
                if (top == null) return;
                // Removing before adding keeps a single subscription if the view is attached to a
                // visual tree more than once.
                top.RemoveHandler(InputElement.PointerPressedEvent, OnIosImePrimePressed);
                // Registered on the TopLevel in the tunnel phase with handledEventsToo, so it sees
                // every press in the window before any child can handle it.
                top.AddHandler(InputElement.PointerPressedEvent, OnIosImePrimePressed,
                    RoutingStrategies.Tunnel, handledEventsToo: true);
            };
            _canvasScroll = this.FindControl<ScrollViewer>("CanvasScroll");
            _canvasLtc = (_canvasScroll?.Content as global::Avalonia.Controls.LayoutTransformControl);
            // Render transforms on the canvas now anchor at its top-left corner rather than
            // Avalonia's default center.
            if (_canvasLtc != null) _canvasLtc.RenderTransformOrigin = RelativePoint.TopLeft;
            _rulerH = this.FindControl<RulerControl>("RulerH");
            _rulerV = this.FindControl<RulerControl>("RulerV");
            _paper = this.FindControl<Border>("PaperBorder");
            _canvasHost = this.FindControl<Border>("CanvasHost");
            _canvasViewport = this.FindControl<Grid>("CanvasViewport");
            _manualGuideLayer = this.FindControl<Canvas>("ManualGuideLayer");
            if (_canvasViewport != null)
            {
                // Tunnel handlers with handledEventsToo let the viewport see presses, moves and
                // releases first, even over elements that later mark them handled.
                _canvasViewport.AddHandler(InputElement.PointerPressedEvent,
                    OnCanvasViewportPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
                _canvasViewport.AddHandler(InputElement.PointerMovedEvent,
                    OnCanvasViewportPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
                _canvasViewport.AddHandler(InputElement.PointerReleasedEvent,
                    OnCanvasViewportPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
                _canvasViewport.PointerCaptureLost += OnGuidePointerCaptureLost;
            }
            _propertiesPane = this.FindControl<Border>("PropertiesPane");
            _marquee = this.FindControl<Rectangle>("SelectMarquee");
            _selectionOverlay = this.FindControl<ItemsControl>("SelectionOverlay");
            _elementEditOverlayLayer = this.FindControl<Canvas>("ElementEditOverlayLayer");
            _suggestCard = this.FindControl<Border>("InlineSuggestCard");
            _suggestList = this.FindControl<ListBox>("InlineSuggestList");
            _suggestTitle = this.FindControl<TextBlock>("InlineSuggestTitle");
            if (_suggestList != null)
            {
                // Suggestions are shown from the _suggestItems collection; a pointer release on
                // the list goes to OnSuggestListPointerReleased.
                _suggestList.ItemsSource = _suggestItems;
                _suggestList.PointerReleased += OnSuggestListPointerReleased;
            }
            _quickPanelLayer = this.FindControl<Canvas>("QuickPanelLayer");
            _quickPanelCard = this.FindControl<Border>("QuickPanelCard");
            _toolboxDockRow = this.FindControl<Border>("ToolboxDockRow");
            _formatToolbarBar = this.FindControl<Border>("FormatToolbarBar");
            _quickActionsRow = this.FindControl<WrapPanel>("FormatQuickActionsRow");
            _appBarQuickActionsHost = this.FindControl<ScrollViewer>("AppBarQuickActionsHost");
            _formatActionsRow = this.FindControl<WrapPanel>("FormatActionsRow");
            _appBarFormatActionsHost = this.FindControl<ScrollViewer>("AppBarFormatActionsHost");
            _formatToolbarPageTabsHost = this.FindControl<ScrollViewer>("FormatToolbarPageTabsHost");
            _appBarMenuStack = this.FindControl<StackPanel>("AppBarMenuStack");
            _categoryTabsHost = this.FindControl<Grid>("CategoryTabsHost");
            _fontGroupButton = this.FindControl<Button>("FmtFontGroupButton");
            _fontPropsGroup = this.FindControl<StackPanel>("FontPropertiesGroup");
            // Names that are not found are skipped, so _quickPanelButtons holds only the buttons
            // that exist, at most six.
            foreach (string qpn in new[] { "QuickPaletteButton", "QuickDataButton", "QuickPropsButton",
                                           "StatusElementListButton", "PhonePropsButton", "ToolboxDockToggle" })
            {
                var qb = this.FindControl<Button>(qpn);
                if (qb != null) _quickPanelButtons.Add(qb);
            }
            _elementItems = this.FindControl<ItemsControl>("ElementItems");
            _elementList = this.FindControl<ListBox>("ElementList");
            _elementDropLine = this.FindControl<Rectangle>("ElementDropLine");
            _elementDragGhost = this.FindControl<Border>("ElementDragGhost");
            _elementDragGhostText = this.FindControl<TextBlock>("ElementDragGhostText");
            _elementListHost = this.FindControl<Grid>("ElementListHost");
            _toolboxGripLine = this.FindControl<Border>("ToolboxGripLine");
            _propertiesGripLine = this.FindControl<Border>("PropertiesGripLine");
            _propertiesBottomGripLine = this.FindControl<Border>("PropertiesBottomGripLine");
            _templateBarGripLine = this.FindControl<Border>("TemplateBarGripLine");

            _ghostLayer = this.FindControl<Canvas>("PlacementGhostLayer");
            _ghost = this.FindControl<Rectangle>("PlacementGhost");
            _ghostLine = this.FindControl<Line>("PlacementGhostLine");
            _ghostLabelHost = this.FindControl<Border>("PlacementGhostLabelHost");
            _ghostLabel = this.FindControl<TextBlock>("PlacementGhostLabel");
            _snapMarker = this.FindControl<Ellipse>("EndpointSnapMarker");
            _alignGuideV = this.FindControl<Rectangle>("AlignGuideV");
            _alignGuideH = this.FindControl<Rectangle>("AlignGuideH");
            // 间距标注：4 条可复用的标注线与对应标签
            _spacingLines = new[]
            {
                this.FindControl<Line>("SpacingLine0"),
                this.FindControl<Line>("SpacingLine1"),
                this.FindControl<Line>("SpacingLine2"),
                this.FindControl<Line>("SpacingLine3"),
            };
            // FindControl returns null for a missing name, so any slot in these four-entry arrays
            // can be null.
            _spacingLabels = new[]
            {
                this.FindControl<TextBlock>("SpacingLabel0"),
                this.FindControl<TextBlock>("SpacingLabel1"),
                this.FindControl<TextBlock>("SpacingLabel2"),
                this.FindControl<TextBlock>("SpacingLabel3"),
            };
            // These helpers run after every field above has been assigned, so they can rely on the
            // lookups.
            WireTemplates();
            AttachAssistantInputKeys();
            AttachAssistantVoice();
            AttachPaneHeaderDrag();
            AttachPaneBlankTapClose();

            // 左侧元素列表：拖动排序
            if (_elementList != null)
            {
                // Unlike the viewport handlers, these pass handledEventsToo: false, so presses
                // already handled by list items or their contents never start a drag.
                _elementList.AddHandler(InputElement.PointerPressedEvent,
                    OnElementListPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
                _elementList.AddHandler(InputElement.PointerMovedEvent,
                    OnElementListPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: false);
                _elementList.AddHandler(InputElement.PointerReleasedEvent,
                    OnElementListPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: false);
            }

            // 画布宿主接收按下（新建元素）与框选拖动
            if (_canvasHost != null)
            {
                // Plain bubbling subscriptions, so they only run for events that reach the host
                // unhandled.
                _canvasHost.PointerPressed += OnCanvasHostPointerPressed;
                _canvasHost.PointerMoved += OnCanvasHostPointerMoved;
                _canvasHost.PointerReleased += OnCanvasHostPointerReleased;
            }

            // 滚轮缩放：作用于整个画布 ScrollViewer（含标尺与空白区）
            if (_canvasScroll != null)
            {
                // Handled in the tunnel phase on the ScrollViewer, so wheel zoom runs before the
                // event reaches the viewer's content.
                _canvasScroll.AddHandler(InputElement.PointerWheelChangedEvent,
                    OnCanvasPointerWheel, RoutingStrategies.Tunnel, handledEventsToo: false);
                // 触屏：捏撑缩放 + 单指拖动
                _canvasScroll.AddHandler(InputElement.PointerPressedEvent,
                    OnCanvasTouchPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
                _canvasScroll.AddHandler(InputElement.PointerMovedEvent,
                    OnCanvasTouchMoved, RoutingStrategies.Tunnel, handledEventsToo: false);
                _canvasScroll.AddHandler(InputElement.PointerReleasedEvent,
                    OnCanvasTouchReleased, RoutingStrategies.Tunnel, handledEventsToo: false);
                // 捕获丢失兜底，避免卡在捏撑缩放
                _canvasScroll.AddHandler(InputElement.PointerCaptureLostEvent,
                    OnCanvasPointerCaptureLost, RoutingStrategies.Direct, handledEventsToo: false);
                _canvasScroll.Focusable = true; // 供键盘方向键微调接收焦点
                _canvasScroll.PointerMoved += OnCanvasPointerMoved;
                _canvasScroll.PointerExited += OnCanvasPointerExited;
                // Scrolling moves the canvas under a still pointer, so the overlay is redrawn from
                // the last known mouse position.
                _canvasScroll.ScrollChanged += (_, _) => UpdateCanvasOverlay(_lastMouse);
                // 产生有效 Extent 后再执行待定的居中
                _canvasScroll.PropertyChanged += (_, e) =>
                {
                    if (e.Property == ScrollViewer.ExtentProperty && _pendingCenter) ApplyPendingCenter();
                };
                // 布局更新（视口尺寸变化）时重新同步画布内容尺寸
                _canvasScroll.LayoutUpdated += (_, _) =>
                {
                    // Order matters: content size is synced first, then any pending center is
                    // applied, then the pane freeze check may return early before a refit is
                    // considered.
                    SyncCanvasContentSize();
                    if (_pendingCenter) ApplyPendingCenter();
                    if (Vm?.IsPaneAutoOpening == true)
                    {
                        var view = _canvasScroll.Viewport;
                        // The viewport counts as settled when two layout passes in a row report
                        // the same size within 0.5 px. Example: baseline 900 wide, pass gives 800,
                        // so the baseline becomes 800 and the pass returns. The next pass gives
                        // 800 again, so fitting resumes.
                        if (Math.Abs(view.Width - _paneFreezeViewport.Width) < 0.5
                            && Math.Abs(view.Height - _paneFreezeViewport.Height) < 0.5)
                        {
                            // 视口已稳定：记录为新基线后恢复正常适应
                            _lastFitViewport = view;
                            Vm?.EndPaneAutoOpening();
                        }
                        else
                        {
                            _paneFreezeViewport = view; // 仍在过渡：基线跟随
                            _pendingCenter = false;     // 过渡期忽略居中请求
                            return;
                        }
                    }
                    // Runs only once no pane auto-open transition is in progress.
                    RefitIfViewportChanged();
                };
            }

            // The app-bar handlers also receive presses and releases that were already handled;
            // the window-level handlers below skip handled events.
            AddHandler(InputElement.PointerPressedEvent, OnAppBarPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
            AddHandler(InputElement.PointerReleasedEvent, OnAppBarPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
            AddHandler(InputElement.PointerPressedEvent, OnWindowPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
            AddHandler(InputElement.KeyDownEvent, OnQuickPanelKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
            AddHandler(InputElement.PointerMovedEvent, OnWindowPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: false);
            AddHandler(InputElement.PointerReleasedEvent, OnWindowPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: false);

            Loaded += (_, _) =>
            {
                // On load the overlay is redrawn and the first fit is tried, since the viewport
                // may now have a real size.
                UpdateCanvasOverlay(_lastMouse);
                TryInitialFit();
                // 选中覆盖层布局更新时重新应用描边
                var ovl = this.FindControl<ItemsControl>("SelectionOverlay");
                // Stroke is reapplied after each layout pass of the selection overlay, since its
                // items are regenerated during layout.
                if (ovl != null)
                    ovl.LayoutUpdated += (_, _) => ApplyOverlayStroke();
                SetupFlyoutAutoClose();
                PreloadQuickMenus();
                // Started without awaiting, so the Loaded handler does not wait for the wallet to
                // load.
                Vm?.LoadWalletAsync();
                Vm?.RefreshEnterpriseSpace();
                SyncAppBarQuickActionsPlacement();
            };
            SizeChanged += (_, e) =>
            {
                UpdateCanvasOverlay(_lastMouse);
                TryInitialFit();
                // Before the first fit succeeds, neither branch runs. After it, the view refits
                // when the user has not zoomed and only recenters when they have.
                if (_initialFitDone && !_userZoomed) FitToViewport();
                if (_initialFitDone && _userZoomed) ScheduleSizeRecenter();
                // 尺寸大幅变化（如最大化/还原）时，待视口稳定后重试适应
                var prev = e.PreviousSize;
                // Example: from 1000×700 to 1400×700, 400 is more than 300 (30% of 1000), so
                // delayed refits are scheduled. A previous size of zero, as on the first layout,
                // is skipped.
                if (prev.Width > 0 && prev.Height > 0
                    && (Math.Abs(e.NewSize.Width - prev.Width) > prev.Width * 0.30
                        || Math.Abs(e.NewSize.Height - prev.Height) > prev.Height * 0.30))
                    RefitAfterViewportSettles();
            };
        }

        // 分几次延时补偿适应（定时器回调在 UI 线程）
        void RefitAfterViewportSettles()
        {
            // Three independent one-shot timers. Each rechecks all state when it fires, so a later
            // one can still correct the fit if the layout moved again after an earlier one.
            foreach (int delay in new[] { 120, 400, 800 })
                global::Avalonia.Threading.DispatcherTimer.RunOnce(() =>
                {
                    if (!_initialFitDone || _canvasScroll == null) return;
                    var vm = Vm;
                    if (vm == null) return;
                    if (vm.IsPaneAutoOpening) return; // Pane 自动打开过渡中由冻结逻辑接管
                    var v = _canvasScroll.Viewport;
                    // A viewport under 10 px on either side is treated as not yet laid out, and
                    // that attempt is skipped.
                    if (v.Width < 10 || v.Height < 10) return;
                    if (_userZoomed) // 用户已自定义缩放：只重居中，不覆盖 ZoomLevel
                    { _lastFitViewport = v; _pendingCenter = true; ApplyPendingCenter(); return; }
                    FitToViewport();
                }, TimeSpan.FromMilliseconds(delay));
        }

        /// <summary>
        /// Called on Load and on every resize, so the first fit keeps being retried until
        /// FitToViewport succeeds once; after that this does nothing.
        /// </summary>
        void TryInitialFit()
        {
            if (_initialFitDone) return;
            if (FitToViewport()) _initialFitDone = true;
        }

        // 视口因布局变化改变时重新适应窗口
        void RefitIfViewportChanged()
        {
            // A pending center means a fit or recenter is still being applied, so no new one is
            // started.
            if (!_initialFitDone || _pendingCenter || _canvasScroll == null) return;
            // Pane 自动打开的过渡期视口处于中间态，此时不适应
            if (Vm?.IsPaneAutoOpening == true) return;
            var v = _canvasScroll.Viewport;
            // Changes of up to 4 px are ignored. Example: a baseline of 800×600 and a viewport of
            // 803×598 does nothing, while 810×600 refits or recenters.
            if (Math.Abs(v.Width - _lastFitViewport.Width) <= 4 &&
                Math.Abs(v.Height - _lastFitViewport.Height) <= 4) return;
            if (_userZoomed)
            {
                // 用户已手动缩放：只重新居中，不覆盖用户的缩放比例
                _lastFitViewport = v; _pendingCenter = true; ApplyPendingCenter();
                return;
            }
            FitToViewport();
        }

        // 按当前视口计算适应窗口的缩放比例并居中；视口或纸张尺寸无效时返回 false
        bool FitToViewport()
        {
            var vm = Vm; var sc = _canvasScroll; var paper = _paper;
            if (vm == null || sc == null || paper == null) return false;
            var view = sc.Viewport;
            if (view.Width < 10 || view.Height < 10) return false;
            // A NaN Width or Height means the size is not set explicitly, so the laid-out bounds
            // are used instead; a size of zero or less fails the fit.
            double pw = double.IsNaN(paper.Width) ? paper.Bounds.Width : paper.Width;
            double ph = double.IsNaN(paper.Height) ? paper.Bounds.Height : paper.Height;
            if (pw <= 0 || ph <= 0) return false;
            // Worked example: viewport 1000×800, paper 600×400. autoScale = min(1000/700, 800/500)
            // = 1.4286, and ×1.3 = 1.857. The 8-margin fit is min(1000/608, 800/408) = 1.645. The
            // zoom becomes 1.645, which is inside the clamp range of 0.1 to 8.
            double autoScale = Math.Min(view.Width / (pw + 100), view.Height / (ph + 100));

            // 目标倍率：留 100 边距的比例放大 1.3 倍，但不超过留 8 边距时的完整适应比例
            _applyingZoomCommit = true;
            vm.ZoomLevel = Math.Clamp(Math.Min(autoScale * 1.3, Math.Min(view.Width / (pw + 8), view.Height / (ph + 8))), 0.1, 8.0);
            _applyingZoomCommit = false;
            // Read back from the view model after assignment, so it matches whatever ZoomLevel now
            // holds.
            _lastAppliedZoom = vm.ZoomLevel;
            vm.StatusText = "适应窗口：" + vm.ZoomDisplay;
            // This becomes the baseline that RefitIfViewportChanged compares against with its 4 px
            // tolerance.
            _lastFitViewport = view;
            SyncCanvasContentSize();
            // A new fit resets the center retry count before centering is requested.
            _pendingCenter = true; _centerAttempts = 0;
            ApplyPendingCenter();
            return true;
        }

        // 依据视口与当前缩放同步画布内容尺寸
        void SyncCanvasContentSize()
        {
            var vm = Vm; var sc = _canvasScroll;
            if (vm == null || sc == null) return;
            var vp = sc.Viewport;
            if (vp.Width <= 0 || vp.Height <= 0) return;
            // Flooring the zoom at 0.01 avoids dividing by zero. Example: a viewport 1000 px wide
            // at zoom 2 gives (1000 − 0.5) / 2 = 499.75 canvas units, so the scaled content ends
            // 0.5 px inside the viewport.
            double zoom = Math.Max(vm.ZoomLevel, 0.01);
            vm.EnsureCanvasContentSize(
                Math.Max(0, (vp.Width - 0.5) / zoom),
                Math.Max(0, (vp.Height - 0.5) / zoom));
        }

        /// <summary>
        /// True while either an element or a table cell is being edited inline.
        /// </summary>
        bool HasInlineEdit => _editingElement != null || _editingCell != null;
        bool InlineSuggestVisible => _suggestCard?.IsVisible == true;
        static bool IsContentEditableElement(ElementBase? el) => el is TextElement or BarcodeElement;
        /// <summary>
        /// False for null, in preview mode, or for a locked element. Otherwise true only for text,
        /// barcode and table elements. It is static and internal, so it can be called without a
        /// view.
        /// </summary>
        internal static bool ShouldPrimeImeForCanvasDoubleTap(ElementBase? element, bool isPreviewMode)
            => !isPreviewMode && element is { IsLocked: false }
                && element is TextElement or BarcodeElement or TableElement;

        static void SetElementEditing(ElementBase? el, bool value)
        {
            // Elements other than text and barcode are left unchanged.
            if (el is TextElement te) te.IsEditing = value;
            else if (el is BarcodeElement be) be.IsEditing = value;
        }
        /// <summary>
        /// False for null and for any type other than text or barcode.
        /// </summary>
        static bool IsElementEditing(ElementBase? el) =>
            el is TextElement te ? te.IsEditing : (el is BarcodeElement be && be.IsEditing);
        /// <summary>
        /// For null, non-text and non-barcode elements, and for a barcode whose Value is null, this
        /// returns an empty string.
        /// </summary>
        static string EditableContentOf(ElementBase? el) =>
            el is TextElement te ? te.Text : (el as BarcodeElement)?.Value ?? string.Empty;

        // 触屏模式下使用放大的手柄比例
        double GripScale => _touchMode ? TouchGripScale : 1.0;
    }
}
