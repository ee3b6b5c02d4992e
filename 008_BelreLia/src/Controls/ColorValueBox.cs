/*
 * Keeps two forms of one color in step: the text box shows the display string, and ColorHex holds
 * the model string, with HexColor converting between them. When ColorHex changes from outside,
 * OnPropertyChanged rewrites the text. Typed text is committed on Enter or on focus loss; Commit
 * parses it, writes ColorHex, and normalizes the text. While Commit writes ColorHex, the _syncing
 * flag stops OnPropertyChanged from echoing the value back into the box. Input that fails to parse
 * is replaced with the last accepted text.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using BelreLia.Core;

namespace BelreLia.Controls;

/// <summary>
/// 颜色值输入框：可直接键入色值（#RGB / #RRGGBB / #RRGGBBAA，透明度在后）
/// 或点色块打开取色器；Enter 或失焦时提交。ColorHex 采用 model 格式（#AARRGGBB）。
///
/// <para><b>业务约束（务必保留）：</b>这是项目唯一允许的颜色/透明度输入控件——
/// <c>极禁止</c>直接使用 <c>NumericUpDown</c> 或无 <c>Converter</c> 的
/// <c>TextBox</c> 编辑颜色（#AARRGGBB）与透明度类字段。项目内所有色值、透明度输入
/// 必须复用本控件，以保证显示/内部格式转换一致且不会出现无效输入。</para>
/// </summary>
public class ColorValueBox : UserControl
{
    /// <summary>
    /// Two-way by default, so a plain binding receives values committed from the box without naming
    /// a mode.
    /// </summary>
    public static readonly StyledProperty<string?> ColorHexProperty =
        AvaloniaProperty.Register<ColorValueBox, string?>(nameof(ColorHex), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>为 true 时切换为行内小尺寸样式（列表/检测框等嵌入输入框中使用）。</summary>
    public static readonly StyledProperty<bool> CompactProperty =
        AvaloniaProperty.Register<ColorValueBox, bool>(nameof(Compact));

    public string? ColorHex
    {
        get => GetValue(ColorHexProperty);
        set => SetValue(ColorHexProperty, value);
    }

    public bool Compact
    {
        get => GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }

    private readonly TextBox _box;
    /// <summary>
    /// True only while Commit writes ColorHex, so the property-changed handler ignores that write.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// The last text known to parse, used both to skip unchanged commits and to revert bad input;
    /// it starts empty until ColorHex is first set.
    /// </summary>
    private string _lastGood;

    public ColorValueBox()
    {
        _lastGood = string.Empty;
        _box = new TextBox();
        _box.Classes.Add("mud-color-input");
        _box.LostFocus += (_, _) => Commit();
        _box.KeyDown += OnKeyDown;
        ToolTip.SetTip(_box, "输入色值后按 Enter 生效：#RGB / #RRGGBB / #RRGGBBAA（透明度在后）；点左侧色块打开取色器");
        Content = _box;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == CompactProperty)
        {
            ApplyCompact(Compact);
            return;
        }

        if (change.Property != ColorHexProperty || _syncing)
        {
            return;
        }

        // 外部（取色器覆盖/值回传）变更：刷新编辑框展示
        var display = HexColor.ToDisplay(HexColor.ParseModel(ColorHex));
        _lastGood = display;
        _box.Text = display;
    }

    private void ApplyCompact(bool compact)
    {
        // ClearValue hands each property back to styles and the template instead of forcing a
        // fixed non-compact size.
        if (!compact)
        {
            _box.ClearValue(WidthProperty);
            _box.ClearValue(HeightProperty);
            _box.ClearValue(TemplatedControl.FontSizeProperty);
            _box.ClearValue(TemplatedControl.PaddingProperty);
            _box.ClearValue(TextBox.TextAlignmentProperty);
            _box.ClearValue(TemplatedControl.BorderThicknessProperty);
            _box.ClearValue(TemplatedControl.BorderBrushProperty);
            return;
        }

        _box.Width = 58;
        _box.Height = 22;
        _box.FontSize = 10;
        _box.Padding = new Thickness(2, 0);
        _box.TextAlignment = Avalonia.Media.TextAlignment.Left;
        _box.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1F000000"), 1);
        // Only a bottom border is drawn, giving the inline look.
        _box.BorderThickness = new Thickness(0, 0, 0, 1);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter 仅用于提交取色，避免冒泡触发外层保存/新建确认等对话框
        e.Handled = true;
        Commit();
    }

    private void Commit()
    {
        // Unchanged text returns early, so a LostFocus that follows an Enter commit does no second
        // parse.
        if (string.Equals(_box.Text, _lastGood, StringComparison.Ordinal))
        {
            return;
        }

        if (!HexColor.TryParseInput(_box.Text, out var color))
        {
            // 格式无效：回退显示上一次有效值
            _box.Text = _lastGood;
            return;
        }

        var model = HexColor.ToModel(color);
        var display = HexColor.ToDisplay(color);

        _syncing = true;
        try
        {
            // A case-insensitive match skips the write, so the same color in different letter case
            // does not push a new value to the binding.
            if (!string.Equals(model, ColorHex, StringComparison.OrdinalIgnoreCase))
            {
                // SetCurrentValue changes the value without replacing an existing binding on the
                // property.
                SetCurrentValue(ColorHexProperty, model);
            }
        }
        finally
        {
            _syncing = false;
        }

        // The box always ends up showing the normalized display form, whatever spelling was typed.
        _lastGood = display;
        _box.Text = display;
    }
}
