/*
 * Holds the static option tables, the record-to-JSON helpers, the handlers that turn model events
 * into property notifications, and the arrange, stacking, rotate, zoom and view-toggle commands of
 * the main view model. Each arrange command computes the new positions, sizes, rotations or list
 * order and sends them through UndoStack.Execute, wrapping per-element changes in a
 * CompositeCommand, so a multi-element change is one undo step. Stacking depth lives only in the
 * order of Elements. Any change to that collection runs NormalizeZIndex, so the stacking commands
 * only reorder the list and never set ZIndex themselves.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using BelreLia.Abp.Localization;
using BelreLia.Commands;
using BelreLia.Core;
using BelreLia.Core.DataSource;
using BelreLia.Core.Icons;
using BelreLia.Core.Preferences;
using BelreLia.Core.Printing;
using BelreLia.Models;
using BelreLia.Services.Auth;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private static readonly TimeSpan CardDataJsonAutoApplyDelay = TimeSpan.FromMilliseconds(600);

    #region 带变量文字（{字段名} / {{:值名}}：编辑模板与数据源均可）

    /// <summary>合法的字段名探测：用于在右键菜单里决定是否列出单个字段，与 <see cref="BelreLia.Core.DataSource.DataBindingResolver"/> 的宽容规则保持一致。</summary>
    private static readonly Regex FieldTokenRegex = new(@"\{([^{}]+)\}", RegexOptions.Compiled);

    #endregion

    /// <summary>
    /// The last entry uses int.MaxValue for "All", so every record fits on one page.
    /// DefaultPageSize takes the first entry, which is 10 per page.
    /// </summary>
    private static readonly RecordPageSizeOption[] DefaultPageSizeOptions =
    {
        new RecordPageSizeOption(10, "10"),
        new RecordPageSizeOption(25, "25"),
        new RecordPageSizeOption(50, "50"),
        new RecordPageSizeOption(100, "100"),
        new RecordPageSizeOption(int.MaxValue, "All"),
    };

    private static readonly RecordPageSizeOption DefaultPageSize = DefaultPageSizeOptions[0];

    /// <summary>
    /// Sizes are width then height in millimetres, so the landscape A4 entry swaps 210 and 297. The
    /// 0 × 0 entry is the one named as label-sized paper.
    /// </summary>
    public static readonly (string Name, double WidthMm, double HeightMm)[] PrintPapers =
    {
        ("与标签同大（单标签）", 0, 0),
        ("A4（210 × 297 mm）", 210, 297),
        ("A4 横向（297 × 210 mm）", 297, 210),
        ("A5（148 × 210 mm）", 148, 210),
        ("A3（297 × 420 mm）", 297, 420),
        ("Letter（216 × 279 mm）", 216, 279),
        ("标签纸 100 × 150 mm", 100, 150),
        ("标签纸 100 × 60 mm", 100, 60),
    };

    /// <summary>记录分页的每页条数选项。</summary>
    public sealed class RecordPageSizeOption
    {
        public RecordPageSizeOption(int size, string label)
        {
            Size = size;
            Label = label;
        }

        public int Size { get; }

        public string Label { get; }
    }

    public enum QuickPanelKind
    {
        None = 0,
        ElementPalette = 1,
        ElementList = 2,
        Data = 3,
        ElementProps = 4,
    }

    public enum StyleScopeKind
    {
        Table = 0,
        Cells = 1,
        Characters = 2,
    }

    /// <summary>把一条记录按数据源字段顺序写成 JSON 对象；记录缺失的字段取字段当前值。</summary>
    internal static void WriteRecordJson(Utf8JsonWriter writer, DataSourceDefinition ds, Dictionary<string, string>? record)
    {
        writer.WriteStartObject();
        // Keys follow the order of ds.Fields, and record keys that are not fields are not written.
        // A null current value is written as an empty string.
        foreach (var field in ds.Fields)
        {
            var value = record != null && record.TryGetValue(field.Name, out var recordValue) ? recordValue : field.CurrentValue;
            writer.WriteString(field.Name, value ?? "");
        }
        writer.WriteEndObject();
    }

    /// <summary>按数据源字段生成一条完整记录；记录缺失的字段取字段当前值。</summary>
    internal static Dictionary<string, string> BuildRecordValues(Dictionary<string, string>? record, DataSourceDefinition ds)
    {
        // Ordinal comparison makes field names case-sensitive. If a field name repeats in
        // ds.Fields, the later field overwrites the earlier entry.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in ds.Fields)
        {
            values[field.Name] = record != null && record.TryGetValue(field.Name, out var recordValue)
                ? recordValue
                : field.CurrentValue ?? "";
        }
        return values;
    }

    private void OnLanguageChanged()
    {
        StatusText = Loc.T("StatusReady");
        // An empty property name tells bindings that every property changed, so all localized text
        // refreshes at once.
        OnPropertyChanged(string.Empty);
    }

    private void OnCurrentUserChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CurrentUserName));
        OnPropertyChanged(nameof(CurrentUserInitial));
        OnPropertyChanged(nameof(CurrentUserMenuHeader));
        // 换成一位已登录用户：清掉之前的偏好，重新加载字体库和这位用户的偏好（窗口打开时尚未登录，那次加载被拒）。
        if (sender is IAuthService { IsLoggedIn: true })
            Dispatcher.UIThread.Post(() =>
            {
                // Reset runs before LoadAsync so the previous user's preferences do not linger.
                // The load task is kept in DesignerPreferencesLoad rather than awaited here. Post
                // queues this work on the UI thread whichever thread raised the event.
                DesignerPreferenceStore.Reset();
                _ = LoadDesignerFontsAsync();
                DesignerPreferencesLoad = DesignerPreferenceStore.LoadAsync();
            });
    }

    private void OnStatusPanelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the panel's open state matters here; every other property change from the status
        // panel is ignored.
        if (e.PropertyName == "IsOpen")
            OnPropertyChanged(nameof(IsStatusBarVisible));
    }

    private void OnPageElementsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // This also runs after ReorderElementsCommand changes the list and after undo or redo, so
        // ZIndex always follows the current list order.
        NormalizeZIndex();
        OnPropertyChanged(nameof(ElementCount));
    }

    private void OnUndoStateChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        // Without these calls, the Undo and Redo buttons would keep their old enabled state.
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        // A recorded step (align, distribute, same size, rotate) may move the selected element.
        NotifyElementGeometryChanged();
    }



    #region 命令





    /// <summary>
    /// 底部「模板」条的删除钮：删当前卡片。
    /// </summary>
    [RelayCommand]
    private void RemoveTemplateOrSelected()
    {
        // With no active template, the command does nothing.
        if (ActiveTemplate != null)
            CloseTemplate(ActiveTemplate);
    }

    #endregion

    #region 对齐、分布、层次与旋转

    [RelayCommand]
    private void AlignRight()
    {
        var targets = EditableSelection;
        // The right edge is the maximum over all selected elements, but only editable ones move. A
        // non-editable element can set the edge without moving. Example: A at X 10, width 20, and
        // B at X 50, width 10, give right = 60, so A moves to X 40.
        if (targets.Count == 0 || SelectedElements.Count < 2) return;
        var right = SelectedElements.Max(e => e.X + e.Width);
        UndoStack.Execute(new CompositeCommand(
            targets.Select(el => (IUndoableCommand)new MoveElementCommand(el, el.X, el.Y, right - el.Width, el.Y)).ToArray()));
    }

    [RelayCommand]
    private void DistributeH()
    {
        // Sorting by left edge makes the first and last elements the anchors. Example: three
        // elements 10 wide at X 0, 15 and 90 give left 0, right 100, total width 30 and gap 35, so
        // they land at 0, 45 and 90. If the widths exceed the span, the gap is negative and the
        // elements overlap evenly.
        var items = EditableSelection.OrderBy(e => e.X).ToList();
        if (items.Count < 3) return;
        double left = items[0].X;
        double right = items[^1].X + items[^1].Width;
        double totalW = items.Sum(e => e.Width);
        double gap = (right - left - totalW) / (items.Count - 1);
        double current = left;
        var moves = new List<IUndoableCommand>();
        foreach (var el in items)
        {
            moves.Add(new MoveElementCommand(el, el.X, el.Y, current, el.Y));
            current += el.Width + gap;
        }
        UndoStack.Execute(new CompositeCommand(moves.ToArray()));
    }

    [RelayCommand]
    private void MakeSameSize()
    {
        // Every selected element takes the size of the first selected element.
        var targets = EditableSelection;
        if (targets.Count == 0 || SelectedElements.Count < 2) return;
        // The size source comes from SelectedElements, not from targets, so it may be an element
        // that is not itself resized.
        var first = SelectedElements[0];
        UndoStack.Execute(new CompositeCommand(
            targets.Select(el => (IUndoableCommand)new ResizeElementCommand(el, el.Width, el.Height, first.Width, first.Height)).ToArray()));
    }

    // The element list is the stacking order: index 0 is on top. Each command reorders the list
    // and OnPageElementsChanged renumbers ZIndex from it.

    [RelayCommand]
    private void BringToFront() =>
        ApplyStackOrder(Elements.Where(SelectedElements.Contains).Concat(Elements.Where(e => !SelectedElements.Contains(e))));

    /// <summary>
    /// Both this and BringToFront keep the relative order inside the selected and unselected
    /// groups. Putting the selection at the end of the list puts it at the bottom.
    /// </summary>
    [RelayCommand]
    private void SendToBack() =>
        ApplyStackOrder(Elements.Where(e => !SelectedElements.Contains(e)).Concat(Elements.Where(SelectedElements.Contains)));

    [RelayCommand]
    private void BringForward()
    {
        var order = Elements.ToList();
        // Each selected element swaps with the unselected one just above it.
        for (var i = 1; i < order.Count; i++)
        {
            // Scanning upward lets a block of selected elements rise together. Example: [U, S1,
            // S2] becomes [S1, U, S2] and then [S1, S2, U]. A selected element already at index 0
            // stays put.
            if (SelectedElements.Contains(order[i]) && !SelectedElements.Contains(order[i - 1]))
                (order[i - 1], order[i]) = (order[i], order[i - 1]);
        }
        ApplyStackOrder(order);
    }

    [RelayCommand]
    private void SendBackward()
    {
        var order = Elements.ToList();
        // This mirrors BringForward from the bottom: [S1, S2, U] becomes [S1, U, S2] and then [U,
        // S1, S2].
        for (var i = order.Count - 2; i >= 0; i--)
        {
            if (SelectedElements.Contains(order[i]) && !SelectedElements.Contains(order[i + 1]))
                (order[i + 1], order[i]) = (order[i], order[i + 1]);
        }
        ApplyStackOrder(order);
    }

    private void ApplyStackOrder(IEnumerable<ElementBase> after)
    {
        var order = after.ToList();
        // With nothing selected, or with an unchanged order, no command is recorded, so the undo
        // stack gets no empty step. The command receives a copy of the old order and the new one.
        if (SelectedElements.Count == 0 || order.SequenceEqual(Elements)) return;
        UndoStack.Execute(new ReorderElementsCommand(Elements, Elements.ToList(), order));
    }

    /// <summary>列表顺序即层次：第 0 个在最上层，ZIndex 最大。</summary>
    private void NormalizeZIndex()
    {
        // With three elements, indices 0, 1 and 2 get ZIndex 2, 1 and 0.
        for (var i = 0; i < Elements.Count; i++)
            Elements[i].ZIndex = Elements.Count - 1 - i;
    }

    [RelayCommand]
    private void Rotate90CW() => RotateSelection(90);

    [RelayCommand]
    private void Rotate90CCW() => RotateSelection(-90);

    private void RotateSelection(double degrees)
    {
        var targets = EditableSelection;
        // Only editable elements rotate. With none, the user gets a hint in the status bar and
        // nothing is recorded.
        if (targets.Count == 0)
        {
            StatusText = Loc.T("RotateSelectHint");
            return;
        }
        // C# % keeps the sign of the left operand, so 360 is added back: 0 − 90 gives 270.
        UndoStack.Execute(new CompositeCommand(
            targets.Select(el => (IUndoableCommand)new RotationCommand(el, el.Rotation, ((el.Rotation + degrees) % 360 + 360) % 360)).ToArray()));
    }

    #endregion

    #region 缩放与视图开关

    [RelayCommand]
    private void ZoomIn()
    {
        // Steps of 0.25 up to a cap of 10. ZoomOut mirrors this with a floor of 0.1, so 0.25 goes
        // to 0.1 rather than 0.
        ZoomLevel = Math.Min(10, ZoomLevel + 0.25);
    }

    [RelayCommand]
    private void ZoomOut()
    {
        ZoomLevel = Math.Max(0.1, ZoomLevel - 0.25);
    }

    [RelayCommand]
    private void ZoomReset() => ZoomLevel = 1;

    /// <summary>适应窗口：视图按视口大小算出缩放。</summary>
    [RelayCommand]
    private void ZoomFit() => FitRequest++;

    [RelayCommand]
    private void TogglePreviewMode() => IsPreviewMode = !IsPreviewMode;

    [RelayCommand]
    private void ToggleRuler() => IsRulerVisible = !IsRulerVisible;

    [RelayCommand]
    private void ToggleSnap() => IsSnapEnabled = !IsSnapEnabled;

    #endregion
}
