/*
 * Handles the change hooks that CommunityToolkit generates for this view model's observable
 * properties. Most hooks raise change notifications for computed properties that depend on the
 * changed value; some also change related state. A selection change moves the content-editor
 * subscription to the new element, opens or closes quick panels and clears a table cell selection
 * that no longer applies. A host width change recomputes the responsive layout by comparing the
 * current layout flags with the ones stored on the previous call. Card data JSON edits are
 * debounced through a DispatcherTimer, and every print setting leads to RaisePrintLayoutChanged.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Material.Icons;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Core;
using BelreLia.Core.Preferences;
using BelreLia.Core.Printing;
using BelreLia.Core.Rfid;
using BelreLia.Core.Serialization;
using BelreLia.Models;
using BelreLia.Services;
using BelreLia.ViewModels;
using FontManagement;
using IOPath = System.IO.Path;

namespace BelreLia.ViewModels;

/// <summary>
/// 主视图模型。
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Print layout settings start at 3 mm margin and spacing and one copy; the generated hooks for
    /// margin, spacing and copies below call RaisePrintLayoutChanged.
    /// </summary>
    [ObservableProperty] private double _printMarginMm = 3;
    [ObservableProperty] private double _printSpacingXMm = 3;
    [ObservableProperty] private double _printSpacingYMm = 3;
    [ObservableProperty] private int _printCopies = 1;
    [ObservableProperty] private int _printSheetIndex;
    /// <summary>
    /// Starts true, so the shape tab is active; its hook inverts this value to highlight the icon
    /// category tabs.
    /// </summary>
    [ObservableProperty] private bool _isShapePaletteTabActive = true;


    /// <summary>
    /// StatusBarLeft and its display form are built from StatusText, so both must be refreshed
    /// whenever the text changes.
    /// </summary>
    partial void OnStatusTextChanged(string value)
    {
        OnPropertyChanged(nameof(StatusBarLeft));
        OnPropertyChanged(nameof(StatusBarLeftDisplay));
    }

    /// <summary>
    /// The handler is detached from the previous element before the field is replaced; otherwise
    /// that element would keep calling OnContentEditorElementPropertyChanged after it is
    /// deselected.
    /// </summary>
    partial void OnSelectedElementChanged(ElementBase? value)
    {
        if (_contentEditorElement is not null)
            _contentEditorElement.PropertyChanged -= OnContentEditorElementPropertyChanged;

        _contentEditorElement = value;
        // Script editing is used for anything that is not a TextElement, including null, and for a
        // TextElement whose Script is not blank. A text element with an empty Script therefore
        // edits its plain content.
        _contentEditorUsesScript = value is not TextElement || !string.IsNullOrWhiteSpace(value.Script);

        if (_contentEditorElement is not null)
            _contentEditorElement.PropertyChanged += OnContentEditorElementPropertyChanged;

        OnPropertyChanged(nameof(ElementContentEditorText));
        OnPropertyChanged(nameof(SelectedInfo));
        OnPropertyChanged(nameof(SelectedX));
        OnPropertyChanged(nameof(SelectedY));
        OnPropertyChanged(nameof(SelectedWidth));
        OnPropertyChanged(nameof(SelectedHeight));
        OnPropertyChanged(nameof(SelectedRotation));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(IsRfidSettingsVisible));
        OnPropertyChanged(nameof(IsToolboxRowVisible));
        OnPropertyChanged(nameof(IsFormatBarRowVisible));
        OnPropertyChanged(nameof(IsTextSelected));
        OnPropertyChanged(nameof(IsBarcodeSelected));
        OnPropertyChanged(nameof(IsShapeSelected));
        OnPropertyChanged(nameof(IsTableSelected));
        OnPropertyChanged(nameof(IsLineSelected));
        OnPropertyChanged(nameof(ShowsFontGroup));
        OnPropertyChanged(nameof(ShowsFallbackColorGroup));
        OnPropertyChanged(nameof(ShowsLayoutButton));
        OnPropertyChanged(nameof(ShowPhoneFormatActionsRow));
        OnPropertyChanged(nameof(SelectedLineStyleIndex));
        OnPropertyChanged(nameof(IsSerialSelected));
        OnPropertyChanged(nameof(IsImageSelected));
        OnPropertyChanged(nameof(IsIconSelected));
        OnPropertyChanged(nameof(SelectedIconName));
        OnPropertyChanged(nameof(IsBorderElementSelected));
        OnPropertyChanged(nameof(ShowDataBinding));
        OnPropertyChanged(nameof(HasElementPropsCard));

        // If the element properties panel is open but the new selection has no properties card,
        // the panel is closed so that it does not show an empty card.
        if (QuickPanel == QuickPanelKind.ElementProps && !HasElementPropsCard)
            QuickPanel = QuickPanelKind.None;

        // Selecting an element closes the element palette. Clearing the selection opens the
        // palette, but only when no other quick panel is showing, so an open list or data panel
        // stays open.
        if (value is not null)
        {
            if (QuickPanel == QuickPanelKind.ElementPalette)
                QuickPanel = QuickPanelKind.None;
        }
        else if (QuickPanel == QuickPanelKind.None)
        {
            QuickPanel = QuickPanelKind.ElementPalette;
        }
        // Format state and the script preview are refreshed after the quick panel logic, so they
        // read the new selection.
        RaiseFormatChanged();
        RefreshScriptPreview();
        OnPropertyChanged(nameof(StatusBarLeft));
        OnPropertyChanged(nameof(StatusBarLeftDisplay));
        OnPropertyChanged(nameof(PositionText));
        OnPropertyChanged(nameof(SelectedXmm));
        OnPropertyChanged(nameof(SelectedYmm));
        OnPropertyChanged(nameof(SelectedWidthMm));
        OnPropertyChanged(nameof(SelectedHeightMm));
        OnPropertyChanged(nameof(SelectedTable));
        OnPropertyChanged(nameof(LineStartXmm));
        OnPropertyChanged(nameof(LineStartYmm));
        OnPropertyChanged(nameof(LineEndXmm));
        OnPropertyChanged(nameof(LineEndYmm));
        OnPropertyChanged(nameof(LineAngle));
        OnPropertyChanged(nameof(LineLengthMm));
        OnPropertyChanged(nameof(LineInfoText));

        // The cell selection is dropped unless the new selection is the same table that owns it. A
        // non-table selection gives null here, which clears an existing cell selection; when no
        // cell selection exists, both sides are null and nothing happens.
        if (!ReferenceEquals(_cellSelectionTable, value as TableElement))
            ClearCellSelection();

        // The lock watch follows the new element, and the delete command's can-execute state is
        // re-evaluated for it.
        WatchElementLock(value);
        RaiseDeleteCanExecute();

        // The properties pane is opened only when an element is selected; deselecting leaves the
        // pane as it is.
        if (value is not null)
            EnsurePropertiesOpen();
    }

    partial void OnZoomLevelChanged(double value)
    {
        OnPropertyChanged(nameof(ZoomDisplay));
        OnPropertyChanged(nameof(OverlayStrokeThickness));
    }

    /// <summary>
    /// Inline canvas editing changes the properties pane margins and the status bar text.
    /// </summary>
    partial void OnIsCanvasInlineEditingChanged(bool value)
    {
        OnPropertyChanged(nameof(PropertiesPanelMargin));
        OnPropertyChanged(nameof(PropertiesBottomHandleMargin));
        OnPropertyChanged(nameof(StatusBarLeftDisplay));
    }

    partial void OnPropertiesPaneHeightChanged(double value)
    {
        OnPropertyChanged(nameof(PaneHeightOrAuto));
        RaiseResponsiveLayoutChanged();
    }

    /// <summary>
    /// The wide flag is read once at the start so that every decision below uses the same value,
    /// even though later steps change pane state.
    /// </summary>
    partial void OnHostWidthChanged(double value)
    {
        bool wide = IsWideLayout;

        NotifyMyLabelsCardGeometryChanged();

        // Until the user toggles the properties pane, it follows DefaultPropertiesOpen. Once the
        // user has chosen, a wide layout restores that choice, with the default used if no choice
        // is stored. The async call is not awaited, so the layout update continues at once.
        if (!_propertiesPaneUserTouched && IsPropertiesOpen != DefaultPropertiesOpen)
        {
            ApplyDefaultPropertiesOpen();
        }
        else if (wide && IsPropertiesOpen != (_userWantsPropertiesOpen ?? DefaultPropertiesOpen))
        {
            _ = SetPropertiesOpenAsync(_userWantsPropertiesOpen ?? DefaultPropertiesOpen);
        }

        // widthCrossed is true only on a wide-to-narrow transition, and phoneModeChanged only on
        // entering phone full-width mode. The stored flags are updated on every call, so each call
        // compares against the previous one.
        bool widthCrossed = _lastIsWideLayout && !wide;
        _lastIsWideLayout = wide;
        bool phoneModeChanged = IsPhoneFullWidthPane && !_lastIsPhoneFullWidthPane;
        _lastIsPhoneFullWidthPane = IsPhoneFullWidthPane;

        bool compactLandscape = IsCompactLandscape;
        bool orientationChanged = compactLandscape != _lastIsCompactLandscape;
        _lastIsCompactLandscape = compactLandscape;

        OnPropertyChanged(nameof(IsWideLayout));
        OnPropertyChanged(nameof(ShowWideAppBarExtras));
        OnPropertyChanged(nameof(ShowPaneToggles));
        OnPropertyChanged(nameof(ShowPointsBadge));

        // Shrinking out of wide layout collapses the toolbox. The properties pane is also
        // collapsed, except in phone full-width mode, where it is shown as a bottom sheet.
        if (widthCrossed)
        {
            _ = SetToolboxOpenAsync(false);
            if (!IsPhoneFullWidthPane)
                _ = SetPropertiesOpenAsync(false);
        }

        // Widths are not written while a pane animation is running, so the animation's own width
        // updates are not overwritten mid-way.
        if (!_propertiesAnimating)
        {
            PropertiesWidth = IsPhoneFullWidthPane || IsPropertiesOpen
                ? PropertiesExpandedWidth
                : CollapsedPaneWidth;

            // In phone mode a closed pane has height 0. An open pane is reset to
            // PhonePaneDefaultHeight when phone mode has just begun or when the stored height is
            // outside (0, PhonePaneMaxHeight]; for example, a stored height of 0 becomes the
            // default.
            if (IsPhoneFullWidthPane)
            {
                if (!IsPropertiesOpen)
                    PropertiesPaneHeight = 0;
                else if (phoneModeChanged || _propertiesPaneHeight <= 0 || _propertiesPaneHeight > PhonePaneMaxHeight)
                    PropertiesPaneHeight = PhonePaneDefaultHeight;
            }
        }

        if (!_toolboxAnimating)
            ToolboxWidth = IsToolboxOpen ? ToolboxExpandedWidth : CollapsedPaneWidth;

        // The assistant gets the new width together with the last known host height and the
        // recomputed wide flag.
        Assistant.SetHostSize(value, _hostHeight, IsWideLayout);

        OnPropertyChanged(nameof(AppBarMenuRow));
        NotifyAppBarQuickActionsChanged();
        OnPropertyChanged(nameof(AppBarMenuColumn));
        OnPropertyChanged(nameof(AppBarMenuColumnSpan));
        OnPropertyChanged(nameof(IsAppBarSingleRow));
        OnPropertyChanged(nameof(IsCompactAppBar));
        OnPropertyChanged(nameof(ToolboxExpandedWidth));
        OnPropertyChanged(nameof(PropertiesExpandedWidth));
        OnPropertyChanged(nameof(IsPhoneFullWidthPane));
        OnPropertyChanged(nameof(IsCompactLandscape));
        OnPropertyChanged(nameof(ToolTileWidth));
        OnPropertyChanged(nameof(ToolboxTilesMaxWidth));
        OnPropertyChanged(nameof(IsPhoneFormatBar));
        OnPropertyChanged(nameof(IsToolboxRowVisible));
        OnPropertyChanged(nameof(IsFormatBarRowVisible));
        OnPropertyChanged(nameof(ToolboxColumnWidth));
        OnPropertyChanged(nameof(ToolboxToolsDock));
        OnPropertyChanged(nameof(ToolboxVerticalScrollVisibility));
        OnPropertyChanged(nameof(NarrowPaneContentWidth));
        OnPropertyChanged(nameof(PaneContentWidth));
        OnPropertyChanged(nameof(PaneHeightOrAuto));
        OnPropertyChanged(nameof(PaneVerticalAlignment));
        OnPropertyChanged(nameof(PropertiesPaneBorderThickness));
        OnPropertyChanged(nameof(ShowPropertiesEdgeHandle));
        OnPropertyChanged(nameof(PhonePaneDefaultHeight));
        OnPropertyChanged(nameof(PhonePaneMaxHeight));

        OnPropertyChanged(nameof(IsNarrowLayout));
        OnPropertyChanged(nameof(DocTabsMinHeight));
        OnPropertyChanged(nameof(TemplateBarPadding));
        OnPropertyChanged(nameof(TemplateBarMinHeight));

        // Wide layout always shows the template bar. In narrow layout the bar is changed only when
        // the compact-landscape state flips: it hides in landscape and shows otherwise. Without a
        // flip, the bar keeps whatever state the user left it in.
        if (IsWideLayout)
        {
            IsTemplateBarOpen = true;
        }
        else if (orientationChanged)
        {
            IsTemplateBarOpen = !compactLandscape;
        }

        // A closed template bar gets height 0; an open one uses the wide or narrow height for the
        // current layout.
        TemplateBarHeight = IsTemplateBarOpen
            ? (IsWideLayout ? WideTemplateBarHeight : NarrowTemplateBarHeight)
            : 0;

        RaiseResponsiveLayoutChanged();
    }

    /// <summary>
    /// Status bar visibility depends on whether the toolbox is open.
    /// </summary>
    partial void OnIsToolboxOpenChanged(bool value) => OnPropertyChanged(nameof(IsStatusBarVisible));

    partial void OnToolboxWidthChanged(double value) => RaiseResponsiveLayoutChanged();

    /// <summary>
    /// A different page size changes how many records each page holds, so the record navigation
    /// state is recomputed.
    /// </summary>
    partial void OnVariablePageSizeChanged(RecordPageSizeOption value)
    {
        RefreshRecordNavigationState();
    }

    /// <summary>
    /// The change counts as user intent only when it does not come from applying the default or
    /// from code. The _propertiesPaneUserTouched and _userWantsPropertiesOpen values set here are
    /// what OnHostWidthChanged checks.
    /// </summary>
    partial void OnIsPropertiesOpenChanged(bool value)
    {
        // 记录用户意图。
        if (!_applyingPropertiesDefault && !_settingPropertiesFromCode)
        {
            _propertiesPaneUserTouched = true;
            _userWantsPropertiesOpen = value;
        }
        // The target open state is recorded for every change, whatever its source, and closing the
        // pane also closes the assistant.
        _propertiesTargetOpen = value;
        if (!value)
            Assistant.Close();

        OnPropertyChanged(nameof(IsStatusBarVisible));
        OnPropertyChanged(nameof(IsPropertiesAppBarActive));
    }

    partial void OnPropertiesWidthChanged(double value) => RaiseResponsiveLayoutChanged();

    /// <summary>
    /// The quick panel kind controls which quick panel flags, toolbars and tab indicators are
    /// active, so all of them are refreshed together.
    /// </summary>
    partial void OnQuickPanelChanged(QuickPanelKind value)
    {
        OnPropertyChanged(nameof(IsQuickPaletteOpen));
        OnPropertyChanged(nameof(IsQuickListOpen));
        OnPropertyChanged(nameof(IsQuickDataOpen));
        OnPropertyChanged(nameof(IsQuickPropsOpen));
        OnPropertyChanged(nameof(IsFormatToolbarVisible));
        OnPropertyChanged(nameof(IsToolboxRowVisible));
        OnPropertyChanged(nameof(IsFormatBarRowVisible));
        NotifyAppBarQuickActionsChanged();
        OnPropertyChanged(nameof(IsToolboxTabActive));
        OnPropertyChanged(nameof(IsPropertiesTabActive));
        OnPropertyChanged(nameof(PropertiesTabIndex));
    }

    /// <summary>
    /// Each toggle is written to the designer preference store immediately, besides refreshing the
    /// state text.
    /// </summary>
    partial void OnAutoSaveEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(AutoSaveStateText));
        DesignerPreferenceStore.Set(AutoSavePreferenceKey, value);
    }

    partial void OnHasWalletInfoChanged(bool value) => OnPropertyChanged(nameof(ShowPointsBadge));

    partial void OnScriptPreviewChanged(string value)
    {
        OnPropertyChanged(nameof(ElementEditHint));
        OnPropertyChanged(nameof(StatusBarLeftDisplay));
    }

    /// <summary>
    /// Entering JSON mode stops any pending auto-apply. Leaving JSON mode flushes pending edits so
    /// they are not lost when the editor switches to table view.
    /// </summary>
    partial void OnIsCardDataJsonModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsCardDataTableMode));
        OnPropertyChanged(nameof(CardDataViewToggleLabel));
        if (value)
            StopCardDataJsonAutoApply();
        else
            FlushCardDataJsonAutoApply();
    }

    /// <summary>
    /// Database mode and external API mode exclude each other. Turning one on sets the other to
    /// false; that hook then runs with false and changes nothing more, so the two hooks do not
    /// loop.
    /// </summary>
    partial void OnIsCardDataDatabaseModeChanged(bool value)
    {
        if (value) IsCardDataExternalApiMode = false;
        OnPropertyChanged(nameof(IsCardDataTableMode));
        OnPropertyChanged(nameof(IsCardDataSummaryVisible));
        OnPropertyChanged(nameof(IsCardDataTitleVisible));
    }

    partial void OnIsCardDataExternalApiModeChanged(bool value)
    {
        if (value) IsCardDataDatabaseMode = false;
        OnPropertyChanged(nameof(IsCardDataTableMode));
        OnPropertyChanged(nameof(IsCardDataSummaryVisible));
        OnPropertyChanged(nameof(IsCardDataTitleVisible));
    }

    /// <summary>
    /// Edits are ignored while auto-apply is suppressed or outside JSON mode. The template being
    /// edited is captured so that an apply is skipped if the user switches templates before the
    /// delay ends.
    /// </summary>
    partial void OnCardDataJsonChanged(string value)
    {
        if (_suppressCardDataJsonAutoApply || !IsCardDataJsonMode) return;
        _cardDataJsonApplyTarget = ActiveTemplate;
        _cardDataJsonAutoApplyPending = true;
        // Off the UI thread, or with no running application, no timer is started and only the
        // pending flag remains set.
        if (Application.Current is null || !Dispatcher.UIThread.CheckAccess()) return;
        // The timer is created once and reused. Its Tick stops it first, so it fires only once per
        // burst of edits, then applies only if JSON mode is still on and the same template is
        // active.
        if (_cardDataJsonDebounce is null)
        {
            _cardDataJsonDebounce = new DispatcherTimer { Interval = CardDataJsonAutoApplyDelay };
            _cardDataJsonDebounce.Tick += (_, _) =>
            {
                _cardDataJsonDebounce.Stop();
                _cardDataJsonAutoApplyPending = false;
                if (!IsCardDataJsonMode || !ReferenceEquals(_cardDataJsonApplyTarget, ActiveTemplate)) return;
                ApplyCardDataJsonCore(auto: true);
            };
        }
        // Stopping and then starting the timer restarts the delay, so each further edit postpones
        // the apply by CardDataJsonAutoApplyDelay.
        _cardDataJsonDebounce.Stop();
        _cardDataJsonDebounce.Start();
    }

    /// <summary>
    /// The variable filter is applied to the list first, and then HasVariableFilter is notified.
    /// </summary>
    partial void OnVariableFilterChanged(string value)
    {
        ApplyVariableFilter();
        OnPropertyChanged(nameof(HasVariableFilter));
    }

    partial void OnVariableStatusChanged(string value) => OnPropertyChanged(nameof(HasVariableStatus));

    /// <summary>
    /// The dirty flag is shown in the left status bar text.
    /// </summary>
    partial void OnIsDirtyChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusBarLeft));
        OnPropertyChanged(nameof(StatusBarLeftDisplay));
    }

    partial void OnPendingToolChanged(PlacementTool value)
    {
        OnPropertyChanged(nameof(IsPlacing));
        OnPropertyChanged(nameof(PlacementHint));
        OnPropertyChanged(nameof(IsTextToolActive));
        OnPropertyChanged(nameof(IsBarcodeToolActive));
        OnPropertyChanged(nameof(IsImageToolActive));
        OnPropertyChanged(nameof(IsTableToolActive));
        OnPropertyChanged(nameof(IsShapeToolActive));
        OnPropertyChanged(nameof(IsLineToolActive));
        OnPropertyChanged(nameof(IsSerialToolActive));
        OnPropertyChanged(nameof(IsIconToolActive));
        OnPropertyChanged(nameof(IsTextGroupActive));
        OnPropertyChanged(nameof(IsShapeOrIconToolActive));
        // A null tool means placement ended. Otherwise the placement hint is joined with a
        // localized cancel hint. Setting StatusText also runs OnStatusTextChanged, which refreshes
        // the status bar.
        StatusText = value is null
            ? "已退出放置模式"
            : $"{PlacementHint}{Loc.T("Msg:DocEscOrRightClickCancel")}";
    }
    /// <summary>
    /// Preview mode hides editing aids such as the grid, rulers and format toolbar, so all of them
    /// are refreshed.
    /// </summary>
    partial void OnIsPreviewModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCanvasGrid));
        OnPropertyChanged(nameof(ShowRulers));
        OnPropertyChanged(nameof(RulerOpacity));
        OnPropertyChanged(nameof(IsFormatToolbarVisible));
        OnPropertyChanged(nameof(IsToolboxRowVisible));
        OnPropertyChanged(nameof(IsFormatBarRowVisible));
        NotifyAppBarQuickActionsChanged();
    }

    /// <summary>
    /// Rulers are shown only when this flag allows them, so their opacity and the ruler button's
    /// opacity are refreshed as well.
    /// </summary>
    partial void OnIsRulerVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowRulers));
        OnPropertyChanged(nameof(RulerOpacity));
        OnPropertyChanged(nameof(RulerButtonOpacity));
    }

    /// <summary>
    /// Every print setting hook below only raises the shared print layout notification.
    /// </summary>
    partial void OnPrintPaperIndexChanged(int value) => RaisePrintLayoutChanged();

    partial void OnPrintAutoArrangeChanged(bool value) => RaisePrintLayoutChanged();

    partial void OnPrintRowsChanged(int value) => RaisePrintLayoutChanged();

    partial void OnPrintColumnsChanged(int value) => RaisePrintLayoutChanged();

    partial void OnPrintMarginMmChanged(double value) => RaisePrintLayoutChanged();

    partial void OnPrintSpacingXMmChanged(double value) => RaisePrintLayoutChanged();

    partial void OnPrintSpacingYMmChanged(double value) => RaisePrintLayoutChanged();

    partial void OnPrintCopiesChanged(int value) => RaisePrintLayoutChanged();

    /// <summary>
    /// The icon palette tab is the opposite of the shape tab, so the icon category tabs are
    /// highlighted when the shape tab becomes inactive.
    /// </summary>
    partial void OnIsShapePaletteTabActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(IsIconPaletteTabActive));
        SetIconCategoryTabsHighlighted(!value);
    }
}
