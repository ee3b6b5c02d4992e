/*
 * Handles the main view's viewport events: size changes go to the view model, and scroll and
 * layout changes redraw the canvas overlay, apply any pending centring and refit the canvas. The
 * handlers share state held in MainView's fields: _lastMouse, _pendingCenter, _paneFreezeViewport,
 * _lastFitViewport, _initialFitDone and _userZoomed. Load wiring hooks SelectionOverlay stroke
 * refresh and starts wallet and enterprise-space loading. Overlay menu events are forwarded to the
 * existing click handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons.Avalonia;
using BelreLia;
using BelreLia.Hosting;
using BelreLia.Services;
using BelreLia.Services.Platform;
using BelreLia.ViewModels;
using System;
using System.Net.Http;
using System.Text.Json;
using SkiaSharp;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    // 悬停光晕颜色（固定字面量）。
    private static readonly Color HoverGlowColor = Color.Parse("#804FC3F7");


    // 悬停光标——固定枚举型，复用单例，免每次 mouse-move 命中控制点时重建 Cursor。
    private static readonly Cursor CursorDefault = new(StandardCursorType.Arrow);
    private static readonly Cursor CursorMove = new(StandardCursorType.SizeAll);
    private static readonly Cursor CursorTL = new(StandardCursorType.TopLeftCorner);
    private static readonly Cursor CursorTR = new(StandardCursorType.TopRightCorner);
    private static readonly Cursor CursorBL = new(StandardCursorType.BottomLeftCorner);
    private static readonly Cursor CursorBR = new(StandardCursorType.BottomRightCorner);
    private static readonly Cursor CursorNS = new(StandardCursorType.SizeNorthSouth);
    private static readonly Cursor CursorWE = new(StandardCursorType.SizeWestEast);
    /// <summary>
    /// Rotation handles use the same Hand cursor type as CursorHand, so the two look identical on
    /// screen.
    /// </summary>
    private static readonly Cursor CursorRotate = new(StandardCursorType.Hand);
    private static readonly Cursor CursorIBeam = new(StandardCursorType.Ibeam);
    private static readonly Cursor CursorHand = new(StandardCursorType.Hand);
    private static readonly Cursor CursorCross = new(StandardCursorType.Cross);

    // 长按阈值。
    private static readonly TimeSpan LongPressDuration = TimeSpan.FromMilliseconds(500);

    // 把手画刷：空闲 / 即将打开。
    private static readonly IBrush GripIdleBrush = Brush.Parse("#33000000");
    private static readonly IBrush GripWillOpenBrush = Brush.Parse("#594AE2");

    /// <summary>
    /// Filter for the image file picker; the dialog offers only the extensions listed in Patterns
    /// under the 图片 label.
    /// </summary>
    private static readonly FilePickerFileType ImageFileType = new("图片")
    {
        Patterns =
        [
            "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp", "*.tif", "*.tiff"
        ]
    };

    private void OnSizeChanged(object? _, SizeChangedEventArgs e)
    {
        // The null-conditional skips the view model before DataContext is set, but SyncNarrowClass
        // still runs either way.
        Vm?.SetHostSize(e.NewSize.Width, e.NewSize.Height);
        SyncNarrowClass();              // ← 竖屏折叠
    }

    private void OnAttachedToVisualTree(object? _, VisualTreeAttachmentEventArgs __)
    {
        // 在窗口层以隧道方式最先接收指针按下（已处理的事件也接收）。
        var top = TopLevel.GetTopLevel(this);
        // With no top level, the tunnel handler can't be registered, so the method simply returns.
        if (top is null) return;
        // Removing first keeps repeated visual-tree attachments from registering the handler
        // twice.
        top.RemoveHandler(InputElement.PointerPressedEvent, OnIosImePrimePressed);
        top.AddHandler(InputElement.PointerPressedEvent, OnIosImePrimePressed,
            RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>
    /// Scrolling moves the canvas under a still pointer, so the overlay is redrawn at the last
    /// known pointer position.
    /// </summary>
    private void OnScrollChanged(object? _, ScrollChangedEventArgs __) => UpdateCanvasOverlay(_lastMouse);

    private void OnScrollPropertyChanged(object? _, AvaloniaPropertyChangedEventArgs e)
    {
        // A centring request made before the content is measured is retried here once the scroll
        // extent changes.
        if (e.Property == ScrollViewer.ExtentProperty && _pendingCenter)
            ApplyPendingCenter();
    }

    private void OnViewportLayoutChanged(object? _, EventArgs __)
    {
        SyncCanvasContentSize();
        if (_pendingCenter) ApplyPendingCenter();
        // 视口动画期间缓冲所有视口变化（zoom/reflow/scroll/position-clamp），
        // AutoOpenPane 完成动画后统一 fit 一次。
        if (Vm?.IsPaneAutoOpening == true)
        {
            var vp = _canvasScroll.Viewport;
            // The viewport counts as settled when two layout passes agree within 0.5 on both
            // sides. For example, 800×600 followed by 800.3×600 ends auto-opening, records the fit
            // baseline and falls through to a single refit.
            if (Math.Abs(vp.Width - _paneFreezeViewport.Width) < 0.5 &&
                Math.Abs(vp.Height - _paneFreezeViewport.Height) < 0.5)
            {
                _lastFitViewport = vp;
                Vm!.EndPaneAutoOpening();
            }
            else
            {
                // 动画中间值/延迟值：更新冻结基线等下一次
                _paneFreezeViewport = vp;
                // While the size is still moving, centring is dropped and the refit is skipped
                // until the size stabilises.
                _pendingCenter = false;
                return;
            }
        }
        RefitIfViewportChanged();
    }

    private void OnMainViewLoaded(object? _, RoutedEventArgs __)
    {
        UpdateCanvasOverlay(_lastMouse);
        TryInitialFit();
        // SelectionOverlay 布局更新后按当前缩放刷新勾线宽度。
        var selOverlay = this.FindControl<ItemsControl>("SelectionOverlay");
        if (selOverlay != null)
        {
            // The stroke width depends on the current zoom, so it is reapplied after every
            // SelectionOverlay layout pass.
            selOverlay.LayoutUpdated += (_, _) =>
            {
                ApplyOverlayStroke();
            };
        }

        SetupFlyoutAutoClose();
        PreloadQuickMenus();
        Vm?.LoadWalletAsync();
        Vm?.RefreshEnterpriseSpace();
        SyncAppBarQuickActionsPlacement();
    }

    private void OnViewportSizeChanged(object? _, SizeChangedEventArgs e)
    {
        UpdateCanvasOverlay(_lastMouse);  // 视口尺寸一变就立即重绘覆盖层
        TryInitialFit();
        // 未手动缩放时按新视口自适应。
        if (_initialFitDone && !_userZoomed) FitToViewport();
        // Only one of these two branches runs: an unzoomed view is refitted, while a view the user
        // zoomed keeps its zoom and is only recentred.
        if (_initialFitDone && _userZoomed) ScheduleSizeRecenter(); // 用户缩放过：安排尺寸变化后重新居中
        // 宽或高变化超过 30% 时，待视口稳定后重新适配。
        var p = e.PreviousSize;
        // A zero previous size means there was no earlier layout, which also prevents a zero
        // threshold. Example: a width change from 1000 to 1350 differs by 350, which is over 300
        // and triggers a refit.
        if (p.Width > 0 && p.Height > 0)
        {
            if (Math.Abs(e.NewSize.Width - p.Width) > p.Width * 0.3 ||
                Math.Abs(e.NewSize.Height - p.Height) > p.Height * 0.3)
                RefitAfterViewportSettles();
        }
    }

    private void OnBareAreaPointerPressed()
    {
        _canvasScroll?.Focus();                  // 给滚动面板拿键盘焦点
        // When no IDismissKeyboard is registered, the lookup yields null and no dismiss happens.
        BelreLia.Hosting.ServiceLocator.TryGetService<IDismissKeyboard>()?.Dismiss(); // 收起软键盘
    }

    /// <summary>
    /// These adapt plain EventArgs overlay events to RoutedEventArgs handlers, passing a null
    /// sender, so the targets must not depend on their sender.
    /// </summary>
    private void OnOverlayMembership(object? s, EventArgs e) => OnOpenMembership(null, new RoutedEventArgs());
    private void OnOverlaySupport(object? s, EventArgs e) => OnOpenSupportTickets(null, new RoutedEventArgs());
    private void OnOverlayPrintJobs(object? s, EventArgs e) => OnOpenPrintJobs(null, new RoutedEventArgs());
    private void OnOverlayDownloadClient(object? s, EventArgs e) => OnIntegrationDownloadClick(null, new RoutedEventArgs());
    private void OnOverlaySettings(object? s, EventArgs e) => OnSettingsClick(null, new RoutedEventArgs());
    private void OnOverlayPrintPlugin(object? s, EventArgs e) => OnPrintPluginDownloadClick(null, new RoutedEventArgs());
    private void OnOverlayEnterprise(object? s, EventArgs e) => OnOpenEnterprise(null, new RoutedEventArgs());
    private void OnOverlayFullscreen(object? s, EventArgs e) => OnToggleFullscreenClick(null, new RoutedEventArgs());
    private void OnOverlayLogout(object? s, EventArgs e) => OnLogout(null, new RoutedEventArgs());
}
