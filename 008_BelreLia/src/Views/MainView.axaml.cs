/*
 * Holds the view's state fields and tuning constants, grouped by interaction: element drag,
 * resize, rotate and line-endpoint editing; inline text editing with brace-triggered suggestions;
 * placement previews and alignment guides; two-finger pinch and pan; wheel and animated zoom;
 * auto-save bookkeeping; pane and template-bar resizing; ruler guides; and marquee selection. Only
 * declarations and initial values appear here, so each flag and remembered origin has to be set
 * and cleared by the code that uses it. The readonly collections and transforms are created once
 * with the view and keep the same instance for its whole life, while their contents can change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.GestureRecognizers;
using Avalonia.Media;
using Avalonia.Threading;
using BelreLia.Controls;
using BelreLia.Models;
using BelreLia.ViewModels;
using BelreLia.Services.Voice;
using Material.Icons.Avalonia;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Fields without an initializer start at C# defaults: false for flags, (0,0) for points, null
    /// for references.
    /// </summary>
    bool _isDragging;
    Point _dragStart;
    Point _dragStartPaper;
    /// <summary>
    /// Maps each moved element to its X and Y at the start of the move. Element keys are unique, so
    /// writing an element again replaces its entry instead of adding a second one.
    /// </summary>
    readonly Dictionary<ElementBase, (double X, double Y)> _origins = new();

    // rename 验证失败后用于回滚的编辑前原始名字（BindingValidationError 时记录）
    string _docNameBeforeEdit;
    string _tplNameBeforeEdit;

    ItemsControl _selectionOverlay;
    Canvas _elementEditOverlayLayer;
    Canvas _quickPanelLayer;
    Border _quickPanelCard;
    Border _toolboxDockRow;          // 工具栏面板内的图元面板行
    Border _formatToolbarBar;        // Pro 版浮动工具栏（标题/字体/颜色/搬动模式）
    WrapPanel _quickActionsRow;
    ScrollViewer _appBarQuickActionsHost;   // 标题右侧的「快捷面板」容器(Pro 模式下把快捷工具搬进标题栏)
    bool _quickActionsInAppBar;             // 快捷工具当前是否已搬到标题栏
    StackPanel _fontPropsGroup;      // 字体/样式那一组的容器（全态含「文字样式」按钮）
    Button _fontGroupButton;         // 「文字样式」按钮（手机端搬进页面功能行）
    readonly List<Button> _quickPanelButtons = new();   // 打开快捷浮层的按钮（点它们不算「浮层之外」）
    WrapPanel _formatActionsRow;
    ScrollViewer _appBarFormatActionsHost;  // 标题右侧的「页面功能」容器（Pro 模式下把页面功能搬进标题栏）
    ScrollViewer _formatToolbarPageTabsHost; // Pro 版底部「页面功能」栏
    StackPanel _appBarMenuStack;             // 分类按钮那一组的容器（标题右侧）
    Grid _categoryTabsHost;                  // 分类按钮那一组的 Grid 容器（标题中间）
    bool _tabsToolbarSwapped;        // 当前是否已把分类按钮搬进 Pro 版底部栏
    int _fontGroupOriginalIndex;     // 字体/样式那一组（文字样式按钮）原位
    bool _paletteRowWasVisible;      // 进 Pro 模式前「图元」行的可见性（让用户隐藏后能恢复）
    ElementBase _frameWatch;               // 正在监听 Width/Height 变化(用来同步「几何属性」显示)的选中元素
    ElementBase _panelSyncElement;         // 上次用来同步折叠面板状态的选中元素（只在切换元素时才重置折叠）

    bool _isCellPendingClick;             // 表格选区：在单元格上按下（未拖动）
    bool _isCellDragSelecting;            // 表格选区：拖动中
    Control _cellPendingContainer;
    TableElement _cellPendingTable;

    // 元素内联改字
    TextBox _editingBox;
    string _editingOriginal;
    ElementBase _editingElement;
    TableCell _editingCell;
    bool _suppressCloseInlineEditOnSelectionChange;
    int _inlineEditCreatedAt;            // 编辑框打开时间戳(ms)
    int _inlineEditFocusRestores;        // 编辑框焦点被平台短暂抢走后，已尝试「抢回」的次数
    /// <summary>
    /// _inlineEditCreatedAt is an int millisecond stamp that pairs with this 600 ms window. A focus
    /// loss within 600 ms of opening counts as spurious, and _inlineEditFocusRestores stops
    /// retrying after 3 attempts.
    /// </summary>
    const int SpuriousFocusLossWindowMs = 600;
    const int MaxInlineEditFocusRestores = 3;

    // 内联补全：输入 { 后浮出属性补全列表
    Border _suggestCard;
    ListBox _suggestList;
    TextBlock _suggestTitle;
    /// <summary>
    /// Being an ObservableCollection, a list bound to _suggestItems sees each addition and removal
    /// as it happens. The collection object is never replaced; only its items change.
    /// </summary>
    readonly ObservableCollection<InlineSuggestItem> _suggestItems = new();
    string _suggestToken;
    int _suggestTokenStart;
    bool _suggestBraceMode;             // 当前灰字补全由文本里输入的 { 触发，才响应 Tab/Enter
    bool _suggestJustAccepted;          // 刚插入了补全，这一次的切换事件里不要再自动触发
    bool _suggestRefreshing;

    /// <summary>
    /// A press has to move more than 4 units before it counts as a drag.
    /// </summary>
    const double DragThreshold = 4;
    const double BorderBand = 6;                       // border hit: px from outline (screen)

    bool _isResizing;
    bool _isRotating;
    ElementBase _handleEl;
    string _handleDir;
    Point _handleStart;
    double _origX, _origY, _origW, _origH, _origRotation;
    double _origFontSize;      // resize baseline for auto-shrink-to-fit text blocks
    // 直线的两个端点把手拖动：拖端点移动一端,另一端是锚点(开工时的端点)
    bool _isEndpointDrag;
    bool _endpointIsStart;
    Point _lineAnchor;
    bool _isThicknessDrag;
    /// <summary>
    /// Selection overlay sizes: a 1 px frame with no gap, 7 px corner handles with a 1 px ring, and
    /// 11 px knobs on a 20 px stem. SelKnobSize is the only public constant, so code outside the
    /// class can read it.
    /// </summary>
    const double SelFrameWidth = 1;
    const double HoverGlowWidth = 4;
    const double LineGlowWidth = 4.5;
    const double SelFrameGap = 0;
    const double SelHandleSize = 7;
    const double SelRingWidth = 1;
    public const double SelKnobSize = 11;
    const double SelStemLength = 20;
    const double SelBadgeGap = 2;
    const double HandleGrab = 6;                       // screen px radius
    const double RotateHandleOffset = 26.5;            // 旋转把手的盒子外缘距离
    const double MinElementSize = 4;

    const string ElementContainerClass = "elem-container";

    // 放置图元时的预览与对齐辅助
    Canvas _ghostLayer;
    Rectangle _ghost;
    Line _ghostLine;
    Border _ghostLabelHost;
    TextBlock _ghostLabel;
    Ellipse _snapMarker;
    Rectangle _alignGuideV;
    Rectangle _alignGuideH;
    Line[] _spacingLines;
    TextBlock[] _spacingLabels;
    bool _placePending;
    bool _placeDragging;
    Point _placeStartPaper;
    Point _placeStartScreen;
    double _ghostZoom;

    bool _touchMode;                                  // 触屏下 UI 用触屏尺寸：把手/边框/旋转控件按 TouchGripScale 放大
    /// <summary>
    /// In touch mode, the 6 px grab radius scales to 6 × 1.8 = 10.8 px and a 7 px handle to 12.6
    /// px.
    /// </summary>
    const double TouchGripScale = 1.8;                // 触屏把手与命中尺寸的放大倍数
    const double OverlayDrawScale = 1;                // 主工作区选择框绘制尺寸：保持与标准模式一致
    const double LongPressSlop = 12;

    DispatcherTimer _longPressTimer;
    Control _longPressContainer;
    Point _longPressScreen;

    // 语音输入
    IVoiceInput _voiceInput;
    MaterialIcon _voiceIcon;
    Button _voiceButton;
    DispatcherTimer _voicePollTimer;
    string _voiceTextBaseline;
    string _voiceStatusBefore;

    Border _ctxMenuCard;                     // right-click menu
    ElementBase _ctxElement;                 // which element the menu targets
    StackPanel _ctxTableGroup;               // 表格行列加减按钮组(仅右键元素为表格时显示)

    // 两指捏合缩放 + 两指平移（移动端）：跟踪指针位置，两指时按距离比连续缩放、按中心位移平移。
    readonly Dictionary<int, Point> _touchPoints = new();
    /// <summary>
    /// Both touch dictionaries use the same int key per pointer. That lets a pointer's last
    /// position and its press time be looked up together and removed together.
    /// </summary>
    readonly Dictionary<int, long> _touchPressedAt = new();
    bool _pinching;
    ScrollGestureRecognizer _suspendedCanvasScrollGesture;
    Control _suspendedScrollGestureOwner;
    double _pinchBaseZoom;
    double _pinchBaseDistance;
    LayoutTransformControl _canvasLtc;
    double _pinchPreviewScale;
    Point _pinchCenterViewport;
    Point _pinchAnchorLocal;
    Point _pinchContentPoint;

    bool _pinchPreviewActive;
    double _pinchCurrentDistance;
    /// <summary>
    /// This is a long so it compares directly with long millisecond stamps such as
    /// _pinchLastMoveAt.
    /// </summary>
    const long PinchPauseCommitMs = 150;               // 两指停住这么久就提交缩放
    long _pinchLastMoveAt;
    DispatcherTimer _pinchPauseTimer;
    bool _pinchRebasing;                               // 抬起一根手指后两指中心的跳变不当成平移、距离基准重置标记
    double _pinchRebaseDistance;
    /// <summary>
    /// A pointer pressed at 1000 ms and still listed at 4001 ms is more than 3000 ms old and counts
    /// as lost.
    /// </summary>
    const long TouchStaleMs = 3000;                    // 触摸指针超过该时长未抬起视为已丢失

    // 元素列表拖动排序：记录按下的行和方向，越过阈值再真正开始
    ElementBase _listDragElement;
    double _listDragStartY;
    List<ElementBase> _listDragBeforeOrder;
    bool _listDragging;
    Rectangle _elementDropLine;
    Border _elementDragGhost;
    TextBlock _elementDragGhostText;
    Grid _elementListHost;

    /// <summary>
    /// Nullable so that null can mean no pointer position is known yet, which is different from a
    /// real point at (0,0).
    /// </summary>
    Point? _lastMouse;
    bool _initialFitDone;
    bool _userZoomed;                                  // 用户是否在自适应窗口后手动调过比例
    Size _lastFitViewport;
    Size _paneFreezeViewport;
    bool _applyingZoomCommit;                          // 正在提交 LayoutTransform（反过来写 Zoom），避开回环重定位
    double _zoomTarget;                                // 缩放动画目标值
    double _zoomVirtualZoom;
    double _wheelBaseZoom;
    Point _wheelAnchorLocal;
    bool _wheelPreviewActive;
    bool _zoomAnimRunning;
    /// <summary>
    /// Null until a frame timestamp has been stored.
    /// </summary>
    TimeSpan? _zoomAnimLastTs;
    RelativePoint _previewOrigin;

    int _sizeRecenterToken;
    double _lastAppliedZoom;
    bool _pendingCenter;
    int _centerAttempts;

    MainViewModel _subscribedVm;
    readonly ObservableCollection<FontPickerEntry> _fontPickerEntries = new();
    bool _syncingFontPicker;
    DispatcherTimer _autoSaveTimer;
    DispatcherTimer _toastTimer;
    const int AutoSaveQuietTicks = 2;   // 静默这么多个心跳后自动保存
    int _autoSaveQuietTicks;
    /// <summary>
    /// When _autoSaveLastSeen equals _autoSaveBaseline, the content last seen is already on disk
    /// and nothing new needs writing.
    /// </summary>
    string _autoSaveLastSeen;       // 静默保存最后一次已知的内容指纹
    string _autoSaveBaseline;       // 至今已经写过盘的指纹
    string _draftLastSaved;         // 最近一次主文档草稿指纹
    bool _persistQueued;            // 当前批投影尚未覆盖到本次静默保存
    /// <summary>
    /// Starts with one free slot and a maximum of one, so only one caller can be inside the guarded
    /// save at a time. A second Wait or WaitAsync waits until Release is called.
    /// </summary>
    readonly SemaphoreSlim _saveGate = new(1, 1);

    bool _quickMenuPreloadScheduled;

    // 面板拖动调整尺寸
    bool _paneResizing;
    bool _paneResizeMoved;
    bool _paneResizeToolbox;
    bool _paneResizeVertical;
    bool _paneResizeBottomHandle;
    double _paneResizeOriginX;
    double _paneResizeOriginWidth;
    double _paneResizeMaxWidth;
    DragFling _paneFling;
    IInputElement _paneResizeSource;
    bool _paneResizeDeferCapture;
    const double RailWidth = 20;
    Border _toolboxGripLine;
    Border _propertiesGripLine;
    Border _propertiesBottomGripLine;
    Border _templateBarGripLine;
    const double FlingVelocity = 0.25;
    const double SnapTravelRatio = 0.25;
    const double SnapTravelMin = 24;
    TopLevel _backTopLevel;
    Point _paneContentTapStart;
    bool _paneContentTapPending;
    bool _paneContentBlankPress;
    bool _paneContentDragging;
    const double PaneBlankDragThreshold = 12;

    const int VoicePollIntervalMs = 250;
    bool _voiceHoldStarted;
    bool _voicePendingSend;

    bool _tplResizing;
    double _tplResizeOriginY;
    double _tplResizeOriginHeight;
    DragFling _tplFling;

    const double ToolbarSwapSlideDistance = 12;
    const double ToolbarSwapDurationMs = 160;
    Control _quickPanelAnchor;
    bool _hostSizeFallbackHooked;

    ElementBase _nameEditElement;
    string _nameEditOriginal;
    ElementBase _contentBoxElement;
    EventHandler<KeyEventArgs> _inlineSelectionHandler;
    EventHandler<PointerReleasedEventArgs> _inlinePointerHandler;
    const int MaxInlineSuggestions = 8;
    const int MaxSuggestTokenLength = 24;
    long _toastLastTickMs;

    MyLabelsView _inlineLabelsView;
    int _myLabelsMotion;
    int _dataSourceMotion;
    int _dataCardHeightMotion;
    /// <summary>
    /// Keyed by control, so each control has at most one menu card.
    /// </summary>
    readonly Dictionary<Control, Border> _languageMenuCards = new();
    bool _syncingLinkedFields;
    double _linkedSizeRatio;
    AppBarMoreMenu _appBarMoreMenu;
    Border _appBarMoreMenuCard;
    string _categoryNameBeforeEdit;

    // 分类标签与页签的指示条动画
    readonly TranslateTransform _catIndicatorMove = new();
    int _catIndicatorAnimToken;
    int _catIndicatorRetries;
    bool _catIndicatorAnimPending;
    readonly TranslateTransform _tabIndicatorMove = new();
    int _tabIndicatorAnimToken;
    int _tabIndicatorRetries;
    bool _tabIndicatorAnimPending;

    /// <summary>
    /// Static, so a single value is shared by every MainView instance rather than held per view.
    /// </summary>
    static Action<object> _cachedCallback;

    ScrollViewer _canvasScroll;
    RulerControl _rulerH;
    RulerControl _rulerV;
    Border _paper;
    Border _canvasHost;
    Grid _canvasViewport;
    Canvas _manualGuideLayer;
    PageTemplate _watchedGuideTemplate;
    /// <summary>
    /// The list object is fixed for the view's lifetime; only the guides it records change.
    /// </summary>
    readonly List<DesignerGuide> _subscribedGuides = new();
    DesignerGuide _selectedGuide;
    bool _isGuideDragging;
    bool _isCreatingGuide;
    DesignerGuide _dragGuide;
    GuideOrientation _dragGuideOrientation;
    Point _guideDragStartScreen;
    double _guideDragOffset;
    double _guideOriginalMm;
    bool _guideDragMoved;
    bool _guideOverRuler;
    // 属性面板
    Border _propertiesPane;
    ItemsControl _elementItems;
    ListBox _elementList;
    bool _syncingElementList;
    Rectangle _marquee;
    ElementBase _pendingCollapseTo;  // 画布框选在拖动中计划只留下的元素；收起必须排在指针捕获释放之后
    bool _marqueePending;
    bool _marqueeDragging;
    bool _marqueeAdditive;          // 按下 Ctrl/Shift 时，把新框选的元素合并进当前选区
    Point _marqueeStartPaper;
    Point _marqueeStartScreen;
    List<ElementBase> _marqueeBase;
    double _marqueeZoom;
}
