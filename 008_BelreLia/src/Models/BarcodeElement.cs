using BelreLia.Core.Serialization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using Avalonia.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;
using ZXing;
using System;
using System.ComponentModel;
using System.Linq;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.Rendering;

namespace BelreLia.Models;

public partial class BarcodeElement : ElementBase
{
    [ObservableProperty] private bool _isIncrementing;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isGs1;
    /// <summary>
    /// This equals 96 / 25.4, so 46 mm is 173.86 px and 4.5 mm is 17.01 px.
    /// </summary>
    private const double PxPerMm = 3.7795275590551185; // 96 DPI
    public const double MaxBarcodeWidthMm = 46d; // 线性码渲染宽度的毫米上限

    /// <summary>Foreground <see cref="BarColor"/> as a live Avalonia brush.</summary>
    public IBrush BarColorBrush
    {
        get
        {
            // An unparseable colour string falls back to black, which matches the fallback used
            // when rendering the bitmap.
            try { return new SolidColorBrush(Color.Parse(BarColor)); }
            catch { return Brushes.Black; }
        }
    }

    /// <summary>Whether the symbology is 二维码 (QR).</summary>
    public bool IsQrCode => string.Equals(Symbology, "QRCode", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the symbology uses Code 128, the only one that supports GS1-128.</summary>
    public bool SupportsGs1 => string.Equals(Symbology, "Code128", StringComparison.OrdinalIgnoreCase);

    /// <summary>Extra guidance for the currently selected symbology (empty when none).</summary>
    public string SymbologyHint => Core.Barcodes.BarcodeFormats.Hint(Symbology) ?? string.Empty;

    /// <summary>Whether the current symbology carries a guidance hint.</summary>
    public bool HasSymbologyHint => SymbologyHint.Length > 0;

    public override string TypeName => "条码";
    public override string DisplayName => !string.IsNullOrWhiteSpace(Value) ? Value : "条码";

    /// <summary>Barcode image rendered at 96 DPI, cached until content, symbology, caption, error correction, GS1 mode or colour change.</summary>
    public Bitmap? BarcodeImage
    {
        get
        {
            // Every input to GenerateBarcode is part of the key. ModuleWidthMm is not part of it
            // because it changes only the element width, not the bitmap.
            var cacheKey = $"{Symbology}|{DisplayValue}|{ShowText}|{QrErrorCorrection}|{IsGs1}|{BarColor}";
            if (_cachedImage is not null && _cachedKey == cacheKey) return _cachedImage;
            // When rendering throws, null is returned and the old key stays in place, so the next
            // read tries again.
            try
            {
                _cachedImage = GenerateBarcode(DisplayValue, Symbology, ShowText, QrErrorCorrection, IsGs1, BarColor);
                _cachedKey = cacheKey;
                return _cachedImage;
            }
            catch { return null; }
        }
    }

    private Bitmap? _cachedImage;
    private string? _cachedKey;

    /// <summary>
    /// Keeps the element width equal to the rendered bar-code width (<see cref="ModuleWidthMm"/> × module count), clamped to <see cref="MaxBarcodeWidthMm"/> so the barcode can never run off the label. Call again after <see cref="ModuleWidthMm"/> or the barcode content changes.
    /// QR codes are pure squares, so the width simply follows the height instead.
    /// </summary>
    internal void UpdateAutoWidth()
    {
        if (IsQrCode || Core.Barcodes.BarcodeFormats.ToZXing(Symbology) is ZXing.BarcodeFormat.DATA_MATRIX or ZXing.BarcodeFormat.AZTEC)
        {
            // The 0.05 px tolerance skips rounding-only differences, so Width is not reassigned
            // and re-notified on every call.
            if (Height > 0 && Math.Abs(Width - Height) > 0.05)
                Width = Math.Round(Height, 2);
            return;
        }
        var bitmap = BarcodeImage;
        int modules = bitmap?.PixelSize.Width ?? 0;
        if (modules <= 0) return;
        // The code treats the cropped bitmap's pixel width as the module count. For example, 100
        // modules × 0.2 mm = 20 mm, which is 75.59 px. With 300 modules, 60 mm is clamped to 46
        // mm, which is 173.86 px.
        double barcodeWidthPx = Math.Round(Math.Min(modules * ModuleWidthMm, MaxBarcodeWidthMm) * PxPerMm, 2);
        if (barcodeWidthPx > 0 && Math.Abs(Width - barcodeWidthPx) > 0.05)
            Width = barcodeWidthPx;
    }

    /// <summary>
    /// Pushes <see cref="BarcodeHeightMm"/> (the user-facing barcode height in mm) into the design <see cref="ElementBase.Height"/> (px). QR codes are pure squares, so they additionally re-run <see cref="UpdateAutoWidth"/> to keep width == height.
    /// </summary>
    internal void ApplyBarcodeHeightMm()
    {
        // QR height is not converted from BarcodeHeightMm here. Only the width is squared to the
        // current Height.
        if (IsQrCode)
        {
            UpdateAutoWidth();
            return;
        }
        double h = Math.Round(BarcodeHeightMm * PxPerMm, 2);
        if (h > 0 && Math.Abs(Height - h) > 0.05)
            Height = h;
    }

    /// <summary>One-click GS1-128 detection: leading AI begins the content (FNC1 wrapper optional). Digit runs after data-AIs depend on their unknown field length, so require a following AI there.</summary>
    public static bool LooksLikeGs1(string? content)
    {
        if (string.IsNullOrWhiteSpace(content) || content.Length < 4) return false;
        // A leading FNC1 wrapper is stripped so the AI checks below see the bare data. The length
        // check above runs on the untrimmed content.
        string s = content.TrimStart('ñ');
        bool Digits(int start, int count)
        {
            if (start + count > s.Length) return false;
            for (int i = start; i < start + count; i++) if (!char.IsDigit(s[i])) return false;
            return true;
        }
        // A fixed 14-digit field follows 01/02 (16 characters in all), and an 18-digit field
        // follows 00.
        if ((s.StartsWith("01") || s.StartsWith("02")) && Digits(2, 14)) return true;
        if (s.StartsWith("00") && Digits(2, 18)) return true;
        // The date AIs 11/13/15/17 need exactly six digits after the AI.
        if (s.Length >= 8 && (s.StartsWith("11") || s.StartsWith("13") || s.StartsWith("15") || s.StartsWith("17")) && Digits(2, 6)) return true;
        // These are variable-length AIs: any character after "10" or "21" is accepted.
        if ((s.StartsWith("10") || s.StartsWith("21")) && s.Length > 2) return true;
        // The 400 and 410 prefixes are accepted without checking what follows them.
        return s.StartsWith("400") || s.StartsWith("410");
    }

    // ── Barcode label text: font and size ──

    /// <summary>The human-readable line's font family.</summary>
    public FontFamily TextFontFamilyValue => new(TextFontFamily);

    public override void NotifyFontFamilyChanged() => OnPropertyChanged(nameof(TextFontFamilyValue));

    /// <summary>Font size for the inline-edit overlay, shrunk so overlong text fits the element width instead of escaping the clipped border. Display stays unscaled.</summary>
    public double InlineEditFontSize
    {
        get
        {
            string? text = string.IsNullOrWhiteSpace(Script) ? DisplayValue : Script;
            // This reserves padding of at least 2 px. At font size 11 it reserves 3.85 px.
            double availableWidth = Width - Math.Max(2, TextFontSize * 0.35);
            if (string.IsNullOrEmpty(text) || availableWidth <= 0)
                return TextFontSize;
            try
            {
                var layout = new TextLayout(text, typeface: new Typeface(TextFontFamilyValue), fontSize: TextFontSize, foreground: null,
                    textAlignment: TextAlignment.Left, textWrapping: TextWrapping.NoWrap, textTrimming: TextTrimming.None);
                double textWidth = layout.Width;
                if (textWidth <= availableWidth)
                    return TextFontSize;
                // The font is scaled linearly with a floor of 5. For example, width 100 and size
                // 11 leave 96.15 px available. If the text measures 150 px, the size becomes 11 ×
                // 96.15 / 150 = 7.05.
                return Math.Round(Math.Max(TextFontSize * availableWidth / textWidth, 5), 2);
            }
            catch
            {
                return TextFontSize;
            }
        }
    }

    protected override void OnSizeChanged()
    {
        base.OnSizeChanged();
        OnPropertyChanged(nameof(InlineEditFontSize));
    }

    public Avalonia.Media.FontWeight TextFontWeightValue =>
        TextBold ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal;


    /// <summary>Grid row of the human-readable line: above the bars (0) or below them (2).</summary>
    public int BarcodeTextRow => TextAtTop ? 0 : 2;

    /// <summary>Vertical margin for the human-readable line relative to the bars.</summary>
    public Avalonia.Thickness BarcodeTextMargin => TextAtTop ? new Avalonia.Thickness(0, 0, 0, 1) : new Avalonia.Thickness(0, 1, 0, 0);

    /// <summary>Generates the barcode as raw RGBA pixel data only, deferring bitmap conversion to the render path.</summary>
    public static PixelData? CreatePixelData(string content, string symbology, bool showText, string qrErrorCorrection, bool isGs1)
    {
        if (string.IsNullOrEmpty(content)) return null;
        var fmt = Core.Barcodes.BarcodeFormats.ToZXing(symbology);
        // GS1-128 = Code 128 with FNC1 as the first data character.
        if (isGs1 && fmt == ZXing.BarcodeFormat.CODE_128 && !content.StartsWith('ñ')) content = "ñ" + content;
        // Data Matrix and Aztec are sized like QR, but only QR receives an error-correction level.
        bool isQr = fmt == ZXing.BarcodeFormat.QR_CODE || fmt == ZXing.BarcodeFormat.DATA_MATRIX || fmt == ZXing.BarcodeFormat.AZTEC;
        EncodingOptions eo = fmt == ZXing.BarcodeFormat.QR_CODE
            ? new QrCodeEncodingOptions { ErrorCorrection = MapErrorCorrection(qrErrorCorrection) }
            : new EncodingOptions();
        if (isQr)
        {
            eo.Width = 200;
            eo.Height = 200;
        }
        else
        {
            // No width is set for linear codes, so the encoder picks it. A taller bitmap is used
            // when the caption is shown.
            eo.Height = showText ? 100 : 80;
        }
        eo.Margin = 0;
        eo.PureBarcode = true; // no caption drawn into the bitmap; the editor shows the content value underneath instead

        var writer = new BarcodeWriterPixelData { Format = fmt, Options = eo };
        return writer.Write(content);
    }
    
    private static Bitmap? GenerateBarcode(string content, string symbology, bool showText, string qrErrorCorrection, bool isGs1, string barColor)
    {
        var pixelData = CreatePixelData(content, symbology, showText, qrErrorCorrection, isGs1);
        if (pixelData is null) return null;
        try { return PixelDataToBitmap(pixelData, Color.Parse(barColor)); }
        catch { return PixelDataToBitmap(pixelData, Colors.Black); }
    }

    private static ZXing.QrCode.Internal.ErrorCorrectionLevel MapErrorCorrection(string? level) => level?.ToUpperInvariant() switch
    {
        "L" => ZXing.QrCode.Internal.ErrorCorrectionLevel.L,
        "Q" => ZXing.QrCode.Internal.ErrorCorrectionLevel.Q,
        "H" => ZXing.QrCode.Internal.ErrorCorrectionLevel.H,
        _ => ZXing.QrCode.Internal.ErrorCorrectionLevel.M,
    };

    private static (int inkStart, int inkWidth) FindInkRange(PixelData data)
    {
        int start = -1, end = -1;
        for (int x = 0; x < data.Width; x++)
        {
            bool hasInk = false;
            for (int y = 0; y < data.Height; y++)
            {
                // This samples only the first byte of each pixel. Any column with a pixel darker
                // than 128 counts as ink.
                if (data.Pixels[(y * data.Width + x) * 4] < 128) { hasInk = true; break; }
            }
            if (hasInk)
            {
                if (start < 0) start = x;
                end = x;
            }
        }
        // An image with no ink keeps its full width instead of collapsing to zero columns.
        return start < 0 ? (0, data.Width) : (start, end - start + 1);
    }

    private static Bitmap PixelDataToBitmap(PixelData pixelData, Color barColor)
    {
        var (inkStart, inkWidth) = FindInkRange(pixelData);
        // Clone leaves the encoder's pixel array untouched while the copy is recoloured.
        var bytes = (byte[])pixelData.Pixels.Clone();
        for (int i = 0; i + 3 < bytes.Length; i += 4)
        {
            // Coverage is the darkness of the source pixel times the bar colour's alpha. The
            // output is premultiplied BGRA, so each colour channel is scaled by coverage/255. For
            // example, a black pixel under opaque #FF0000 becomes B0 G0 R255 A255, and a white
            // pixel becomes fully transparent.
            double coverage = (255 - bytes[i]) * barColor.A / 255.0;
            bytes[i] = (byte)Math.Round(barColor.B * coverage / 255.0);
            bytes[i + 1] = (byte)Math.Round(barColor.G * coverage / 255.0);
            bytes[i + 2] = (byte)Math.Round(barColor.R * coverage / 255.0);
            bytes[i + 3] = (byte)Math.Round(coverage);
        }
        var bitmap = new WriteableBitmap(new PixelSize(inkWidth, pixelData.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var fb = bitmap.Lock())
        {
            if (inkStart == 0 && inkWidth == pixelData.Width)
            {
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, fb.Address, bytes.Length);
            }
            else
            {
                for (int row = 0; row < pixelData.Height; row++)
                {
                    // Rows are copied one by one from the ink offset, and each destination row is
                    // advanced by RowBytes so the bitmap's stride is respected.
                    System.Runtime.InteropServices.Marshal.Copy(bytes, (row * pixelData.Width + inkStart) * 4, IntPtr.Add(fb.Address, row * fb.RowBytes), inkWidth * 4);
                }
            }
        }
        return bitmap;
    }

    [ObservableProperty] private string _value = "1234567890";
    [ObservableProperty] private string _displayValue = "1234567890";
    [ObservableProperty] private SerialConfig _incrementConfig = new() { Prefix = "", MinWidth = 1 };
    [ObservableProperty] private string _symbology = "Code128";
    [ObservableProperty] private bool _showText = true;
    [ObservableProperty] private string _barColor = "#000000";
    [ObservableProperty] private string _qrErrorCorrection = "M";
    [ObservableProperty] private bool _textBold;
    [ObservableProperty] private double _moduleWidthMm = 0.2;
    [ObservableProperty] private double _barcodeHeightMm = 4.5; // 条码高度（mm）
    [ObservableProperty] private string _textFontFamily = "宋体";
    [ObservableProperty] private double _textFontSize = 11;

    private void NotifyBarcodeTextLayout()
    {
        OnPropertyChanged(nameof(BarcodeTextRow));
        OnPropertyChanged(nameof(BarcodeTextMargin));
    }
    [ObservableProperty] private TextAlignment _textAlignment = TextAlignment.Center;
    [ObservableProperty] private bool _textAtTop;

    partial void OnValueChanged(string value)
    {
        // DisplayValue follows Value, and its own change handler invalidates the image.
        DisplayValue = value;
        OnPropertyChanged(nameof(DisplayName));
    }

    partial void OnDisplayValueChanged(string value)
    {
        // The cache is cleared before notifying, so bindings that read BarcodeImage regenerate it.
        _cachedImage = null;
        _cachedKey = null;
        OnPropertyChanged(nameof(BarcodeImage));
        OnPropertyChanged(nameof(InlineEditFontSize));
        // This runs after invalidation so the width is measured from the newly rendered bitmap.
        UpdateAutoWidth();
    }

    partial void OnSymbologyChanged(string value)
    {
        _cachedImage = null;
        _cachedKey = null;
        OnPropertyChanged(nameof(BarcodeImage));
        OnPropertyChanged(nameof(IsQrCode));
        OnPropertyChanged(nameof(SupportsGs1));
        OnPropertyChanged(nameof(SymbologyHint));
        OnPropertyChanged(nameof(HasSymbologyHint));
        UpdateAutoWidth();
    }

    partial void OnShowTextChanged(bool value)
    {
        _cachedImage = null;
        _cachedKey = null;
        OnPropertyChanged(nameof(BarcodeImage));
    }

    partial void OnBarColorChanged(string value)
    {
        _cachedImage = null;
        _cachedKey = null;
        OnPropertyChanged(nameof(BarColorBrush));
        OnPropertyChanged(nameof(BarcodeImage));
    }

    partial void OnQrErrorCorrectionChanged(string value)
    {
        _cachedImage = null;
        _cachedKey = null;
        OnPropertyChanged(nameof(BarcodeImage));
        UpdateAutoWidth();
    }

    partial void OnIsGs1Changed(bool value)
    {
        _cachedImage = null;
        _cachedKey = null;
        OnPropertyChanged(nameof(BarcodeImage));
        UpdateAutoWidth();
    }

    partial void OnModuleWidthMmChanged(double value) => UpdateAutoWidth();
    partial void OnBarcodeHeightMmChanged(double value) => ApplyBarcodeHeightMm();
    partial void OnTextFontFamilyChanged(string value) => OnPropertyChanged(nameof(TextFontFamilyValue));
    partial void OnTextFontSizeChanged(double value) => OnPropertyChanged(nameof(InlineEditFontSize));
    partial void OnTextBoldChanged(bool value) => OnPropertyChanged(nameof(TextFontWeightValue));
    partial void OnTextAtTopChanged(bool value) => NotifyBarcodeTextLayout();
}
