using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelreLia.Controls;
using BelreLia.Core;
using BelreLia.Core.DataSource;
using BelreLia.Core.Labeling;
using BelreLia.Core.Printing;
using BelreLia.Core.Templates;
using BelreLia.Localization;
using BelreLia.Models;
using BelreLia.Services;

namespace BelreLia.ViewModels;

/// <summary>
/// Main shell view-model. Hosts the editor workspace: collapsible Toolbox /
/// Properties / Assistant panes around a central labelling area.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public property from each [ObservableProperty] field, dropping the
    /// underscore (this one becomes StatusText). Renaming a field therefore renames the property
    /// that views bind to.
    /// </summary>
    [ObservableProperty] private string _statusText = string.Empty;

    [ObservableProperty] private ElementBase? _selectedElement;

    [ObservableProperty] private double _zoomLevel;

    // ── Responsive pane layout ─────────────────────────────────────────────

    /// <summary>Pane content width used in the wide layout.</summary>
    public const double WidePaneContentWidth = 280;

    public const double PaneFullWidthMaxHostWidth = 600;

    /// <summary>
    /// Six tiles at MinToolTileWidth take 216 px, which fits inside this width.
    /// </summary>
    public const double NarrowPaneMinContentWidth = 220;

    /// <summary>
    /// This uses the same 600 as PaneFullWidthMaxHostWidth, but it is applied to host height.
    /// </summary>
    public const double CompactLandscapeMaxHostHeight = 600;

    public const double CompactLandscapePaneWidth = 240;

    private const int ToolTileCount = 6;

    /// <summary>
    /// Six tiles span 216 px at this width and 624 px at MaxToolTileWidth of 104.
    /// </summary>
    private const double MinToolTileWidth = 36;

    private const double MaxToolTileWidth = 104;

    /// <summary>
    /// Six tiles at this width take 384 px.
    /// </summary>
    private const double PhoneToolTileWidth = 64;

    [ObservableProperty] private bool _isCanvasInlineEditing;

    [ObservableProperty] private double _propertiesPaneHeight;

    /// <summary>Collapsed width of the toolbox/assistant side panels.</summary>
    private const double CollapsedWidth = 20;

    /// <summary>Maximum width of the toolbox/assistant side panels.</summary>
    private const double PaneMaxWidth = 300;

    /// <summary>Host width at/above which the wide (desktop / large-tablet) layout is used.</summary>
    public const double WideLayoutMinWidth = 1180;

    /// <summary>Top app-bar height in the wide layout.</summary>
    public const double WideAppBarHeight = 56;

    /// <summary>App-bar height in the narrow layout.</summary>
    public const double NarrowAppBarHeight = 92;

    /// <summary>Bottom navigation-bar height.</summary>
    public const double BottomNavBarHeight = 52;

    /// <summary>
    /// Any non-negative width meets a minimum of 0.
    /// </summary>
    public const double AppBarSingleRowMinWidth = 0;

    /// <summary>
    /// This has the same value as WideAppBarExtrasMinWidth.
    /// </summary>
    public const double CompactAppBarMaxWidth = 700;

    public const double AppBarPageTabsHeight = 44;

    // ── Template bar ───────────────────────────────────────────────────────

    [ObservableProperty] private bool _isTemplateBarOpen;

    public const double WideTemplateBarHeight = 90;

    public const double NarrowTemplateBarHeight = 80;

    [ObservableProperty] private double _templateBarHeight;

    private bool _templateBarAnimating;

    // ── Side panes ─────────────────────────────────────────────────────────

    [ObservableProperty] private double _hostWidth;

    [ObservableProperty] private bool _isToolboxOpen;

    [ObservableProperty] private double _toolboxWidth;

    [ObservableProperty] private bool _isPropertiesOpen;

    private bool _propertiesPaneUserTouched;

    /// <summary>
    /// This has three states, and null is separate from an explicit false.
    /// </summary>
    private bool? _userWantsPropertiesOpen;

    private bool _applyingPropertiesDefault;

    private bool _settingPropertiesFromCode;

    [ObservableProperty] private double _propertiesWidth;

    private bool _propertiesAnimating;

    [ObservableProperty] private QuickPanelKind _quickPanel;

    private bool _propertiesTargetOpen;

    private bool _lastIsWideLayout;

    private bool _lastIsPhoneFullWidthPane;

    private bool _lastIsCompactLandscape;

    public const double PaneHandleWidth = 12;

    private double _safeAreaBottom;

    // ── Linked numeric fields in the Properties panel ──────────────────────

    [ObservableProperty] private bool _linkSizeFields;

    [ObservableProperty] private bool _linkPaddingFields;

    [ObservableProperty] private bool _linkMarginFields;

    [ObservableProperty] private bool _linkCornerFields;

    [ObservableProperty] private bool _linkBorderWidthFields;

    private double _statusBarHeight;

    private double _hostHeight;

    private bool _toolboxAnimating;

    private const int SnapDurationMs = 225;

    private int _toolboxSnapGeneration;

    private int _propertiesSnapGeneration;

    private int _templateBarSnapGeneration;

    // ── Remembered per-template content ────────────────────────────────────

    // In-memory store keyed by template id.
    private readonly Dictionary<Guid, List<ElementBase>> _templateStores;

    /// <summary>The active document.</summary>
    private LabelDocument? _activeDocument;

    /// <summary>
    /// The handler is kept in a field because removing it with -= needs the same delegate instance
    /// that was added. A fresh lambda would leave the earlier subscription attached.
    /// </summary>
    private NotifyCollectionChangedEventHandler? _pageTemplatesChangedHandler;

    /// <summary>
    /// As above, only the stored instance lets this subscription be removed later.
    /// </summary>
    private PropertyChangedEventHandler? _activeDocumentPropChangedHandler;

    // ── Cloud label ────────────────────────────────────────────────────────

    /// <summary>The cloud label currently being edited (null when unsaved/new).</summary>
    [ObservableProperty] private Guid? _cloudLabelId;

    [ObservableProperty] private string _cloudLabelName = string.Empty;

    [ObservableProperty] private bool _showLabelCategories;

    [ObservableProperty] private bool _autoSaveEnabled;

    /// <summary>The preference key that persists the toolbar AutoSave switch
    /// across sessions.</summary>
    public const string AutoSavePreferenceKey = "autoSave";

    // ── Content edit ───────────────────────────────────────────────────────

    private bool _contentEditorUsesScript;

    private string? _contentEditBefore;

    /// <summary>
    /// The tuple is nullable so that "no snapshot taken" stays distinct from a snapshot taken at
    /// (0, 0).
    /// </summary>
    private (double X, double Y)? _contentEditGeomBefore;

    private ElementBase? _contentEditorElement;

    private TableCell? _cellEditor;

    public const double WideAppBarExtrasMinWidth = 700;

    // ── Account / wallet / enterprise ──────────────────────────────────────

    [ObservableProperty] private string? _userPointsText;

    [ObservableProperty] private string? _userPointsShortText;

    [ObservableProperty] private string? _userMemberText;

    [ObservableProperty] private bool _hasWalletInfo;

    [ObservableProperty] private bool _isEnterpriseMember;

    [ObservableProperty] private bool _isFontLibraryLocked;

    [ObservableProperty] private string? _enterpriseSpaceText;

    [ObservableProperty] private string? _currentEnterpriseText;

    [ObservableProperty] private string? _scriptPreview;

    // ── Data sources ───────────────────────────────────────────────────────

    [ObservableProperty] private DataSourceDefinition? _lastFetchedDataSource;

    /// <summary>
    /// With default equality a template is matched by reference, and adding the same one twice
    /// keeps a single entry.
    /// </summary>
    private readonly HashSet<PageTemplate> _previewRuntimeCards;

    [ObservableProperty] private bool _isCardDataJsonMode;

    [ObservableProperty] private bool _isCardDataDatabaseMode;

    [ObservableProperty] private bool _isCardDataExternalApiMode;

    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so its handler can set bound properties directly.
    /// </summary>
    private DispatcherTimer? _cardDataJsonDebounce;

    private PageTemplate? _cardDataJsonApplyTarget;

    private bool _cardDataJsonAutoApplyPending;

    private bool _suppressCardDataJsonAutoApply;

    private bool _suppressCardDataJsonTextSync;

    [ObservableProperty] private string? _cardDataJson;

    [ObservableProperty] private string? _cardDataJsonHint;

    /// <summary>
    /// Because the field is readonly, the collection instance never changes, so anything holding it
    /// keeps seeing later additions and removals.
    /// </summary>
    private readonly ObservableCollection<VariableItem> _allVariableItems;

    private RecordCellItem? _editingCell;

    private VariableItem? _editingField;

    [ObservableProperty] private string? _variableFilter;

    [ObservableProperty] private string? _variableStatus;

    [ObservableProperty] private string? _variableParameters;

    [ObservableProperty] private string? _variableRequestUrl;

    [ObservableProperty] private string? _variableRequestMethod;

    [ObservableProperty] private string? _variableRequestHeaders;

    [ObservableProperty] private string? _variableDataPath;

    private DataSourceDefinition? _editingSource;

    [ObservableProperty] private string? _dbQueryTypeName;

    [ObservableProperty] private string? _dbQueryConnectionString;

    [ObservableProperty] private string? _dbQuerySql;

    [ObservableProperty] private string? _dbQueryName;

    [ObservableProperty] private string? _dbQueryLimit;

    [ObservableProperty] private string? _dbQueryStatus;

    [ObservableProperty] private string? _validationSummary;

    [ObservableProperty] private bool _isValid;

    // ── Editor ─────────────────────────────────────────────────────────────

    private const double MmPerPixel = 0.26458333333333334;

    [ObservableProperty] private bool _isDirty;

    private ElementBase? _lockWatched;

    private TableElement? _cellSelectionTable;

    private int _cellAnchorRow;

    private int _cellAnchorCol;

    private int _charSelStart;

    private int _charSelLength;

    private int _fontLoadVersion;

    [ObservableProperty] private PlacementTool? _pendingTool;

    private DateTime? _evalClock;

    [ObservableProperty] private RecordPageSizeOption? _variablePageSize;

    public const double ToastTickMs = 100;

    private const int MaxToasts = 5;

    [ObservableProperty] private int _fitRequest;

    /// <summary>
    /// Immersive preview: hide the app bar and the side panes, leaving only
    /// the bare design.
    /// </summary>
    [ObservableProperty] private bool _isPreviewMode;

    [ObservableProperty] private bool _isRulerVisible;

    private bool _isRulerPeek;

    [ObservableProperty] private bool _isSnapEnabled;

    /// <summary>
    /// 96 px per inch divided by 25.4 mm per inch, so a 50 mm page is about 189 px wide. Keep it
    /// the exact reciprocal of MmPerPixel, or values converted back and forth will drift.
    /// </summary>
    private const double PxPerMm = 3.7795275590551185;

    /// <summary>
    /// This is about 63.5 mm at PxPerMm.
    /// </summary>
    public const double WorkAreaMarginPx = 240;

    [ObservableProperty] private double _canvasContentWidthPx;

    [ObservableProperty] private double _canvasContentHeightPx;

    private PageTemplate? _watchedTemplate;

    // ── Export / page limits ───────────────────────────────────────────────

    [ObservableProperty] private int _lastExportFormatIndex;

    [ObservableProperty] private int _lastExportDpiIndex;

    [ObservableProperty] private bool _lastExportDpiIsPrinter;

    /// <summary>
    /// At PxPerMm this is about 18.9 px, while MaxPageMm of 2000 is about 7559 px.
    /// </summary>
    public const double MinPageMm = 5;

    public const double MaxPageMm = 2000;

    public const double MaxCornerRadiusMm = 1000;

    public const double MaxGridMm = 100;

    // ── Print layout ───────────────────────────────────────────────────────

    [ObservableProperty] private int _printPaperIndex;

    [ObservableProperty] private bool _printAutoArrange;

    [ObservableProperty] private int _printRows;

    [ObservableProperty] private int _printColumns;

    [ObservableProperty] private double _printMarginMm;

    [ObservableProperty] private double _printSpacingXMm;

    [ObservableProperty] private double _printSpacingYMm;

    [ObservableProperty] private int _printCopies;

    [ObservableProperty] private int _printSheetIndex;

    [ObservableProperty] private bool _isShapePaletteTabActive;
}
