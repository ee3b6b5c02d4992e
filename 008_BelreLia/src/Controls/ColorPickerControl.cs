using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BelreLia.Core;

namespace BelreLia.Controls;

/// <summary>
/// 取色弹层：色值框（<see cref="ColorValueBox"/>）+ 常用色 + 偏好色（<see cref="FavoriteColors"/>，＋/✕ 读写）。
/// Every pick goes to <see cref="LivePreview"/> at once; <see cref="ShowAsync"/> returns the
/// chosen colour in model form (#RRGGBB / #AARRGGBB) on OK, and null when cancelled or dismissed.
/// </summary>
public sealed class ColorPickerControl : UserControl
{
    private static readonly string[] Palette =
    {
        "#000000", "#424242", "#757575", "#BDBDBD", "#FFFFFF",
        "#F44336", "#FF9800", "#FFEB3B", "#4CAF50", "#009688",
        "#00BCD4", "#2196F3", "#3F51B5", "#594AE2", "#9C27B0",
        "#E91E63", "#795548", "#607D8B", "#8BC34A", "#FFC107",
    };

    private readonly TaskCompletionSource<string?> _tcs = new();
    private readonly Border _swatch;
    private readonly ColorValueBox _valueBox;
    private readonly WrapPanel _favorites;
    private string _current = "#000000";
    /// <summary>
    /// True while the picker itself writes the value box, so that write is not taken for a pick.
    /// </summary>
    private bool _syncing;

    /// <summary>Called with every colour the user picks before confirming.</summary>
    public Action<string>? LivePreview { get; set; }

    public ColorPickerControl()
    {
        _swatch = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.Parse("#1F000000")),
            VerticalAlignment = VerticalAlignment.Center
        };
        _valueBox = new ColorValueBox { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _valueBox.PropertyChanged += (_, e) =>
        {
            if (e.Property == ColorValueBox.ColorHexProperty && !_syncing && !string.IsNullOrEmpty(_valueBox.ColorHex))
                Pick(_valueBox.ColorHex!);
        };
        var valueRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        valueRow.Children.Add(_swatch);
        Grid.SetColumn(_valueBox, 1);
        valueRow.Children.Add(_valueBox);

        var palette = new WrapPanel();
        foreach (var hex in Palette)
            palette.Children.Add(CreateSwatchButton(hex));

        var addFavorite = new Button { Content = "＋", Classes = { "mud-btn-text" }, Padding = new Thickness(6, 2) };
        ToolTip.SetTip(addFavorite, "把当前颜色加入偏好色");
        addFavorite.Click += (_, _) => { FavoriteColors.Add(_current); RebuildFavorites(); };
        var removeFavorite = new Button { Content = "✕", Classes = { "mud-btn-text" }, Padding = new Thickness(6, 2) };
        ToolTip.SetTip(removeFavorite, "从偏好色中移除当前颜色");
        removeFavorite.Click += (_, _) => { FavoriteColors.Remove(_current); RebuildFavorites(); };
        var favoritesHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        favoritesHeader.Children.Add(new TextBlock { Text = "偏好色", Classes = { "mud-field-label" }, VerticalAlignment = VerticalAlignment.Center });
        favoritesHeader.Children.Add(addFavorite);
        favoritesHeader.Children.Add(removeFavorite);
        _favorites = new WrapPanel();
        RebuildFavorites();

        var cancel = new Button { Content = "取消", Classes = { "mud-dialog-btn" } };
        cancel.Click += (_, _) => Close(null);
        var ok = new Button { Content = "确定", Classes = { "mud-dialog-btn", "filled" } };
        ok.Click += (_, _) => Close(_current);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Classes = { "mud-dialog-actions" }
        };
        actions.Children.Add(cancel);
        actions.Children.Add(ok);

        var body = new StackPanel { Spacing = 10, Margin = new Thickness(16), Width = 260 };
        body.Children.Add(valueRow);
        body.Children.Add(new TextBlock { Text = "常用色", Classes = { "mud-field-label" } });
        body.Children.Add(palette);
        body.Children.Add(favoritesHeader);
        body.Children.Add(_favorites);
        body.Children.Add(actions);
        Content = body;
        Show(_current);
    }

    /// <summary>Sets the colour the picker opens with, without a live preview.</summary>
    public void SetInitialColor(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return;
        Show(hex);
    }

    /// <summary>
    /// 弹起取色层；确定返回色值，取消 / Esc / 关闭返回 null。
    /// </summary>
    public Task<string?> ShowAsync(TopLevel? host)
    {
        if (host is null)
            return Task.FromResult<string?>(null);

        // However the overlay ends, the picker resolves with null unless OK already set a colour.
        DialogHost.ShowOverlayAsync(host, this, "选择颜色", true, false, true, true, 320)
            .ContinueWith(_ => _tcs.TrySetResult(null), TaskScheduler.Default);
        return _tcs.Task;
    }

    private Button CreateSwatchButton(string hex)
    {
        var button = new Button
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 4, 4),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Content = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.Parse("#1F000000")),
                Background = new SolidColorBrush(HexColor.ParseModel(hex))
            }
        };
        ToolTip.SetTip(button, hex);
        button.Click += (_, _) => Pick(hex);
        return button;
    }

    private void RebuildFavorites()
    {
        _favorites.Children.Clear();
        foreach (var hex in FavoriteColors.All)
            _favorites.Children.Add(CreateSwatchButton(hex));
        if (_favorites.Children.Count == 0)
            _favorites.Children.Add(new TextBlock { Text = "暂无偏好色", Classes = { "hint" } });
    }

    private void Pick(string hex)
    {
        Show(hex);
        LivePreview?.Invoke(_current);
    }

    /// <summary>Shows a colour in the swatch and the value box and makes it the current one.</summary>
    private void Show(string hex)
    {
        var color = HexColor.ParseModel(hex, Colors.Black);
        _current = HexColor.ToModel(color);
        _swatch.Background = new SolidColorBrush(color);
        _syncing = true;
        try
        {
            _valueBox.ColorHex = _current;
        }
        finally
        {
            _syncing = false;
        }
    }

    private void Close(string? result)
    {
        // Only the first result counts; the overlay-closed continuation also calls TrySetResult.
        if (!_tcs.Task.IsCompleted) _tcs.TrySetResult(result);
        DialogHost.CloseDialog(this);
    }
}
