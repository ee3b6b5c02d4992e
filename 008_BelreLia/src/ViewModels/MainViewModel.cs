/*
 * Sets up the designer's main view-model and declares its shared constants and state. The
 * constructor first creates every collection and service. It then hooks undo, page-element,
 * assistant and login events and applies localized defaults. Next it builds palettes and opens a
 * blank document, and last it starts font and preference loading without waiting for either. The
 * constants hold layout breakpoints and sizes in pixels and page limits in millimetres, with a
 * reciprocal pair of 96-DPI factors between the two units. The private fields hold state for pane
 * animations, content and cell editing, card data JSON syncing, and text and cell selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelreLia.Abp.Localization;
using BelreLia.Commands;
using BelreLia.Controls;
using BelreLia.Core;
using BelreLia.Core.DataSource;
using BelreLia.Core.Printing;
using BelreLia.Core.Scripting;
using BelreLia.Core.Serialization;
using BelreLia.Core.Validation;
using BelreLia.Hosting;
using BelreLia.Models;
using BelreLia.Services;
using BelreLia.Services.Auth;
using BelreLia.Services.Fonts;

namespace BelreLia.ViewModels;

/// <summary>
/// Main shell view-model. Hosts the editor workspace: collapsible Toolbox /
/// Properties / Assistant panes around a central labelling area.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public StatusText property with change notification from this field;
    /// it starts empty rather than null.
    /// </summary>
    [ObservableProperty] private string _statusText = string.Empty;

    /// <summary>
    /// 组装设计器：集合与服务、事件订阅、面板，第一张空白标签，以及字体库和偏好的后台加载。
    /// </summary>
    public MainViewModel()
    {
        // All collections and services are created before the subscriptions below, because adding
        // handlers to an unassigned Elements, UndoStack or Assistant would throw a
        // NullReferenceException.
        _templateStores = new();
        _previewRuntimeCards = new();
        _allVariableItems = new();
        Documents = new();
        LabelCategories = new();
        // The shared list, so fonts registered later (uploads, remote downloads) show up here.
        FontFamilies = DesignerFonts.FontFamilyNames;
        SerialService = new SerialService();
        DataSourceService = new DataSourceService();
        ValidationService = new ValidationService();
        Elements = new();
        SelectedElements = new();
        DeleteButtonElements = new();
        UndoStack = new UndoRedoStack();
        TextAlignments = [TextAlignment.Left, TextAlignment.Center, TextAlignment.Right];
        VerticalAlignments = [VerticalAlignment.Top, VerticalAlignment.Center, VerticalAlignment.Bottom];
        TextWrappings = [TextWrapping.NoWrap, TextWrapping.Wrap];
        VariableFields = new();
        VariableRows = new();
        ScriptVariables = new();
        ScriptFunctions = new(ScriptFunctionCatalog.All);
        Localizer = Loc.Resolve()!;
        Assistant = new AssistantViewModel();

        // These handlers are attached only once the collections they watch exist, so later changes
        // to undo state, page elements or assistant properties reach this view-model.
        UndoStack.StateChanged += OnUndoStateChanged;
        Elements.CollectionChanged += OnPageElementsChanged;
        Assistant.PropertyChanged += OnStatusPanelPropertyChanged;
        // Login changes are followed only when an IAuthService is registered; without one,
        // OnCurrentUserChanged is never hooked up here.
        if (ServiceLocator.TryGetService<IAuthService>() is { } auth)
            auth.IsLoggedInChanged += OnCurrentUserChanged;
        // OnLanguageChanged is handed over as a callback together with the resolved localizer.
        LocalizedDefaults.Apply(Localizer, OnLanguageChanged);

        BuildPalettes();
        NewDocument();
        // The font task is discarded, so the constructor returns before fonts finish loading and
        // nothing here observes its exceptions.
        _ = LoadDesignerFontsAsync();
        // Unlike the font load, this task is kept in DesignerPreferencesLoad so it can be awaited
        // later.
        DesignerPreferencesLoad = LoadDesignerPreferencesAsync();
    }



    // ── Responsive pane layout ─────────────────────────────────────────────

    /// <summary>Pane content width used in the wide layout.</summary>
    public const double WidePaneContentWidth = 280;

    public const double PaneFullWidthMaxHostWidth = 600;

    public const double NarrowPaneMinContentWidth = 220;

    public const double CompactLandscapeMaxHostHeight = 600;

    public const double CompactLandscapePaneWidth = 240;

    /// <summary>
    /// Together with the two widths below, this bounds the toolbox tile layout: six tiles, each
    /// between 36 and 104 px wide.
    /// </summary>
    private const int ToolTileCount = 6;

    private const double MinToolTileWidth = 36;

    private const double MaxToolTileWidth = 104;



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

    public const double AppBarSingleRowMinWidth = 0;

    public const double CompactAppBarMaxWidth = 700;

    public const double AppBarPageTabsHeight = 44;

    // ── Template bar ───────────────────────────────────────────────────────


    public const double WideTemplateBarHeight = 90;

    public const double NarrowTemplateBarHeight = 80;


    private bool _templateBarAnimating;

    // ── Side panes ─────────────────────────────────────────────────────────





    private bool _propertiesPaneUserTouched;

    /// <summary>
    /// Nullable so it can hold a third state besides open and closed.
    /// </summary>
    private bool? _userWantsPropertiesOpen;

    private bool _applyingPropertiesDefault;

    private bool _settingPropertiesFromCode;


    private bool _propertiesAnimating;


    private bool _propertiesTargetOpen;

    private bool _lastIsWideLayout;

    private bool _lastIsPhoneFullWidthPane;

    private bool _lastIsCompactLandscape;

    public const double PaneHandleWidth = 12;


    // ── Linked numeric fields in the Properties panel ──────────────────────






    private double _statusBarHeight;

    private double _hostHeight;

    private bool _toolboxAnimating;

    /// <summary>
    /// One shared animation length of 225 ms for the snap animations.
    /// </summary>
    private const int SnapDurationMs = 225;

    /// <summary>
    /// One counter per animated area (toolbox, properties, template bar), each starting at zero.
    /// </summary>
    private int _toolboxSnapGeneration;

    private int _propertiesSnapGeneration;

    private int _templateBarSnapGeneration;

    // ── Remembered per-template content ────────────────────────────────────

    // In-memory store keyed by template id.
    private readonly Dictionary<Guid, List<ElementBase>> _templateStores;

    /// <summary>The active document.</summary>
    private LabelDocument? _activeDocument;

    /// <summary>
    /// Keeping the handler instances lets the same delegate be passed to -= later, since removing a
    /// handler needs an equal delegate.
    /// </summary>
    private NotifyCollectionChangedEventHandler? _pageTemplatesChangedHandler;

    private PropertyChangedEventHandler? _activeDocumentPropChangedHandler;

    // ── Cloud label ────────────────────────────────────────────────────────





    /// <summary>The preference key that persists the toolbar AutoSave switch
    /// across sessions.</summary>
    public const string AutoSavePreferenceKey = "autoSave";

    // ── Content edit ───────────────────────────────────────────────────────

    private bool _contentEditorUsesScript;

    private string? _contentEditBefore;

    /// <summary>
    /// A nullable tuple, so an uncaptured position stays distinct from a real (0, 0).
    /// </summary>
    private (double X, double Y)? _contentEditGeomBefore;

    private ElementBase? _contentEditorElement;

    private TableCell? _cellEditor;

    public const double WideAppBarExtrasMinWidth = 700;

    // ── Account / wallet / enterprise ──────────────────────────────────────










    // ── Data sources ───────────────────────────────────────────────────────


    private readonly HashSet<PageTemplate> _previewRuntimeCards;




    /// <summary>
    /// An Avalonia DispatcherTimer raises Tick on the UI dispatcher thread, so its handler may
    /// touch bound state directly.
    /// </summary>
    private DispatcherTimer? _cardDataJsonDebounce;

    private PageTemplate? _cardDataJsonApplyTarget;

    private bool _cardDataJsonAutoApplyPending;

    private bool _suppressCardDataJsonAutoApply;

    private bool _suppressCardDataJsonTextSync;



    private readonly ObservableCollection<VariableItem> _allVariableItems;

    private RecordCellItem? _editingCell;

    private VariableItem? _editingField;








    private DataSourceDefinition? _editingSource;









    // ── Editor ─────────────────────────────────────────────────────────────

    private const double MmPerPixel = 0.26458333333333334;


    private ElementBase? _lockWatched;

    private TableElement? _cellSelectionTable;

    /// <summary>
    /// Row and column default to 0 until an anchor is set.
    /// </summary>
    private int _cellAnchorRow;

    private int _cellAnchorCol;

    private int _charSelStart;

    private int _charSelLength;

    private int _fontLoadVersion;

    /// <summary>
    /// The toolkit generates the public PendingTool property from this field; null is a valid
    /// value.
    /// </summary>
    [ObservableProperty] private PlacementTool? _pendingTool;

    private DateTime? _evalClock;

    /// <summary>
    /// The toolkit generates the public VariablePageSize property from this field.
    /// </summary>
    [ObservableProperty] private RecordPageSizeOption? _variablePageSize;

    public const double ToastTickMs = 100;

    /// <summary>
    /// Caps the toast list at five entries; ToastTickMs gives a 100 ms tick.
    /// </summary>
    private const int MaxToasts = 5;




    private bool _isRulerPeek;


    /// <summary>
    /// 96 px per inch divided by 25.4 mm per inch; it is the reciprocal of MmPerPixel (25.4 / 96 =
    /// 0.2645833…), e.g. 10 mm × 3.7795 ≈ 37.8 px.
    /// </summary>
    private const double PxPerMm = 3.7795275590551185;

    /// <summary>
    /// At 96 DPI this is 240 × 0.2645833 = 63.5 mm.
    /// </summary>
    public const double WorkAreaMarginPx = 240;



    private PageTemplate? _watchedTemplate;

    // ── Export / page limits ───────────────────────────────────────────────




    public const double MinPageMm = 5;

    /// <summary>
    /// About 2000 × 3.7795 ≈ 7559 px at 96 DPI.
    /// </summary>
    public const double MaxPageMm = 2000;

    /// <summary>
    /// Half of MaxPageMm.
    /// </summary>
    public const double MaxCornerRadiusMm = 1000;

    /// <summary>
    /// About 378 px at 96 DPI.
    /// </summary>
    public const double MaxGridMm = 100;

    // ── Print layout ───────────────────────────────────────────────────────










}
