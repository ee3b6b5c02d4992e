/*
 * Handles inline renaming of category tabs and drives two sliding underlines, one under the active
 * category sub-tab and one under the active sheet tab. A rename starts by saving the old name and
 * setting IsEditingName. Enter or loss of focus commits the name, and Escape restores the saved
 * one. A commit renames the active document through the view model and starts a cloud sync. Each
 * underline has its own shared state: a TranslateTransform, a pending flag, a retry counter and an
 * animation token. Queue*Move posts an animated pass, and LayoutUpdated snaps the position only
 * while no animated pass is pending.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelreLia.Models;
using BelreLia.ViewModels;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    // ?? Inline rename helpers ??????????????????????????????????????

    /// <summary>Open inline-editable name field for a category tab.</summary>
    private void BeginCategoryTabRename(Control anchor, LabelCategoryTab tab)
    {
        // Only the active tab can be renamed. The IsEditingName check stops a second call from
        // overwriting the saved pre-edit name with a half-edited one.
        if (tab.IsEditingName || !tab.IsActive) return;
        _categoryNameBeforeEdit = tab.Name;
        tab.IsEditingName = true;

        // Runs at Loaded priority so the view has had a layout pass after IsEditingName changed.
        // If the box still isn't found, nothing gets focus and the tab stays in edit mode.
        Dispatcher.UIThread.Post(() =>
        {
            var textBox = FindCategoryRenameBox(tab);
            if (textBox is null) return;
            textBox.Focus();
            // Select-all after layout, when caret/focus is stable.
            Dispatcher.UIThread.Post(() =>
            {
                // With empty text, SelectionStart is left alone and SelectionEnd becomes 0, so
                // nothing is selected.
                if (!string.IsNullOrEmpty(textBox.Text))
                    textBox.SelectionStart = 0;
                textBox.SelectionEnd = textBox.Text?.Length ?? 0;
            }, DispatcherPriority.Input);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>Look in the live visual tree for the rename TextBox bound to
    /// this category tab. ItemsControl's item template instantiates inside
    /// the ItemsPanel host Canvas — sender/DataContext climb never reaches
    /// a per-instance reference, so we look up the item's container.</summary>
    private TextBox? FindCategoryRenameBox(LabelCategoryTab tab)
    {
        if (CategoryTabsItems is null) return null;
        // ContainerFromItem gives null for an item that has no realized container, and then there
        // is no box to find.
        var container = CategoryTabsItems.ContainerFromItem(tab);
        if (container is null) return null;
        return FindFirstDescendant<TextBox>(container,
            t => t.Classes.Contains("appcat-rename"));
    }

    /// <summary>Depth-first search for the first visual whose <c>T</c> matches
    /// and (optionally) that passes the supplied filter. Used to
    /// find named/classed controls inside the live visual tree without needing
    /// per-template name scoping.</summary>
    private static T? FindFirstDescendant<T>(Visual root, Func<T, bool>? predicate = null) where T : Visual
    {
        // The root itself is tested first, then children in visual order. The result is the first
        // match in a pre-order walk.
        if (root is T hit && (predicate is null || predicate(hit))) return hit;
        foreach (var child in root.GetVisualChildren())
        {
            var found = FindFirstDescendant(child, predicate);
            if (found is not null) return found;
        }
        return default;
    }

    /// <summary>
    /// Keys other than Enter and Escape pass through to the TextBox. With no Vm, even Escape does
    /// nothing.
    /// </summary>
    private void OnCategoryTabNameKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (tb.DataContext is not LabelCategoryTab tab) return;
        if (Vm is null) return;
        if (e.Key == Key.Enter)
        {
            CommitCategoryTabName(tab, tb.Text);
        }
        else if (e.Key == Key.Escape)
        {
            // Escape restores only the tab label from the saved name, using "" when none was
            // saved. The document is never touched.
            tab.Name = _categoryNameBeforeEdit ?? "";
            tab.IsEditingName = false;
        }
    }

    /// <summary>
    /// Committing on focus loss means clicking elsewhere keeps the typed name instead of dropping
    /// it.
    /// </summary>
    private void OnCategoryTabNameLostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (tb.DataContext is not LabelCategoryTab tab) return;
        if (Vm is null) return;
        CommitCategoryTabName(tab, tb.Text);
    }

    private void CommitCategoryTabName(LabelCategoryTab tab, string? name)
    {
        // Trimming turns "  Q3  " into "Q3". All-whitespace input trims to "", which takes the
        // revert branch below.
        name = name?.Trim();
        // Empty / whitespace ⇒ revert to the pre-edit label rather than
        // committing an empty name.
        tab.Name = string.IsNullOrEmpty(name) ? (_categoryNameBeforeEdit ?? "") : name;
        tab.IsEditingName = false;

        var vm = Vm;
        // Only an active tab maps to ActiveDocument. Renaming an inactive tab changes its label
        // alone.
        var doc = vm is not null && tab.IsActive
            ? vm.ActiveDocument
            : null;
        if (vm is null || doc is null) return;
        // The comparison is ordinal, so a case-only change such as "q3" to "Q3" still counts as a
        // rename.
        if (string.Equals(doc.Name, tab.Name, StringComparison.Ordinal)) return;

        // Rename through the view model, then sync the rename to the cloud
        // label so the new name survives a later reopen.
        vm.RenameDocument(doc, tab.Name);
        // The sync is fire-and-forget and not awaited. It is skipped entirely when the view model
        // has no CloudLabelId.
        if (vm.CloudLabelId is { } labelId)
            _ = SyncDocumentNameToCloudAsync(labelId, doc);
    }

    // ?? Sub-tab underline animation ????????????????????????????????????????????
    //
    // A single Border per host Canvas, a TranslateTransform driven by either
    // an instantaneous snap or a 16ms Task.Delay loop with ease-out-cubic over
    // 250ms. Layout-debounce via queued Posts, retried up to 12 times.

    /// <summary>Subscribed to CategoryTabsItems.LayoutUpdated. Fires after any
    /// measure pass; gated by _catIndicatorAnimPending so a freshly-queued
    /// settle pass doesn't fight retries.</summary>
    private void OnCategoryTabsLayoutUpdated(object? sender, EventArgs e)
    {
        // A snap here would set X to the target first. The animated pass would then see a gap
        // under 0.5 and skip the slide, so snaps wait while an animated pass is pending.
        if (_catIndicatorAnimPending) return;
        UpdateCategoryTabIndicator(animate: false);
    }

    private void QueueCategoryIndicatorMove()
    {
        // Resetting the counter gives each new request the full 12 retries.
        _catIndicatorRetries = 0;
        _catIndicatorAnimPending = true;
        // Background priority runs after pending layout work, so the newly active chip should have
        // its class and bounds by then.
        Dispatcher.UIThread.Post(() => UpdateCategoryTabIndicator(animate: true),
            DispatcherPriority.Background);
    }

    private void UpdateCategoryTabIndicator(bool animate)
    {
        if (CategoryTabIndicator is not { } indicator) return;
        if (CategoryTabIndicatorLayer is not { } layer) return;
        // Clearing the flag lets layout snaps resume. The retry branch sets it again if another
        // pass is queued.
        if (animate) _catIndicatorAnimPending = false;
        // The indicator must carry the shared transform, since both the snap and the animation
        // write only to _catIndicatorMove.X.
        if (!ReferenceEquals(indicator.RenderTransform, _catIndicatorMove))
            indicator.RenderTransform = _catIndicatorMove;

        var chip = FindActiveCategoryTabChip();
        if (chip is null || chip.Bounds.Width <= 0)
        {
            // Chip not laid out yet: retry on a later pass before hiding.
            if (animate && _catIndicatorRetries < 12)
            {
                // Up to 12 animated retries are queued before the indicator is hidden. A
                // non-animated pass that finds no chip hides it at once.
                _catIndicatorRetries++;
                _catIndicatorAnimPending = true;
                Dispatcher.UIThread.Post(() => UpdateCategoryTabIndicator(animate: true),
                    DispatcherPriority.Background);
                return;
            }
            indicator.IsVisible = false;
            return;
        }

        _catIndicatorRetries = 0;
        // TranslatePoint gives null when the chip and the layer share no visual tree. The
        // indicator is then left where it was.
        var origin = chip.TranslatePoint(new Point(0, 0), layer);
        if (origin is null) return;
        indicator.Width = chip.Bounds.Width;
        indicator.IsVisible = true;
        var targetX = origin.Value.X;
        if (!animate)
        {
            _catIndicatorMove.X = targetX;
            return;
        }
        // Moves under half a pixel are not animated.
        if (Math.Abs(_catIndicatorMove.X - targetX) < 0.5) return;
        // Bumping the token makes any running loop exit at its next check. The new loop starts
        // from wherever X was left.
        var token = ++_catIndicatorAnimToken;
        _ = AnimateCategoryTabIndicatorAsync(targetX, token);
    }

    private async Task AnimateCategoryTabIndicatorAsync(double targetX, int token)
    {
        try
        {
            var from = _catIndicatorMove.X;
            var sw = Stopwatch.StartNew();
            while (token == _catIndicatorAnimToken)
            {
                // For example, at 125 ms t = 0.5 and eased = 1 − 0.5³ = 0.875. A slide from 0 to
                // 100 is then at 87.5.
                var t = Math.Min(1.0, sw.ElapsedMilliseconds / 250.0);
                var eased = 1.0 - Math.Pow(1.0 - t, 3.0);
                _catIndicatorMove.X = from + (targetX - from) * eased;
                if (t >= 1.0) break;
                await Task.Delay(16);
            }
            // The final exact value is written only if no newer animation took over. A superseded
            // loop leaves X to its successor.
            if (token == _catIndicatorAnimToken)
                _catIndicatorMove.X = targetX;
        }
        catch
        {
        }
    }

    private Border? FindActiveCategoryTabChip()
    {
        // Items are scanned in order, and the first realized container holding an active chip
        // wins.
        if (CategoryTabsItems?.ItemsSource is null) return null;
        foreach (var item in CategoryTabsItems.Items)
        {
            // Items without a realized container are skipped rather than treated as a miss.
            var container = CategoryTabsItems.ContainerFromItem(item!);
            if (container is null) continue;
            var chip = FindActiveCategoryChipCore(container);
            if (chip is not null) return chip;
        }
        return null;
    }

    private static Border? FindActiveCategoryChipCore(Visual root)
    {
        // A match needs both the appcat-tab-chip and active classes on the same Border.
        if (root is Border border
            && border.Classes.Contains("appcat-tab-chip")
            && border.Classes.Contains("active"))
            return border;
        foreach (var child in root.GetVisualChildren())
        {
            var found = FindActiveCategoryChipCore(child);
            if (found is not null) return found;
        }
        return null;
    }

    // ?? Sheet-tab underline animation ??????????????????????????????????????????

    private void OnSheetTabsLayoutUpdated(object? sender, EventArgs e)
    {
        // The sheet-tab underline keeps its own pending flag, retry counter, transform and token.
        // The category underline never interferes with it.
        if (_tabIndicatorAnimPending) return;
        UpdateTabIndicator(animate: false);
    }

    /// <summary>
    /// As with category tabs, this posts one animated pass with a fresh budget of 12 retries.
    /// </summary>
    private void QueueTabIndicatorMove()
    {
        _tabIndicatorRetries = 0;
        _tabIndicatorAnimPending = true;
        Dispatcher.UIThread.Post(() => UpdateTabIndicator(animate: true),
            DispatcherPriority.Background);
    }

    private void UpdateTabIndicator(bool animate)
    {
        if (TabIndicator is not { } indicator) return;
        if (TabIndicatorLayer is not { } layer) return;
        // The pending flag is cleared here and set again only by the retry branch below.
        if (animate) _tabIndicatorAnimPending = false;
        if (!ReferenceEquals(indicator.RenderTransform, _tabIndicatorMove))
            indicator.RenderTransform = _tabIndicatorMove;

        // A missing chip or a zero-width chip is treated as not yet laid out.
        var chip = FindActiveTabChip();
        if (chip is null || chip.Bounds.Width <= 0)
        {
            // Chip not laid out yet: retry on a later pass before hiding.
            if (animate && _tabIndicatorRetries < 12)
            {
                _tabIndicatorRetries++;
                _tabIndicatorAnimPending = true;
                Dispatcher.UIThread.Post(() => UpdateTabIndicator(animate: true),
                    DispatcherPriority.Background);
                return;
            }
            indicator.IsVisible = false;
            return;
        }

        _tabIndicatorRetries = 0;
        var origin = chip.TranslatePoint(new Point(0, 0), layer);
        if (origin is null) return;
        var targetX = origin.Value.X;
        indicator.Width = chip.Bounds.Width;
        indicator.IsVisible = true;
        if (!animate)
        {
            _tabIndicatorMove.X = targetX;
            return;
        }
        // The 0.5-pixel gate also keeps a snap-then-animate sequence from restarting a slide for
        // no movement.
        if (Math.Abs(_tabIndicatorMove.X - targetX) < 0.5) return;
        var token = ++_tabIndicatorAnimToken;
        _ = AnimateTabIndicatorAsync(targetX, token);
    }

    /// <summary>
    /// The async loop eases X out over 250 ms in steps of about 16 ms. It stops early when
    /// _tabIndicatorAnimToken changes.
    /// </summary>
    private async Task AnimateTabIndicatorAsync(double targetX, int token)
    {
        try
        {
            var from = _tabIndicatorMove.X;
            var sw = Stopwatch.StartNew();
            while (token == _tabIndicatorAnimToken)
            {
                var t = Math.Min(1.0, sw.ElapsedMilliseconds / 250.0);
                var eased = 1.0 - Math.Pow(1.0 - t, 3.0);
                _tabIndicatorMove.X = from + (targetX - from) * eased;
                if (t >= 1.0) break;
                await Task.Delay(16);
            }
            if (token == _tabIndicatorAnimToken)
                _tabIndicatorMove.X = targetX;
        }
        catch
        {
        }
    }

    private Border? FindActiveTabChip()
    {
        // Without an ItemsSource there is no active sheet chip, and the caller hides or retries.
        if (SheetTabsItems?.ItemsSource is null) return null;
        foreach (var item in SheetTabsItems.Items)
        {
            var container = SheetTabsItems.ContainerFromItem(item!);
            if (container is null) continue;
            var chip = FindActiveChipCore(container);
            if (chip is not null) return chip;
        }
        return null;
    }

    private static Border? FindActiveChipCore(Visual root)
    {
        // Sheet chips are recognised by the sheet-tab-chip class together with active.
        if (root is Border border
            && border.Classes.Contains("sheet-tab-chip")
            && border.Classes.Contains("active"))
            return border;
        foreach (var child in root.GetVisualChildren())
        {
            var found = FindActiveChipCore(child);
            if (found is not null) return found;
        }
        return null;
    }
}
