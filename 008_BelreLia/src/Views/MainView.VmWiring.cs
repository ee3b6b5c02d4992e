using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelreLia.Models;
using BelreLia.ViewModels;

namespace BelreLia.Views;

/// <summary>
/// 视图模型的变更通知：缩放、选区、元素列表、提示条、参考线。
/// </summary>
public partial class MainView : UserControl
{
    private static readonly IBrush GuideBrush = Brush.Parse("#FF00B0FF");
    private static readonly IBrush GuideSelectedBrush = Brush.Parse("#FFE5484D");

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.SelectedElement):
                WatchSelectionFrame();
                SyncPanelExpansion();
                // Linked width/height keep the proportions of the element now selected.
                RememberSizeRatio();
                break;
            case nameof(MainViewModel.FormatFontFamily):
                SyncFontPickerSelection();
                break;
            case nameof(MainViewModel.ZoomLevel):
                OnZoomLevelChanged();
                break;
            case nameof(MainViewModel.FitRequest):
                // Zoom-to-fit and a page switch both ask for a fresh fit.
                _userZoomed = false;
                FitToViewport();
                break;
            case nameof(MainViewModel.ActiveTemplate):
                WatchManualGuides();
                QueueTabIndicatorMove();
                break;
            case nameof(MainViewModel.PageWidthPx):
            case nameof(MainViewModel.PageHeightPx):
            case nameof(MainViewModel.CanvasContentWidthPx):
            case nameof(MainViewModel.CanvasContentHeightPx):
                RenderManualGuides();
                break;
            case nameof(MainViewModel.IsPhoneFormatBar):
                SyncAppBarQuickActionsPlacement();
                break;
            case nameof(MainViewModel.QuickPanel):
                SyncToolbarSwap();
                // A palette opened by the view model (after deselecting) sits under the app bar's palette button.
                SyncQuickPanelPlacement(Vm?.IsQuickPaletteOpen == true ? QuickPaletteButton : null);
                break;
            case nameof(MainViewModel.IsPreviewMode):
                UpdateCanvasOverlay(_lastMouse);
                break;
        }
    }

    /// <summary>
    /// 缩放变化：来自工具栏命令时保持视口中心不动；提交缩放（适应窗口、捏合、滚轮）时由调用方定位。
    /// </summary>
    private void OnZoomLevelChanged()
    {
        if (Vm is not { } vm) return;
        if (!_applyingZoomCommit && _initialFitDone && _canvasScroll is { } sc
            && Math.Abs(vm.ZoomLevel - _lastAppliedZoom) > 1e-9)
        {
            _userZoomed = true;
            var view = sc.Viewport;
            var centre = new Point(view.Width / 2, view.Height / 2);
            var content = ViewportToContent(centre, _lastAppliedZoom);
            _lastAppliedZoom = vm.ZoomLevel;
            ScrollContentPointTo(content, centre, vm.ZoomLevel);
        }
        else if (!_initialFitDone)
        {
            _lastAppliedZoom = vm.ZoomLevel;
        }
        RenderManualGuides();
        UpdateCanvasOverlay(_lastMouse);
    }

    private void OnElementsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The hidden element list drops a moved row's selection (z-order, list reorder): its
        // selection changes are ignored until the moves are done, then it follows the canvas again.
        if (e.Action == NotifyCollectionChangedAction.Move && !_syncingElementList)
        {
            _syncingElementList = true;
            Dispatcher.UIThread.Post(() => { _syncingElementList = false; SyncElementListSelection(); });
        }
        UpdateCanvasOverlay(_lastMouse);
    }

    private void OnSelectionCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A new selection ends an inline edit, except while a double tap is opening one.
        if (!_suppressCloseInlineEditOnSelectionChange) CloseInlineEdit();
        SyncElementListSelection();
        UpdateCanvasOverlay(_lastMouse);
    }

    private void OnToastsChanged(object? sender, NotifyCollectionChangedEventArgs e) => SyncToastTimer();

    /// <summary>有提示条时按 ToastTickMs 推进它们的倒计时，没有时停表。</summary>
    private void SyncToastTimer()
    {
        if (_subscribedVm is not { Toasts.Count: > 0 })
        {
            _toastTimer?.Stop();
            return;
        }
        if (_toastTimer is null)
        {
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(MainViewModel.ToastTickMs) };
            _toastTimer.Tick += (_, _) =>
            {
                long now = Environment.TickCount64;
                double elapsed = now - _toastLastTickMs;
                _toastLastTickMs = now;
                _subscribedVm?.TickToasts(elapsed);
            };
        }
        if (!_toastTimer.IsEnabled)
        {
            _toastLastTickMs = Environment.TickCount64;
            _toastTimer.Start();
        }
    }

    // ── 元素列表 ──

    /// <summary>列表选中 → 画布选区。</summary>
    private void OnElementListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncingElementList || _elementList?.SelectedItems is not { } items || Vm is not { } vm) return;
        _syncingElementList = true;
        try { vm.SetSelection(items.OfType<ElementBase>().ToList()); }
        finally { _syncingElementList = false; }
    }

    /// <summary>画布选区 → 列表选中。</summary>
    private void SyncElementListSelection()
    {
        if (_syncingElementList || _elementList?.SelectedItems is not { } items || Vm is not { } vm) return;
        _syncingElementList = true;
        try
        {
            items.Clear();
            foreach (var el in vm.SelectedElements) items.Add(el);
        }
        finally { _syncingElementList = false; }
    }

    /// <summary>双击元素名开始改名。</summary>
    private void OnElementNamePressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.ClickCount < 2 || sender is not Control { DataContext: ElementBase el } row || el.IsEditingName) return;
        el.IsEditingName = true;
        e.Handled = true;
        Dispatcher.UIThread.Post(() =>
        {
            var tb = row.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
            tb?.Focus();
            tb?.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    private void OnElementNameGotFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is not Control { DataContext: ElementBase el }) return;
        _nameEditElement = el;
        _nameEditOriginal = el.Name;
    }

    /// <summary>失焦提交改名（可撤销）。</summary>
    private void OnElementNameLostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is not TextBox { DataContext: ElementBase el } tb) return;
        el.IsEditingName = false;
        if (ReferenceEquals(el, _nameEditElement))
            Vm?.CommitRename(el, _nameEditOriginal, tb.Text);
        _nameEditElement = null;
        _nameEditOriginal = null;
    }

    /// <summary>属性面板内容框：聚焦开始内容编辑、失焦提交（与画布内联编辑同一路径，可撤销）。</summary>
    private void OnContentBoxGotFocus(object? sender, FocusChangedEventArgs e)
    {
        if (Vm?.SelectedElement is not { } el) return;
        _contentBoxElement = el;
        Vm.BeginContentEdit(el);
    }

    private void OnContentBoxLostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (_contentBoxElement is not { } el || Vm is null) return;
        _contentBoxElement = null;
        // 输入时已逐字写回元素，提交取元素的「内容源头」，不取可能已换绑到别的元素的框内文字。
        Vm.CommitContentEdit(el, MainViewModel.ContentSourceOf(el));
    }

    private void OnElementLockPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: ElementBase el }) return;
        Vm?.ToggleElementLock(el);
        e.Handled = true;
    }

    private void OnElementVisiblePressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: ElementBase el }) return;
        Vm?.ToggleElementVisible(el);
        e.Handled = true;
    }

    // ── 参考线 ──

    /// <summary>跟随当前卡片的参考线集合与每条线的位置。</summary>
    private void WatchManualGuides()
    {
        var tpl = Vm?.ActiveTemplate;
        if (!ReferenceEquals(tpl, _watchedGuideTemplate))
        {
            if (_watchedGuideTemplate is not null)
                _watchedGuideTemplate.Guides.CollectionChanged -= OnManualGuidesChanged;
            _watchedGuideTemplate = tpl;
            if (tpl is not null)
                tpl.Guides.CollectionChanged += OnManualGuidesChanged;
        }
        foreach (var guide in _subscribedGuides)
            guide.PropertyChanged -= OnManualGuidePropertyChanged;
        _subscribedGuides.Clear();
        if (tpl is not null)
        {
            foreach (var guide in tpl.Guides)
            {
                guide.PropertyChanged += OnManualGuidePropertyChanged;
                _subscribedGuides.Add(guide);
            }
        }
        if (_selectedGuide is not null && tpl?.Guides.Contains(_selectedGuide) != true)
            _selectedGuide = null;
        RenderManualGuides();
    }

    private void OnManualGuidesChanged(object? sender, NotifyCollectionChangedEventArgs e) => WatchManualGuides();

    private void OnManualGuidePropertyChanged(object? sender, PropertyChangedEventArgs e) => RenderManualGuides();

    /// <summary>参考线画在纸张坐标里，横贯整个画布内容，线宽保持 1 屏幕像素。</summary>
    private void RenderManualGuides()
    {
        if (_manualGuideLayer is null) return;
        _manualGuideLayer.Children.Clear();
        if (Vm is not { } vm || _watchedGuideTemplate is null) return;
        double t = 1 / Math.Max(vm.ZoomLevel, 0.01);
        double width = Math.Max(vm.CanvasContentWidthPx, vm.PageWidthPx);
        double height = Math.Max(vm.CanvasContentHeightPx, vm.PageHeightPx);
        double left = -(width - vm.PageWidthPx) / 2;
        double top = -(height - vm.PageHeightPx) / 2;
        foreach (var guide in _watchedGuideTemplate.Guides)
        {
            bool vertical = guide.Orientation == GuideOrientation.Vertical;
            var line = new Rectangle
            {
                Fill = ReferenceEquals(guide, _selectedGuide) ? GuideSelectedBrush : GuideBrush,
                Width = vertical ? t : width,
                Height = vertical ? height : t,
            };
            Canvas.SetLeft(line, vertical ? guide.PositionPx - t / 2 : left);
            Canvas.SetTop(line, vertical ? top : guide.PositionPx - t / 2);
            _manualGuideLayer.Children.Add(line);
        }
    }
}
