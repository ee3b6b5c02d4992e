/*
 * Shows dialogs and popup menus as overlays inside an Avalonia TopLevel rather than as separate
 * windows. Attach makes the host's content a Grid, wrapping any other content the first time, and
 * adds each overlay as its last child; Detach takes it out again. ShowOverlayAsync builds an
 * OverlayFrame, records it in Frames under the dialog so CloseDialog can find it, and returns a
 * task that completes once the frame has closed. ShowMenu keeps one MenuOverlay per button in
 * Menus, reuses it on later calls, places its card from the button's bounds, clamps it into the
 * host and checks the position again after the next layout pass. OverlayFrame keeps a static list
 * of open frames so that only the newest frame on a host reacts to Escape and pointer presses.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace BelreLia.Controls;

/// <summary>
/// Holds no instance state; its state lives in the two weak tables and in OverlayFrame's static
/// list, and it touches controls, so calls are made on the UI thread.
/// </summary>
public static class DialogHost
{
    /// <summary>
    /// Maps a dialog control to its open frame. Keys are held weakly, so an entry does not keep a
    /// dialog alive; the entry is removed from RunAsync's finally block once the frame has closed.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, OverlayFrame> Frames = new();
    /// <summary>
    /// Per-button menu state. Root is a host-sized Grid holding Scrim first and Card above it.
    /// Token is increased on every show so that deferred work queued by an earlier show can see it
    /// is stale. Anchor is the last point computed from the button.
    /// </summary>
    private sealed class MenuOverlay
    {
        public Grid Root;
        public Border Card;
        public Border Scrim;
        public EventHandler<KeyEventArgs> EscHandler;
        public Point Anchor;
        public int Token;
        public bool StayOpen;
    }

    /// <summary>
    /// Keyed by the anchor button, so each button has at most one menu overlay.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, MenuOverlay> Menus = new();
    /// <summary>
    /// Hosts narrower than this are treated as compact; a width of 0, meaning not yet measured,
    /// never counts as compact.
    /// </summary>
    public const double CompactHostWidth = 640;

    /// <summary>
    /// Returns the top level that contains the anchor. A Window that is not visible gives null, so
    /// callers show nothing on hidden windows; other top levels are returned as they are.
    /// </summary>
    public static TopLevel Resolve(Visual anchor)
    {
        if (anchor == null)
            return null;
        var topLevel = TopLevel.GetTopLevel(anchor);
        if (topLevel is Window window)
            return window.IsVisible ? window : null;
        return topLevel;
    }

    public static bool IsDesktopHost(Visual anchor)
        => Resolve(anchor) is Window;

    /// <summary>
    /// Example: a 412-wide host on Android gives true, a 900-wide one gives false, and any desktop
    /// platform always gives false.
    /// </summary>
    public static bool IsMobileNarrow(TopLevel host)
        => (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
           && host.ClientSize.Width < 600d;

    /// <summary>
    /// Makes sure the host content is a Grid and adds the overlay as its last child, so it draws
    /// above earlier children. Returns false only for null input; an existing Grid is reused as it
    /// is, and only other content gets wrapped.
    /// </summary>
    public static bool Attach(TopLevel host, Control overlay)
    {
        if (host == null || overlay == null)
            return false;
        // A control can have only one parent, so the overlay is first taken out of any Panel that
        // still holds it.
        if (overlay.Parent is Panel previousParent)
            previousParent.Children.Remove(overlay);
        if (host.Content is Grid existing)
        {
            existing.Children.Add(overlay);
            return true;
        }
        var original = host.Content as Control;
        // The safe-area padding is read once, at wrap time; it is zero when the host has no insets
        // manager.
        var inset = host.InsetsManager?.SafeAreaPadding ?? default;
        var grid = new Grid();
        // The host lets go of the original content before that content is placed in the new
        // Border, so it never has two parents at once.
        host.Content = null;
        if (original != null)
        {
            grid.Children.Add(new Border
            {
                Padding = inset,
                Child = original
            });
        }
        grid.Children.Add(overlay);
        host.Content = grid;
        return true;
    }

    /// <summary>
    /// Does nothing for null or for a parent that is not a Panel.
    /// </summary>
    public static void Detach(Control overlay)
    {
        if (overlay?.Parent is Panel parent)
            parent.Children.Remove(overlay);
    }

    /// <summary>
    /// The returned task completes after the frame's FinishClose, or at once when there is no
    /// visible host, the dialog is null, or attaching fails.
    /// </summary>
    public static Task ShowOverlayAsync(
        Visual anchor,
        Control dialog,
        string title = null,
        bool showTitleBar = false,
        bool fullBleed = false,
        bool hugContent = false,
        bool dismissible = true,
        double? maxWidth = null,
        double? maxHeight = null,
        bool fullScreenOnCompact = false,
        bool pageHeader = false,
        bool warmPageHeader = false,
        double cardCornerRadius = 4d,
        Thickness? cardMargin = null)
    {
        var host = Resolve(anchor);
        if (host == null || dialog == null)
            return Task.CompletedTask;

        var frame = new OverlayFrame(host, dialog, title, showTitleBar, anchor, fullBleed, hugContent, dismissible, maxWidth, maxHeight, fullScreenOnCompact, pageHeader, warmPageHeader, cardCornerRadius, cardMargin);
        // Showing the same dialog again replaces its entry, so CloseDialog reaches the newest
        // frame.
        Frames.AddOrUpdate(dialog, frame);
        if (!Attach(host, frame))
        {
            Frames.Remove(dialog);
            return Task.CompletedTask;
        }
        // The callback runs in RunAsync's finally block, so the entry is cleared even if the entry
        // animation throws.
        return frame.RunAsync(() => Frames.Remove(dialog));
    }

    /// <summary>
    /// Example with the default caps: a 1000x700 host is not compact, so the card gets margin 32,
    /// radius 8, MaxWidth min(820, 960) = 820 and MaxHeight min(560, 660) = 560. A 700x400 host
    /// gives 660 and 360. Below 640 wide, the card fills the host with no margin or corners and
    /// uses safe-area padding instead. The 360 and 240 floors hold even when the host is smaller
    /// than that.
    /// </summary>
    public static void ApplyUnifiedDialogGeometry(Border card, TopLevel host, double maxWidth = 820d, double maxHeight = 560d)
    {
        if (card == null || host == null)
            return;

        var clientWidth = host.ClientSize.Width;
        var clientHeight = host.ClientSize.Height;
        var compact = clientWidth > 0 && clientWidth < CompactHostWidth;
        card.MinWidth = 0;
        card.Margin = compact ? new Thickness(0) : new Thickness(32);
        card.CornerRadius = new CornerRadius(compact ? 0 : 8);
        card.Padding = compact ? host.InsetsManager?.SafeAreaPadding ?? default : default;
        card.MaxWidth = compact ? double.PositiveInfinity : Math.Min(maxWidth, Math.Max(360d, clientWidth - 40d));
        card.MaxHeight = compact ? double.PositiveInfinity : Math.Min(maxHeight, Math.Max(240d, clientHeight - 40d));
        card.HorizontalAlignment = HorizontalAlignment.Stretch;
        card.VerticalAlignment = compact ? VerticalAlignment.Stretch : VerticalAlignment.Center;
    }

    /// <summary>
    /// Windows are closed directly and any exception from Close is swallowed. Other controls are
    /// closed through their recorded frame, and a control with no frame is ignored.
    /// </summary>
    public static void CloseDialog(Control dialog)
    {
        if (dialog == null)
            return;

        if (dialog is Window window)
        {
            try
            {
                window.Close();
            }
            catch
            {
            }
            return;
        }

        if (Frames.TryGetValue(dialog, out var frame))
            frame.Close();
    }

    /// <summary>
    /// Returns false when there is no visible host, the anchor is not a Control, or the content is
    /// null. Explicit x or y replaces the computed anchor coordinate and also turns off the
    /// mirroring and the later recalibration.
    /// </summary>
    public static bool ShowMenu(
        Visual anchor,
        Control menuContent,
        bool openToRight = false,
        double? x = null,
        double? y = null)
    {
        var host = Resolve(anchor);
        if (host == null || anchor is not Control button || menuContent == null)
            return false;

        var menuAnchor = ResolveMenuAnchor(button, host, openToRight);
        // Menus are built once per button and reused. On later calls with the same menuContent,
        // the "stay-open" class and the DataContext are not read again; only the size and position
        // are refreshed. Another card on the same button (Settings → Language borrows the more
        // button) takes the old menu down and is built anew.
        if (Menus.TryGetValue(button, out var menu) && menu.Card != menuContent && menu.Card.Child != menuContent)
        {
            // Clearing the old root lets go of the old card and its content before the new card is
            // built.
            menu.Root.Children.Clear();
            Detach(menu.Root);
            host.RemoveHandler(InputElement.KeyDownEvent, menu.EscHandler);
            Menus.Remove(button);
        }
        if (!Menus.TryGetValue(button, out menu))
        {
            menu = new MenuOverlay();
            Menus.Add(button, menu);
            menu.StayOpen = menuContent is Avalonia.StyledElement styledBody
                && styledBody.Classes.Contains("stay-open");
            // A Border passed as content becomes the card itself; any other control is wrapped in
            // a default bordered card.
            menu.Card = menuContent as Border;
            if (menuContent is not Border)
            {
                menu.Card = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.Parse("#E0E0E0")),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    ClipToBounds = true,
                    Child = menuContent
                };
            }
            // Shadow and top-left alignment are applied even to a caller's Border, because
            // ClampMenuIntoHost positions the card through its Margin.
            menu.Card.BoxShadow = Avalonia.Media.BoxShadows.Parse("0 6 18 0 #33000000");
            menu.Card.HorizontalAlignment = HorizontalAlignment.Left;
            menu.Card.VerticalAlignment = VerticalAlignment.Top;

            menu.Scrim = new Border { Background = Brushes.Transparent };
            // The scrim fills the host behind the card, so a press anywhere outside the card hides
            // the menu.
            menu.Scrim.PointerPressed += (_, _) => Hide(menu);

            // Root is sized to the host's client area and starts hidden. It takes the anchor's
            // DataContext, so bindings inside the menu resolve against the button's data.
            menu.Root = new Grid
            {
                DataContext = anchor?.DataContext,
                IsVisible = false,
                Width = host.ClientSize.Width,
                Height = host.ClientSize.Height,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            menu.Root.Children.Add(menu.Scrim);
            menu.Root.Children.Add(menu.Card);
            // Sees clicks from any Button in the card as they bubble up. The hide is posted at
            // Input priority so it runs after the current click has finished routing. The captured
            // token drops that hide if ShowMenu has shown the menu again in the meantime.
            menu.Root.AddHandler(Button.ClickEvent, (_, _) =>
            {
                if (menu.StayOpen)
                    return;
                var token = menu.Token;
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () =>
                    {
                        if (menu.Token == token)
                            Hide(menu);
                    },
                    Avalonia.Threading.DispatcherPriority.Input);
            }, Avalonia.Interactivity.RoutingStrategies.Bubble);
            // Registered as a tunnel handler on the host, so it sees Escape before the focused
            // control. It acts only while the menu is visible, and it marks the key handled so
            // later handlers that skip handled events leave it alone.
            menu.EscHandler = (_, e) =>
            {
                if (!menu.Root.IsVisible || e.Key != Key.Escape)
                    return;
                e.Handled = true;
                Hide(menu);
            };
            host.AddHandler(InputElement.KeyDownEvent, menu.EscHandler, RoutingStrategies.Tunnel);
            // The root is attached once and stays in the host grid; later shows and hides only
            // toggle IsVisible.
            Attach(host, menu.Root);
            // A button that leaves the visual tree releases its menu, so a later ShowMenu on it
            // builds a new one. The release is posted, as the tree cannot change while it is being
            // detached; a button back in the tree by then keeps its menu.
            void OnButtonDetached(object _, VisualTreeAttachmentEventArgs __) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (TopLevel.GetTopLevel(button) != null)
                    return;
                button.DetachedFromVisualTree -= OnButtonDetached;
                host.RemoveHandler(InputElement.KeyDownEvent, menu.EscHandler);
                Detach(menu.Root);
                // When the card was made here, its child is the caller's content and is released
                // so it can be placed elsewhere. A caller's own Border is released by the Clear
                // below.
                if (menu.Card != menuContent)
                    menu.Card.Child = null;
                menu.Root.Children.Clear();
                Menus.Remove(button);
            });
            button.DetachedFromVisualTree += OnButtonDetached;
        }

        // The size is refreshed on every show because the host may have been resized since the
        // root was built.
        menu.Root.Width = host.ClientSize.Width;
        menu.Root.Height = host.ClientSize.Height;
        var pos = new Point(x ?? menuAnchor.X, y ?? menuAnchor.Y);
        // Example: with openToRight the anchor is (right + 2, top). For a 200-wide card at x = 700
        // in an 800-wide page, 900 > 792, so the mirrored left edge, say 650, gives 650 - 200 - 2
        // = 448 ≥ 8 and the card opens to the left of the button. If neither side fits, pos stays
        // as it is and clamping pulls the card in.
        if (openToRight && !x.HasValue)
        {
            var size = MeasureMenuCard(menu, host);
            var pageWidth = host.ClientSize.Width;
            if (size.Width > 0 && pageWidth > 0 && pos.X + size.Width > pageWidth - 8)
            {
                var mirrored = ResolveMenuAnchor(button, host, false).X;
                if (mirrored - size.Width - 2 >= 8)
                {
                    pos = new Point(mirrored - size.Width - 2, pos.Y);
                }
            }
        }

        // The token is raised before showing so that pending click-hides and layout checks from
        // the previous show are ignored.
        menu.Token++;
        menu.Root.IsVisible = true;
        // Anchor stores the point derived from the button, not the final position, so
        // recalibration measures how far the button itself has moved.
        menu.Anchor = menuAnchor;
        ClampMenuIntoHost(menu, host, pos);
        ScheduleMenuRecalibration(menu, host, button, openToRight, x, y);
        return true;
    }

    /// <summary>
    /// Builds and attaches the menu without leaving it shown. Content that already has a logical or
    /// visual parent gives false, since it cannot be placed in a card.
    /// </summary>
    public static bool PrepareMenu(Visual anchor, Control menuContent)
    {
        if (menuContent.Parent != null || menuContent.GetVisualParent() != null)
            return false;
        if (!ShowMenu(anchor, menuContent))
            return false;
        if (anchor is Control button && Menus.TryGetValue(button, out var menu))
            Hide(menu);
        return true;
    }

    /// <summary>
    /// Converts the button's corners into host coordinates. TranslatePoint gives null when the two
    /// share no visual ancestor, so each corner falls back to the other corner, then to 0 plus the
    /// bounds. Example: a 40x30 button at (100, 50) gives (142, 50) when opening right and (100,
    /// 82) when opening below, each with a 2-unit gap.
    /// </summary>
    private static Point ResolveMenuAnchor(Control button, TopLevel host, bool openToRight)
    {
        var topLeft = button.TranslatePoint(default, host);
        var bottomRight = button.TranslatePoint(
            new Point(button.Bounds.Width, button.Bounds.Height),
            host);
        var left = topLeft?.X ?? bottomRight?.X ?? 0d;
        var top = topLeft?.Y ?? bottomRight?.Y ?? 0d;
        var right = bottomRight?.X ?? left + button.Bounds.Width;
        var bottom = bottomRight?.Y ?? top + button.Bounds.Height;
        return openToRight
            ? new Point(right + 2, top)
            : new Point(left, bottom + 2);
    }

    /// <summary>
    /// Covers menus shown before layout has settled, when the button may still move. A one-shot
    /// LayoutUpdated handler resolves the anchor again and repositions the card only when it has
    /// moved by 1 unit or more. Nothing is scheduled when explicit coordinates were given.
    /// </summary>
    private static void ScheduleMenuRecalibration(
        MenuOverlay menu,
        TopLevel host,
        Control button,
        bool openToRight,
        double? x,
        double? y)
    {
        if (x.HasValue || y.HasValue)
            return;
        var token = menu.Token;

        void OnLayoutUpdated(object _, EventArgs __)
        {
            // Unsubscribes first, so the check runs only once per show, including on the early
            // returns.
            menu.Root.LayoutUpdated -= OnLayoutUpdated;
            // A newer show or a hide since scheduling makes this pass stale.
            if (menu.Token != token || !menu.Root.IsVisible)
                return;
            var next = ResolveMenuAnchor(button, host, openToRight);
            if (Math.Abs(next.X - menu.Anchor.X) < 1 && Math.Abs(next.Y - menu.Anchor.Y) < 1)
                return;
            menu.Anchor = next;
            ClampMenuIntoHost(menu, host, next);
        }
        menu.Root.LayoutUpdated += OnLayoutUpdated;
    }

    /// <summary>
    /// Measures the card at host width with unbounded height. Margin is zeroed during the measure
    /// so the previous placement does not inflate DesiredSize, and MaxHeight is left unbounded for
    /// ClampMenuIntoHost to set again. A result of 1 or less, as before content is templated, falls
    /// back to 220x240, capped by the host; an unmeasured host gives a zero size.
    /// </summary>
    private static Size MeasureMenuCard(MenuOverlay menu, TopLevel host)
    {
        var width = host.ClientSize.Width;
        var height = host.ClientSize.Height;
        if (width <= 0 || height <= 0)
            return default;
        var originalMargin = menu.Card.Margin;
        menu.Card.Margin = default;
        menu.Card.MaxHeight = double.PositiveInfinity;
        menu.Card.Measure(new Size(width, double.PositiveInfinity));
        var size = menu.Card.DesiredSize;
        menu.Card.Margin = originalMargin;
        if (size.Width <= 1 || size.Height <= 1)
        {
            size = new Size(
                Math.Min(width, 220d),
                Math.Min(height, 240d));
        }

        return size;
    }

    /// <summary>
    /// Keeps an 8-unit gutter on every side. Example: in an 800x600 host a 200x300 card asked for
    /// (700, 500) gets left clamp(700, 8, 592) = 592, top clamp(500, 8, 292) = 292, and MaxHeight
    /// max(120, 600 - 292 - 8) = 300. A card taller than the host pins to top 8, and its MaxHeight
    /// becomes height - 16, but never less than 120.
    /// </summary>
    private static void ClampMenuIntoHost(MenuOverlay menu, TopLevel host, Point pos)
    {
        var width = host.ClientSize.Width;
        var height = host.ClientSize.Height;
        if (width <= 0 || height <= 0)
            return;
        menu.Card.MaxHeight = double.PositiveInfinity;
        var size = MeasureMenuCard(menu, host);
        if (size.Width <= 0 || size.Height <= 0)
        {
            size = new Size(
                Math.Min(width, 220d),
                Math.Min(height, 240d));
        }
        var left = Math.Clamp(pos.X, 8d, Math.Max(8d, width - size.Width - 8d));
        var top = Math.Clamp(pos.Y, 8d, Math.Max(8d, height - size.Height - 8d));
        menu.Card.MaxHeight = Math.Max(120d, height - top - 8d);
        // Position is expressed as a Margin because the card is aligned top-left inside the
        // host-sized root.
        menu.Card.Margin = new Thickness(left, top, 0, 0);
    }

    /// <summary>
    /// Only hides the menu; the root, its handlers and the card stay attached for the next show.
    /// </summary>
    private static void Hide(MenuOverlay menu)
    {
        menu.Root.IsVisible = false;
    }

    /// <summary>
    /// Grid holding a scrim rectangle and the dialog card, added to the host through Attach. The
    /// constructor registers the frame in OpenFrames and hooks host events. Close, with an optional
    /// slide-out, ends in FinishClose, which unhooks everything, detaches the frame, releases the
    /// dialog and completes _closed so RunAsync can return.
    /// </summary>
    private sealed class OverlayFrame : Grid
    {
        /// <summary>
        /// Completed once, by FinishClose; its IsCompleted state also makes any later close a
        /// no-op.
        /// </summary>
        private readonly TaskCompletionSource _closed = new();
        private readonly TopLevel _host;
        private readonly Control _dialog;
        private readonly bool _dismissible;
        private readonly EventHandler<KeyEventArgs> _escHandler;
        private readonly double? _maxWidth;
        private readonly double? _maxHeight;
        private readonly bool _fullScreenOnCompact;
        private readonly bool _pageHeader;
        private readonly bool _warmPageHeader;
        private readonly double _cardCornerRadius;
        private readonly Thickness? _cardMargin;
        private Border _animatedCard;
        private double _headerTopInset;
        /// <summary>
        /// Set by the first Close so that a second Close during the slide-out animation does
        /// nothing.
        /// </summary>
        private bool _closing;
        private EventHandler<PointerPressedEventArgs> _blurHandler;
        private EventHandler _hostClosedHandler;
        private const double PageSlideOffset = 120d;
        private const int PageSlideMs = 260;
        /// <summary>
        /// Shared across all hosts, in order of construction. TopmostFrame scans it from the end,
        /// so the last frame created on a host is the one that reacts to input.
        /// </summary>
        private static readonly List<OverlayFrame> OpenFrames = new();

        public OverlayFrame(
            TopLevel host,
            Control dialog,
            string title,
            bool showTitleBar,
            StyledElement dataContextSource,
            bool fullBleed = false,
            bool hugContent = false,
            bool dismissible = true,
            double? maxWidth = null,
            double? maxHeight = null,
            bool fullScreenOnCompact = false,
            bool pageHeader = false,
            bool warmPageHeader = false,
            double cardCornerRadius = 4d,
            Thickness? cardMargin = null)
        {
            _host = host;
            _dialog = dialog;
            _dismissible = dismissible;
            _maxWidth = maxWidth;
            _maxHeight = maxHeight;
            _fullScreenOnCompact = fullScreenOnCompact;
            _pageHeader = pageHeader;
            _warmPageHeader = warmPageHeader;
            _cardCornerRadius = cardCornerRadius;
            _cardMargin = cardMargin;
            OpenFrames.Add(this);
            Focusable = true;
            // Example: a 500-wide host with fullScreenOnCompact and no fullBleed gives fullScreen
            // true and hug false. The same host without fullScreenOnCompact gives hug true, a
            // centred card with scrolling content. A 1000-wide host without hugContent gives a
            // stretched card.
            var compact = host.ClientSize.Width > 0 && host.ClientSize.Width < CompactHostWidth;
            var fullScreen = _fullScreenOnCompact && compact && !fullBleed;
            var hug = !fullBleed && !fullScreen && (hugContent || compact);
            // The top safe-area inset goes to the page header only for full-bleed cards, which
            // have no margin or padding of their own to clear it.
            _headerTopInset = fullBleed && pageHeader
                ? Math.Max(0d, host.InsetsManager?.SafeAreaPadding.Top ?? 0d)
                : 0d;

            // The scrim is added first so the card draws above it. It has no pointer handler, so
            // pressing it does not close the frame; being dismissible affects only Escape and the
            // close button.
            Children.Add(new Rectangle
            {
                Fill = new SolidColorBrush(Color.Parse("#7F212121")),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Classes = { "mud-overlay-scrim" }
            });
            DataContext = dataContextSource?.DataContext;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;

            // Example: in a 1000x800 host with no limits given, MaxWidth is min(1240, 960) = 960
            // and MaxHeight is min(920, 760) = 760. With hugContent the width cap becomes min(600,
            // 960) = 600.
            var card = new Border
            {
                Background = Brushes.White,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(fullBleed || fullScreen ? 0 : _cardCornerRadius),
                BoxShadow = fullBleed || fullScreen
                    ? default
                    : Avalonia.Media.BoxShadows.Parse(
                        "0 11 15 -7 #33000000, 0 24 38 3 #24000000, 0 9 46 8 #1F000000"),
                ClipToBounds = true,
                Margin = fullBleed || fullScreen ? new Thickness(0) : _cardMargin ?? new Thickness(20),
                // Full-screen compact cards inset by the system safe-area so content doesn't
                // render under the notch / status bar / gesture bar.
                Padding = fullScreen ? host.InsetsManager?.SafeAreaPadding ?? default : default,
                MaxWidth = fullBleed || fullScreen ? double.PositiveInfinity : Math.Min(_maxWidth ?? (hugContent ? 600 : 1240), Math.Max(360d, host.ClientSize.Width - 40d)),
                MaxHeight = fullBleed || fullScreen ? double.PositiveInfinity : Math.Min(_maxHeight ?? 920, Math.Max(240d, host.ClientSize.Height - 40d)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = hug ? VerticalAlignment.Center : VerticalAlignment.Stretch,
                Child = BuildCardChild(title, showTitleBar, hug)
            };
            // Only floating cards get this style class; edge-to-edge cards do not.
            if (!fullBleed && !fullScreen)
                card.Classes.Add("mud-dialog");
            // Page-header cards start shifted right by PageSlideOffset and fully transparent;
            // PlayEnterAsync brings them into place.
            if (_pageHeader)
            {
                _animatedCard = card;
                card.RenderTransform = new Avalonia.Media.TranslateTransform(PageSlideOffset, 0d);
                card.Opacity = 0d;
            }
            Children.Add(card);

            // Ignores Escape when the frame is not dismissible, when a newer frame on the same
            // host is above it, or when the dialog reports through IEscapeHost that it handled the
            // key itself.
            _escHandler = (_, e) =>
            {
                if (e.Key != Key.Escape)
                    return;
                if (!_dismissible)
                    return;
                if (TopmostFrame(_host) != this)
                    return;
                if (_dialog is IEscapeHost escapeHost && escapeHost.HandlesEscape())
                    return;
                e.Handled = true;
                Close();
            };
            host.AddHandler(InputElement.KeyDownEvent, _escHandler, RoutingStrategies.Tunnel);

            // When a TextBox, or something inside one, has focus and a press lands outside any
            // TextBox, focus moves to the frame itself, which is why Focusable is set, so the text
            // entry loses focus. The press is not marked handled, so the target still receives it.
            _blurHandler = (_, e) =>
            {
                if (TopmostFrame(_host) != this)
                    return;
                var focused = _host.FocusManager?.GetFocusedElement() as Visual;
                if (focused == null || !IsTextEntry(focused))
                    return;
                if (IsTextEntry(e.Source as Visual))
                    return;
                Focus(NavigationMethod.Unspecified);
            };
            host.AddHandler(InputElement.PointerPressedEvent, _blurHandler, RoutingStrategies.Tunnel);

            // Closing the window closes the frame too, so the task returned by RunAsync completes.
            if (host is Window window)
            {
                _hostClosedHandler = (_, _) => Close();
                window.Closed += _hostClosedHandler;
            }
        }

        /// <summary>
        /// Uses the dialog as it is when there is no title bar and no hugging. Otherwise a
        /// DockPanel puts the title bar on top, and a hugging card wraps the dialog in a
        /// ScrollViewer so content taller than the capped card can scroll.
        /// </summary>
        private Control BuildCardChild(string title, bool showTitleBar, bool hug)
        {
            if (!showTitleBar && !hug)
                return _dialog;

            var content = new DockPanel();
            if (showTitleBar)
            {
                var titleBar = BuildTitleBar(title, _pageHeader);
                DockPanel.SetDock(titleBar, Dock.Top);
                content.Children.Add(titleBar);
            }
            content.Children.Add(hug ? WrapScrollable(_dialog) : _dialog);
            return content;
        }

        /// <summary>
        /// Builds one of three headers: the warm page header with a centred title, the plain page
        /// header with a 48-high coloured bar, or a title with a × close button on the right.
        /// </summary>
        private Control BuildTitleBar(string title, bool pageHeader)
        {
            var titleText = new TextBlock { Text = title ?? "", VerticalAlignment = VerticalAlignment.Center };
            titleText.Classes.Add("mud-dialog-title");

            if (pageHeader && _warmPageHeader)
            {
                titleText.FontSize = 17d;
                titleText.FontWeight = FontWeight.SemiBold;
                titleText.LineHeight = 24d;
                titleText.Foreground = new SolidColorBrush(Color.Parse("#2B2B2B"));
                titleText.HorizontalAlignment = HorizontalAlignment.Center;
                titleText.Margin = new Thickness(0, 4d, 0, 4d);

                var backButton = new Button
                {
                    Content = "←",
                    Margin = new Thickness(8d, 0d, 0d, 0d),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Width = 36d,
                    Height = 36d,
                    MinWidth = 36d,
                    MinHeight = 36d,
                    CornerRadius = new CornerRadius(18d),
                    FontSize = 19d,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0d),
                    Foreground = new SolidColorBrush(Color.Parse("#5A4A2E"))
                };
                backButton.Classes.Add("mud-dialog-close");
                // The dialog first gets a chance to go back internally through IOverlayPageBack;
                // the frame closes only when it does not implement that or TryGoBack returns
                // false. This button is shown even when the frame is not dismissible.
                backButton.Click += (_, _) => { if (_dialog is IOverlayPageBack back && back.TryGoBack()) return; Close(); };

                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
                Grid.SetColumn(backButton, 0);
                row.Children.Add(backButton);
                Grid.SetColumn(titleText, 1);
                row.Children.Add(titleText);

                // Matches the back button's 36x36 size so the title in the middle column stays
                // centred.
                var spacer = new Border { Width = 36d, Height = 36d };
                Grid.SetColumn(spacer, 2);
                row.Children.Add(spacer);

                // The top padding lets the header background extend under the status bar in
                // full-bleed mode.
                var headerBar = new Border
                {
                    Padding = new Thickness(0d, _headerTopInset, 0d, 0d),
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(0d, 1d, RelativeUnit.Relative),
                        GradientStops = { new GradientStop(Color.Parse("#FFEFDC"), 0d), new GradientStop(Color.Parse("#FFF5E5"), 1d) }
                    },
                    BorderThickness = new Thickness(0d),
                    Child = row
                };
                return headerBar;
            }

            if (pageHeader)
            {
                titleText.FontSize = 20d;
                titleText.FontWeight = FontWeight.Medium;
                titleText.LineHeight = 26d;
                titleText.Foreground = Brushes.White;
                titleText.HorizontalAlignment = HorizontalAlignment.Left;
                titleText.VerticalAlignment = VerticalAlignment.Center;
                titleText.TextTrimming = TextTrimming.CharacterEllipsis;
                titleText.Margin = new Thickness(8, 0, 0, 0);

                var backButton = new Button
                {
                    Content = new Material.Icons.Avalonia.MaterialIcon { Kind = Material.Icons.MaterialIconKind.ArrowLeft, Width = 20d, Height = 20d, Foreground = Brushes.White },
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Width = 36d,
                    Height = 36d,
                    MinWidth = 36d,
                    MinHeight = 36d,
                    CornerRadius = new CornerRadius(18d),
                    Padding = new Thickness(0d),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0d)
                };
                backButton.Classes.Add("mud-dialog-close");
                backButton.Click += (_, _) => { if (_dialog is IOverlayPageBack back && back.TryGoBack()) return; Close(); };

                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(16, 0, 16, 0) };
                Grid.SetColumn(backButton, 0);
                row.Children.Add(backButton);
                Grid.SetColumn(titleText, 1);
                row.Children.Add(titleText);

                // The outer border carries the safe-area inset, and the coloured 48-high bar sits
                // below it.
                var headerBar = new Border
                {
                    Padding = new Thickness(0d, _headerTopInset, 0d, 0d),
                    Background = Brushes.White,
                    BorderThickness = new Thickness(0d),
                    Child = new Border
                    {
                        Height = 48d,
                        Background = new SolidColorBrush(Color.Parse("#594AE2")),
                        BoxShadow = Avalonia.Media.BoxShadows.Parse(
                            "0 2 2 0 #33000000, 0 3 1 -2 #24000000, 0 1 5 0 #1F000000"),
                        Child = row
                    }
                };
                return headerBar;
            }

            const double horizontalInset = 16d;

            var container = new DockPanel();

            DockPanel.SetDock(titleText, Dock.Left);
            container.Children.Add(titleText);

            // Hidden when the frame is not dismissible, in line with the Escape handler.
            var closeButton = new Button
            {
                Content = "×",
                IsVisible = _dismissible,
                Margin = new Thickness(0, 0, horizontalInset, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            closeButton.Classes.Add("mud-dialog-close");
            closeButton.Click += (_, _) => Close();
            DockPanel.SetDock(closeButton, Dock.Right);
            container.Children.Add(closeButton);

            return container;
        }

        /// <summary>
        /// Horizontal scrolling is disabled so the content is laid out to the card's width;
        /// vertical scrolling appears only when needed.
        /// </summary>
        private static ScrollViewer WrapScrollable(Control content)
        {
            return new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            };
        }

        /// <summary>
        /// Walks up the visual tree and is true when the visual or any ancestor is a TextBox; null
        /// gives false.
        /// </summary>
        private static bool IsTextEntry(Visual visual)
        {
            for (var current = visual; current != null; current = current.GetVisualParent())
            {
                if (current is TextBox)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Awaits the entry animation for page-header frames, then the close signal. onClosed runs
        /// in finally, so it runs even if the animation throws.
        /// </summary>
        public async Task RunAsync(Action onClosed)
        {
            try
            {
                if (_pageHeader)
                    await PlayEnterAsync();
                await _closed.Task;
            }
            finally
            {
                onClosed();
            }
        }

        /// <summary>
        /// Page-header cards slide out before finishing; all other frames finish at once.
        /// </summary>
        public void Close()
        {
            if (_closed.Task.IsCompleted || _closing)
                return;
            _closing = true;
            if (_pageHeader && _animatedCard != null)
            {
                CloseWithAnimationAsync();
                return;
            }
            FinishClose();
        }

        /// <summary>
        /// Waits for the slide-out or 420 ms, whichever comes first, so closing finishes even if
        /// the animation stalls. Exceptions are swallowed, and FinishClose runs in finally.
        /// </summary>
        private async Task CloseWithAnimationAsync()
        {
            try
            {
                var card = _animatedCard;
                if (card != null)
                {
                    await Task.WhenAny(
                        UiMotion.RunAsync(
                            card,
                            0d,
                            PageSlideOffset,
                            card.Opacity,
                            0d,
                            PageSlideMs),
                        Task.Delay(420));
                }
            }
            catch
            {
            }
            finally
            {
                FinishClose();
            }
        }

        /// <summary>
        /// Teardown order: window, key and pointer handlers are removed, the frame leaves
        /// OpenFrames and the host grid, and the dialog is taken from whatever parent holds it so
        /// it can be shown again. The task is completed last, so its continuations see the finished
        /// state.
        /// </summary>
        private void FinishClose()
        {
            if (_closed.Task.IsCompleted)
                return;
            if (_host is Window window && _hostClosedHandler != null)
                window.Closed -= _hostClosedHandler;
            _host.RemoveHandler(InputElement.KeyDownEvent, _escHandler);
            if (_blurHandler != null)
                _host.RemoveHandler(InputElement.PointerPressedEvent, _blurHandler);
            OpenFrames.Remove(this);
            Detach(this);
            switch (_dialog.Parent)
            {
                case Decorator decorator: decorator.Child = null; break;
                case Panel panel: panel.Children.Remove(_dialog); break;
                case ContentControl contentControl: contentControl.Content = null; break;
            }
            _closed.TrySetResult();
        }

        /// <summary>
        /// Waits for the card's Loaded event (at most 600 ms), yields once at Loaded and once at
        /// Render priority, then pauses 33 ms so a frame is drawn in the start position before the
        /// slide begins.
        /// </summary>
        private async Task PlayEnterAsync()
        {
            var card = _animatedCard;
            if (card == null)
                return;
            try
            {
                if (!card.IsLoaded)
                {
                    var loaded = new TaskCompletionSource();
                    void OnLoaded(object sender, RoutedEventArgs e)
                    {
                        card.Loaded -= OnLoaded;
                        loaded.TrySetResult();
                    }
                    card.Loaded += OnLoaded;
                    await Task.WhenAny(loaded.Task, Task.Delay(600));
                }
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Loaded);
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Render);
                await Task.Delay(33);
                card.Opacity = 0.35d;
                await UiMotion.RunAsync(card, PageSlideOffset, 0d, 0.35d, 1d, PageSlideMs);
            }
            catch
            {
            }
            // The final state is forced even when the animation threw or was cut short, and only
            // then is the dialog told through IOverlayPageEnter that the entry has completed.
            card.Opacity = 1d;
            if (card.RenderTransform is Avalonia.Media.TranslateTransform tt)
                tt.X = 0d;
            if (_dialog is IOverlayPageEnter enter)
                enter.OnEnterAnimationCompleted();
        }

        /// <summary>
        /// Returns the most recently added open frame on this host, or null when none is open.
        /// </summary>
        private static OverlayFrame TopmostFrame(TopLevel host)
        {
            for (int i = OpenFrames.Count - 1; i >= 0; i--)
            {
                if (OpenFrames[i]._host == host)
                    return OpenFrames[i];
            }
            return null;
        }
    }
}
