/*
 * Edits one label's name, size, corner radius and grid spacing in a dialog placed over a host
 * TopLevel, and returns the result through a task. ShowAsync attaches the control, hooks the
 * Escape key and the owner window's Closed event, then awaits a TaskCompletionSource. OK, Cancel,
 * Escape or closing the owner window completes that task. The width and height boxes, the
 * orientation radios and the preset combo mirror each other, and the _syncing flag stops the
 * change events raised by that mirroring from echoing back. Close completes the task once, unhooks
 * the handlers and detaches the control.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using BelreLia.Models;
namespace BelreLia.Controls;

/// <summary>纸张尺寸 + 网格间距设置窗口。</summary>
public partial class PageSetupControl : UserControl
{
    public PageSetupControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Holds the dialog result, where null means cancelled. Close and the host-closed handler both
    /// check IsCompleted first, so whichever path runs first sets the result that is kept.
    /// </summary>
    private readonly TaskCompletionSource<PageSetupRequest?> _tcs = new();
    private readonly string _originalName = "标签";
    /// <summary>
    /// Clamped to at least 1 in the constructor; it only decides which hint text is shown.
    /// </summary>
    private readonly int _pageCount;
    /// <summary>
    /// Re-entrancy guard that is true while the code itself writes box values or the combo
    /// selection, so the change handlers return early instead of looping. For example, a preset
    /// writes WidthBox, whose ValueChanged event would otherwise run UpdateDerived halfway through
    /// the update.
    /// </summary>
    private bool _syncing;

    /// <summary>
    /// 打开时带入当前标签的设置（名称 + 尺寸 + 角半径 + 网格间距）。
    /// pageCount 为总标签数：>1 时"所有标签"改的是尺寸与网格间距，名称只改本标签。
    /// </summary>
    public PageSetupControl(PageSetupRequest current, int pageCount = 1) : this()
    {
        _pageCount = Math.Max(1, pageCount);
        _originalName = string.IsNullOrWhiteSpace(current.Name) ? "标签" : current.Name;
        // Set before the boxes are filled so their value-changed events don't run UpdateDerived on
        // half-loaded values; it runs once after the guard is cleared.
        _syncing = true;
        this.FindControl<TextBox>("NameBox")?.Text = _originalName;
        // Values are rounded to 2 decimals before conversion, so 99.996 mm shows as 100.
        this.FindControl<NumericUpDown>("GridBox")?.Value = (decimal)Math.Round(current.GridSpacingMm, 2);
        this.FindControl<NumericUpDown>("RadiusBox")?.Value = (decimal)Math.Round(current.CornerRadiusMm, 2);
        this.FindControl<NumericUpDown>("WidthBox")?.Value = (decimal)Math.Round(current.WidthMm, 2);
        this.FindControl<NumericUpDown>("HeightBox")?.Value = (decimal)Math.Round(current.HeightMm, 2);

        var combo = this.FindControl<ComboBox>("PresetCombo");
        if (combo != null)
        {
            combo.ItemsSource = Presets.Select(p => p.Label).ToList();
            // Gives the matching preset index in either orientation, or 0 (custom) when none
            // matches.
            combo.SelectedIndex = MatchPreset(current.WidthMm, current.HeightMm);
        }

        var hint = this.FindControl<TextBlock>("HintText");
        if (hint != null)
            hint.Text = _pageCount > 1
                ? $"共 {_pageCount} 个标签：选「所有标签」会一次改掉所有标签的尺寸与网格间距（名称只改本标签）。"
                : "提示：宽/高就是这张标签的实际尺寸，改变后画布会按新尺寸重新适应窗口。";
        _syncing = false;
        UpdateDerived();
    }

    #region 预设尺寸

    /// <summary>
    /// The entry at index 0 with zero size stands for custom and is skipped when matching and
    /// selecting presets.
    /// </summary>
    private readonly record struct Preset(string Label, double WidthMm, double HeightMm);

    private static readonly Preset[] Presets =
    {
        new("自定义", 0, 0),
        new("100 × 60 mm（常用）", 100, 60),
        new("100 × 50 mm", 100, 50),
        new("80 × 50 mm", 80, 50),
        new("70 × 40 mm", 70, 40),
        new("60 × 40 mm", 60, 40),
        new("50 × 30 mm", 50, 30),
        new("40 × 30 mm", 40, 30),
        new("60 × 60 mm（方形）", 60, 60),
        new("100 × 150 mm（物流）", 100, 150),
    };

    #endregion

    #region 读取数值

    /// <summary>
    /// Reads a NumericUpDown value as a double; a missing control or a null Value gives the
    /// fallback.
    /// </summary>
    private static double BoxValue(Control? root, string name, double fallback)
        => (double?)root?.FindControl<NumericUpDown>(name)?.Value ?? fallback;

    private double WidthMm => BoxValue(this, "WidthBox", 100);
    private double HeightMm => BoxValue(this, "HeightBox", 60);

    /// <summary>与哪个预设匹配（0 = 自定义）。支持横竖对调。</summary>
    private static int MatchPreset(double widthMm, double heightMm)
    {
        // Starts at 1 to skip the custom entry. The tolerance is 0.01 mm, and the second test
        // accepts swapped sides, so 60 × 100 matches the 100 × 60 preset at index 1.
        for (int i = 1; i < Presets.Length; i++)
        {
            var p = Presets[i];
            if (Math.Abs(p.WidthMm - widthMm) < 0.01 && Math.Abs(p.HeightMm - heightMm) < 0.01) return i;
            if (Math.Abs(p.WidthMm - heightMm) < 0.01 && Math.Abs(p.HeightMm - widthMm) < 0.01) return i;
        }
        return 0;
    }

    /// <summary>根据当前宽高刷新方向单选框 + 预设下拉框。</summary>
    private void UpdateDerived()
    {
        // Skips nested calls, and while it runs the other handlers ignore the radio and combo
        // changes it makes.
        if (_syncing) return;
        _syncing = true;
        try
        {
            double w = WidthMm, h = HeightMm;
            // A square counts as portrait, and both radios use the same h >= w split, so exactly
            // one of them is checked.
            this.FindControl<RadioButton>("PortraitRadio")?.IsChecked = h >= w;
            this.FindControl<RadioButton>("LandscapeRadio")?.IsChecked = w > h;
            var combo = this.FindControl<ComboBox>("PresetCombo");
            if (combo != null)
            {
                int idx = MatchPreset(w, h);
                // Writes only on a real change, so no needless SelectionChanged is raised.
                if (combo.SelectedIndex != idx) combo.SelectedIndex = idx;
            }
        }
        finally
        {
            _syncing = false;
        }
    }

    #endregion

    #region 事件

    private void OnSizeChanged(object? sender, NumericUpDownValueChangedEventArgs e) => UpdateDerived();

    /// <summary>选了预设：把宽/高写进输入框（方向按预设原样）。</summary>
    private void OnPresetChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncing) return;
        if (sender is not ComboBox cb) return;
        int idx = cb.SelectedIndex;
        // Choosing custom, or an out-of-range index such as -1 when the selection is cleared,
        // leaves the boxes as they are.
        if (idx <= 0 || idx >= Presets.Length) return; // 0 = 自定义
        var preset = Presets[idx];
        _syncing = true;
        // The preset is written as listed even if the label was landscape; UpdateDerived then sets
        // the radios from the new sizes.
        this.FindControl<NumericUpDown>("WidthBox")?.Value = (decimal)preset.WidthMm;
        this.FindControl<NumericUpDown>("HeightBox")?.Value = (decimal)preset.HeightMm;
        _syncing = false;
        UpdateDerived();
    }

    private void OnPortraitClick(object? sender, RoutedEventArgs e) => SetOrientation(true);
    private void OnLandscapeClick(object? sender, RoutedEventArgs e) => SetOrientation(false);

    /// <summary>横竖切换：宽高互换（只在方向不符时才动）。</summary>
    private void SetOrientation(bool portrait)
    {
        if (_syncing) return;
        double w = WidthMm, h = HeightMm;
        // Uses the same rule as UpdateDerived, where a square is portrait, so choosing landscape
        // on 60 × 60 swaps it to 60 × 60 and nothing visibly changes.
        bool currentlyPortrait = h >= w;
        if (portrait == currentlyPortrait) return; // 已经是目标方向
        _syncing = true;
        this.FindControl<NumericUpDown>("WidthBox")?.Value = (decimal)Math.Round(h, 2);
        this.FindControl<NumericUpDown>("HeightBox")?.Value = (decimal)Math.Round(w, 2);
        // 先置为自定义，随后由 UpdateDerived 按新宽高重新匹配预设
        var combo = this.FindControl<ComboBox>("PresetCombo");
        if (combo != null) combo.SelectedIndex = 0;
        _syncing = false;
        UpdateDerived();
    }

    /// <summary>确定：把新设置交给调用方并关闭。</summary>
    private void OnOk(object? sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only name falls back to the name the dialog opened with.
        string? name = this.FindControl<TextBox>("NameBox")?.Text?.Trim();
        double grid = BoxValue(this, "GridBox", 5);
        double radius = BoxValue(this, "RadiusBox", 0);
        // Only an explicitly checked AllPagesRadio applies size and grid to every label; a missing
        // radio means this label only.
        bool all = this.FindControl<RadioButton>("AllPagesRadio")?.IsChecked == true;
        Close(new PageSetupRequest(
            string.IsNullOrWhiteSpace(name) ? _originalName : name,
            WidthMm, HeightMm, radius, grid, all));
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    /// <summary>
    /// Can run again after completion: the task keeps its first result and each unhook is guarded
    /// by a null check, so a second call only repeats DialogHost.Detach.
    /// </summary>
    private void Close(PageSetupRequest? result)
    {
        if (!_tcs.Task.IsCompleted) _tcs.TrySetResult(result);
        if (_ownerWindow != null && _hostClosedHandler != null)
        {
            _ownerWindow.Closed -= _hostClosedHandler;
            _hostClosedHandler = null;
        }
        if (_host != null && _escHandler != null)
        {
            _host.RemoveHandler(KeyDownEvent, _escHandler);
            _escHandler = null;
        }
        _ownerWindow = null;
        _host = null;
        DialogHost.Detach(this);
    }

    #endregion

    #region 对话框外壳

    private TopLevel? _host;
    private Window? _ownerWindow;
    private EventHandler<KeyEventArgs>? _escHandler;
    private EventHandler? _hostClosedHandler;

    public async Task<PageSetupRequest?> ShowAsync(TopLevel host)
    {
        // A null host or a failed attach returns null at once, with no key or close handlers
        // registered.
        if (host == null) return null;
        _host = host;
        if (!DialogHost.Attach(host, this)) return null;
        _escHandler = (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Close(null);
        };
        // Tunnel routing lets the host see Escape before inner controls such as the name box can
        // handle it.
        host.AddHandler(KeyDownEvent, _escHandler, RoutingStrategies.Tunnel);
        if (host is Window w)
        {
            _ownerWindow = w;
            // Closing the owner window only completes the task with null and unhooks nothing
            // itself.
            _hostClosedHandler = (_, _) =>
            {
                if (!_tcs.Task.IsCompleted) _tcs.TrySetResult(null);
            };
            w.Closed += _hostClosedHandler;
        }
        EventHandler<VisualTreeAttachmentEventArgs>? attached = null;
        attached = (_, _) => { DetachedFromVisualTree -= attached!; };
        AttachedToVisualTree += attached;
        // Waits until OK, Cancel, Escape or the owner window closing sets the result.
        return await _tcs.Task;
    }


    #endregion
}
