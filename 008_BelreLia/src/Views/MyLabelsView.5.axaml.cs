/*
 * Code-behind for a labels page whose list rows are built in code and whose user gestures are
 * passed on to a MyLabelsViewModel. When the DataContext becomes such a view model, the view
 * subscribes to its action-completed, stop-completed and card-collection events. It reacts by
 * updating card labels, refreshing per-printer state counts, or calling ResumeCountdown on the UI
 * thread. A pointer press selects a card, captures the pointer and attaches a move handler to the
 * visual root; that handler starts a drag once vertical travel passes DragThreshold, and pointer
 * release detaches it and ends the press and drag. Button handlers pass clicks to view-model
 * commands after checking CanExecute, and BuildListRow assembles one row whose name, rename box,
 * action buttons and move panel switch on bound flags.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using BelreLia.Abp.Localization;
using BelreLia.Abp.Security;
using BelreLia.Labeling.UI.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace BelreLia.Views;

public partial class MyLabelsView : UserControl
{
    /// <summary>
    /// Card under the last pointer press; release falls back to it when the release lands over no
    /// card, for example after the captured pointer has left the row.
    /// </summary>
    private MyLabelCardViewModel? _pressedCard;
    /// <summary>
    /// Visual root that holds the pending drag-detection handler, paired with _dragMove; both are
    /// set on a press over a card outside any button and cleared on release.
    /// </summary>
    private Control? _dragRoot;
    /// <summary>
    /// Pending move handler, kept so release can detach it if the drag threshold was never crossed;
    /// detaching a handler that already removed itself does nothing.
    /// </summary>
    private EventHandler<PointerEventArgs>? _dragMove;

    public MyLabelsView()
    {
        InitializeComponent();
        // The subscription is made on each DataContext change because the view model can be
        // assigned after construction.
        DataContextChanged += OnDataContextChanged;
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is not MyLabelsViewModel vm) return;

        // Removing before adding keeps one subscription per handler when the same view model is
        // assigned again, so each event runs its handler once.
        vm.ActionCompleted -= OnActionCompleted;
        vm.ActionCompleted += OnActionCompleted;

        vm.StopCompleted -= OnStopCompleted;
        vm.StopCompleted += OnStopCompleted;

        vm.Cards.CollectionChanged -= OnCardsChanged;
        vm.Cards.CollectionChanged += OnCardsChanged;
    }

    /// <summary>
    /// Invokes through the UI dispatcher, so ResumeCountdown runs on the UI thread whichever thread
    /// raised the event; it passes no card index, 300 and an empty string.
    /// </summary>
    private void OnActionCompleted(object? sender, EventArgs e)
        => Dispatcher.UIThread.InvokeAsync(() => ResumeCountdown(null!, 300, null, ""));

    // 单卡:动作结束后重新读秒恢复为"检测中 (n)",并隐藏为下一项待机的进度条
    private void OnActionCompleted(int index)
        => Dispatcher.UIThread.InvokeAsync(() => ResumeCountdown(null!, 350, index, ""));

    // "停止检测"指令送达打印机那一刻:立刻把单卡标签改回"检测中 (n)",与当前进度前缀一致
    private void OnStopCompleted(int index)
    {
        // A missing view model or an index outside 0..Count-1 is ignored, so a stale index does
        // nothing.
        if (DataContext is not MyLabelsViewModel vm || index < 0 || index >= vm.Cards.Count) return;

        var card = vm.Cards[index];
        // Only cards that are printing or done get their label reset; cards in any other state
        // keep the label they show.
        if (card.PrintState is not (PrintLabelState.Printing or PrintLabelState.Done)) return;
        if (card.EditingPrinterIndex is { } pIdx)
        {
            // Progress is read for the card's printer, not the card: with 3 of 10 done the label
            // becomes the localized inspecting text plus (3/10); with no progress or a total of 0
            // it is the bare text.
            var pc = vm.GetActionProgress(pIdx);
            card.ActionLabel = pc is not null && pc.Value.total > 0
                ? $"{AppLocalizer.L("Label:Inspecting")} ({pc.Value.done}/{pc.Value.total})"
                : AppLocalizer.L("Label:Inspecting");
        }
    }

    // 卡片增删时,重建左侧当前文档的各状态计数(计数跨多张卡片,需整体重算)
    private void OnCardsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Counts are refreshed under the selected folder's key, so nothing happens while no folder
        // is selected.
        if (DataContext is not MyLabelsViewModel vm || vm.SelectedFolder is null) return;

        // Collects the printer index of each removed or added card, and the set refreshes each
        // printer once. Removing two cards on printer 1 and adding one on printer 2 gives two
        // calls, for 1 and 2. Cards with no EditingPrinterIndex add nothing, and a change that
        // carries no item lists refreshes nothing.
        var dirty = new HashSet<int>();
        if (e.OldItems is { } olds)
            foreach (MyLabelCardViewModel c in olds)
                if (c.EditingPrinterIndex is { } p) dirty.Add(p);
        if (e.NewItems is { } news)
            foreach (MyLabelCardViewModel c in news)
                if (c.EditingPrinterIndex is { } p) dirty.Add(p);

        foreach (var p in dirty)
            vm.RefreshSelectionStates(vm.SelectedFolder.Key, p);
    }

    // 鼠标松开:退出点击态;未拖拽则一次性重排为新顺序
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // The card is found by walking up from the event source to the nearest Border whose
        // DataContext is a card view model.
        var card = e.Source is Control src ? FindVisualParent<Border>(src, b => b.DataContext is MyLabelCardViewModel) : null;
        // Falls back to the card recorded on press when the release lands outside any card, so
        // IsPressed is still cleared.
        var released = card?.DataContext as MyLabelCardViewModel ?? _pressedCard;
        _pressedCard = null;
        // Detaches the drag-detection handler if the threshold was never crossed, then resets both
        // drag fields so the next press starts clean.
        if (_dragRoot != null && _dragMove != null) _dragRoot.PointerMoved -= _dragMove;
        _dragRoot = null;
        _dragMove = null;
        if (released is { } vmCard)
        {
            // EndDrag is called on every release that resolves to a card, whether or not a drag
            // began.
            vmCard.IsPressed = false;
            (DataContext as MyLabelsViewModel)?.EndDrag(vmCard);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        var vm = DataContext as MyLabelsViewModel;
        var findSource = e.Source as Control;
        // Nearest Button above the source; a press on a row button selects the card but does not
        // attach drag detection.
        var findButton = findSource != null ? FindVisualParent<Button>(findSource) : null;

        // 打印/分拣进度运行中(PrintProgress 未达 100)忽略所有卡片交互
        if (vm?.PrintProgress is > 0 and < 100) return;

        // The progress guard blocks only values strictly between 0 and 100, so at 0 or 100, or
        // with no view model, the press continues to this card lookup.
        var card = e.Source is Control src ? FindVisualParent<Border>(src, b => b.DataContext is MyLabelCardViewModel) : null;

        if (card?.DataContext is MyLabelCardViewModel cardVmRef)
        {
            // A card bound to a printer first selects that printer's folder context, then the card
            // itself is selected.
            if (vm != null && cardVmRef.EditingPrinterIndex is { } p)
                vm.SelectFolder(null, p);

            vm?.SelectCard(cardVmRef);
            // Capturing the pointer makes the release reach this control even when the pointer
            // leaves the row.
            e.Pointer.Capture(this);
            _pressedCard = cardVmRef;

            // 拖拽检测:超过阈值实时交换位置,由 vm.OnPointerMoved 处理
            var cardVm = cardVmRef!;
            // Distance is measured against the visual root. 9999 is used only when there is no
            // root, and then no handler is attached.
            var root = this.VisualRoot as Control;
            var startPos = root != null ? e.GetPosition(root).Y : 9999;
            if (root != null && card != null && findButton == null)
            {
                // Declared before assignment so the lambda can remove itself. Once the Y distance
                // from the press exceeds DragThreshold, it detaches, starts the drag and passes
                // that same move event to the view model, so the first move past the threshold is
                // not lost.
                EventHandler<PointerEventArgs>? onMove = null;
                onMove = (_, ev) =>
                {
                    if (root is not Control r) return;
                    var now = ev.GetPosition(r).Y;
                    if (Math.Abs(now - startPos) <= DragThreshold) return;
                    root.PointerMoved -= onMove;
                    vm!.BeginDrag(cardVm);
                    vm.OnPointerMoved(ev, r);
                };
                root.PointerMoved += onMove;
                // Stored so release can detach the handler if no drag began.
                _dragRoot = root;
                _dragMove = onMove;
            }
            else if (findButton != null)
            {
                // Marks a press on a row button as handled, so it is not processed further up the
                // tree.
                e.Handled = true;
            }
        }
    }

    private void OnRenameClick(object? sender, RoutedEventArgs e)
    {
        // Each command forwarder checks CanExecute first, so a disabled command is not run. The
        // open, quick-print, duplicate, move and delete handlers below follow the same pattern.
        if ((DataContext as MyLabelsViewModel)?.BeginRenameCommand.CanExecute(null) == true)
            (DataContext as MyLabelsViewModel)?.BeginRenameCommand.Execute(null);
    }

    private void OnRenameKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter or Tab commits only when raised by a TextBox; Escape clears RenameText and marks
        // the key handled.
        if ((e.Key == Key.Enter || e.Key == Key.Tab) && sender is TextBox && DataContext is MyLabelsViewModel vm)
            vm.CommitRenameCommand.Execute(null);
        else if (e.Key == Key.Escape && DataContext is MyLabelsViewModel)
            { CancelRename(); e.Handled = true; }
    }

    private void OnRenameLostFocus(object? sender, RoutedEventArgs e)
    {
        // Losing focus also commits, so clicking away keeps the edited name.
        if (DataContext is MyLabelsViewModel vm) vm.CommitRenameCommand.Execute(null);
    }

    private void CancelRename()
    {
        // Cancel only empties the page view model's edit text; it does not execute any command
        // itself.
        if (DataContext is MyLabelsViewModel vm) vm.RenameText = "";
    }

    private void OnDuplicateClick(object? sender, RoutedEventArgs e)
    {
        if ((DataContext as MyLabelsViewModel)?.DuplicateCommand.CanExecute(null) == true)
            (DataContext as MyLabelsViewModel)?.DuplicateCommand.Execute(null);
    }

    private void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        if ((DataContext as MyLabelsViewModel)?.OpenCommand.CanExecute(null) == true)
            (DataContext as MyLabelsViewModel)?.OpenCommand.Execute(null);
    }

    private void OnQuickPrintClick(object? sender, RoutedEventArgs e)
    {
        if ((DataContext as MyLabelsViewModel)?.QuickPrintCommand.CanExecute(null) == true)
            (DataContext as MyLabelsViewModel)?.QuickPrintCommand.Execute(null);
    }

    private void OnMoveClick(object? sender, RoutedEventArgs e)
    {
        if ((DataContext as MyLabelsViewModel)?.BeginMoveCommand.CanExecute(null) == true)
            (DataContext as MyLabelsViewModel)?.BeginMoveCommand.Execute(null);
    }

    private void OnMoveTargetChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The selection is copied to the page view model only when more than one target exists;
        // with zero or one target its MoveTargetIndex is left as it is. The combo also binds
        // SelectedIndex two-way to the row context's MoveTargetIndex.
        if (DataContext is MyLabelsViewModel vm && vm.MoveTargets.Count > 1)
            vm.MoveTargetIndex = ((ComboBox)sender!).SelectedIndex;
    }

    private void OnMoveConfirm(object? sender, RoutedEventArgs e)
    {
        if ((DataContext as MyLabelsViewModel)?.ConfirmMoveCommand.CanExecute(null) == true)
            (DataContext as MyLabelsViewModel)?.ConfirmMoveCommand.Execute(null);
    }

    private void OnMoveCancel(object? sender, RoutedEventArgs e)
    {
        if ((DataContext as MyLabelsViewModel)?.CancelMoveCommand.CanExecute(null) == true)
            (DataContext as MyLabelsViewModel)?.CancelMoveCommand.Execute(null);
    }

    private void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        if ((DataContext as MyLabelsViewModel)?.DeleteCommand.CanExecute(null) == true)
            (DataContext as MyLabelsViewModel)?.DeleteCommand.Execute(null);
    }

    private void OnEmptyAreaPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is MyLabelsViewModel vm)
            vm.ClearSelection();
    }

    // 列表视图的单行:名称 / 文件夹 / 尺寸 / 修改时间 / 操作按钮;移动时切换为目标文件夹选择
    private Border BuildListRow()
    {
        // One opaque gray brush is shared by the name and the folder, size and modified text
        // columns.
        var rowText = new ImmutableSolidColorBrush(0xFF424242);

        var row = new Border();
        row.Classes.Add("list-row");
        // The row Border adds or removes its selected class as the row context's IsCardSelected
        // changes.
        row.BindClass("selected", new ReflectionBinding("IsCardSelected"), null);

        // Star columns split the width left after the Auto action column. With 540 px left,
        // 2:1:0.7:1.7 over a total of 5.4 gives 200, 100, 70 and 170 px.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,1*,0.7*,1.7*,Auto") };
        row.Child = grid;

        // 名称列:图标 + 名称(重命名时换成输入框)
        var nameCell = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 14, 0)
        };
        Grid.SetColumn(nameCell, 0);
        grid.Children.Add(nameCell);

        // The tile background uses the icon's RGB at alpha 0x0F, giving a faint tint behind the
        // full-strength icon.
        var iconBox = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(4),
            Background = new ImmutableSolidColorBrush(0x0F594AE2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new MaterialIcon
            {
                Kind = MaterialIconKind.FileDocumentOutline,
                Width = 17,
                Height = 17,
                Foreground = new ImmutableSolidColorBrush(0xFF594AE2),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        Grid.SetColumn(iconBox, 0);
        nameCell.Children.Add(iconBox);

        var nameText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Normal,
            Foreground = rowText,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        // The name text and rename box share column 1 and are shown by opposite values of
        // IsRenaming, so only one of them is visible at a time.
        nameText.Bind(IsVisibleProperty, new ReflectionBinding("!IsRenaming"));
        nameCell.Children.Add(nameText);

        var renameBox = new TextBox
        {
            MinWidth = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetColumn(renameBox, 1);
        renameBox.Classes.Add("site-input");
        renameBox.Classes.Add("card-rename");
        // Two-way binding writes typed text back to the row context's RenameText.
        renameBox.Bind(TextBox.TextProperty, new ReflectionBinding("RenameText") { Mode = BindingMode.TwoWay });
        renameBox.Bind(IsVisibleProperty, new ReflectionBinding("IsRenaming"));
        renameBox.KeyDown += OnRenameKeyDown;
        renameBox.LostFocus += OnRenameLostFocus;
        nameCell.Children.Add(renameBox);

        grid.Children.Add(CreateRowText("FolderText", 1, rowText, TextTrimming.CharacterEllipsis));
        grid.Children.Add(CreateRowText("SizeText", 2, rowText, null));
        grid.Children.Add(CreateRowText("ModifiedText", 3, rowText, null));

        // 操作按钮
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 4);
        // Action buttons are hidden while IsMoving is true, when the move panel is shown instead.
        actions.Bind(IsVisibleProperty, new ReflectionBinding("!IsMoving"));
        grid.Children.Add(actions);

        actions.Children.Add(CreateRowIconButton(MaterialIconKind.FolderOpenOutline, OnOpenClick));
        var quickPrint = CreateRowIconButton(MaterialIconKind.PrinterOutline, OnQuickPrintClick);
        ToolTip.SetTip(quickPrint, "快捷打印");
        actions.Children.Add(quickPrint);
        actions.Children.Add(CreateRowIconButton(MaterialIconKind.PencilOutline, OnRenameClick));
        actions.Children.Add(CreateRowIconButton(MaterialIconKind.ContentCopy, OnDuplicateClick));
        actions.Children.Add(CreateRowIconButton(MaterialIconKind.FolderMoveOutline, OnMoveClick));
        var delete = CreateRowIconButton(MaterialIconKind.DeleteOutline, OnDeleteClick);
        delete.Classes.Add("danger");
        actions.Children.Add(delete);

        // 移动到:目标文件夹选择 + 确定 / 取消
        var movePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(movePanel, 1);
        // The move panel spans columns 1 through 4, covering the folder, size, modified and action
        // columns.
        Grid.SetColumnSpan(movePanel, 4);
        movePanel.Bind(IsVisibleProperty, new ReflectionBinding("IsMoving"));
        grid.Children.Add(movePanel);

        movePanel.Children.Add(new TextBlock
        {
            Text = AppLocalizer.L("Labels:MoveTo"),
            FontSize = 12.5,
            Foreground = new ImmutableSolidColorBrush(0x8A000000),
            VerticalAlignment = VerticalAlignment.Center
        });

        var moveTarget = new ComboBox
        {
            Width = 170,
            MinWidth = 0,
            CornerRadius = new CornerRadius(8)
        };
        moveTarget.Classes.Add("card-move");
        // Targets come from the enclosing UserControl's DataContext rather than the row's context,
        // while SelectedIndex binds to the row context.
        moveTarget.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("DataContext.MoveTargets")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        moveTarget.Bind(ComboBox.SelectedIndexProperty, new ReflectionBinding("MoveTargetIndex") { Mode = BindingMode.TwoWay });
        moveTarget.SelectionChanged += OnMoveTargetChanged;
        movePanel.Children.Add(moveTarget);

        var confirm = new Button
        {
            Height = 34,
            Padding = new Thickness(14, 0, 14, 0),
            Content = new TextBlock { Text = AppLocalizer.L("Labels:Ok") }
        };
        confirm.Classes.Add("nav-primary");
        confirm.Click += OnMoveConfirm;
        movePanel.Children.Add(confirm);

        var cancel = new Button
        {
            Content = AppLocalizer.L("Ext:CancelButton"),
            Height = 34,
            Padding = new Thickness(12, 0, 12, 0)
        };
        cancel.Classes.Add("nav-pill");
        cancel.Click += OnMoveCancel;
        movePanel.Children.Add(cancel);

        return row;
    }

    private static TextBlock CreateRowText(string path, int column, IBrush foreground, TextTrimming? trimming)
    {
        var text = new TextBlock
        {
            FontSize = 14,
            Foreground = foreground,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        // Trimming is applied only when given; null leaves the TextBlock's default.
        if (trimming != null) text.TextTrimming = trimming;
        Grid.SetColumn(text, column);
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
        return text;
    }

    private static Button CreateRowIconButton(MaterialIconKind kind, EventHandler<RoutedEventArgs> onClick)
    {
        // Each row icon button shows a 16 px icon, gets the card-icon-btn style class and routes
        // Click to the given handler.
        var button = new Button
        {
            Content = new MaterialIcon { Kind = kind, Width = 16, Height = 16 }
        };
        button.Classes.Add("card-icon-btn");
        button.Click += onClick;
        return button;
    }
}
