/*
 * Turns raw image bytes into the barcodes ZXing can find in them. Decode decodes the image with
 * SkiaSharp, converts it to BGRA8888, and caps the longer side at MaxSide. It then passes the
 * pixels to ZXing's multi-barcode reader with the shared Options, maps each hit to a registry key
 * and drops duplicates. A failure at any step, whether thrown or signalled by a null, yields an
 * empty list instead of an exception.
 */
using ZXing;
using ZXing.Common;
using SkiaSharp;

namespace BelreLia.Core.Barcodes;

/// <summary>
/// 一次识读：文本 + 码制键。
/// 一张图可能同时出现条码和二维码，Symbology 让调用方只抽取命中的那一类。
/// </summary>
public sealed record ScannedBarcode(string Text, string Symbology);

/// <summary>
/// 图片识读：输入是原始图片字节（jpg/png/bmp 等，由 SkiaSharp 解码）。
/// </summary>
public static class BarcodeImageReader
{
    /// <summary>
    /// 候选码制 = 全部登记码制：能被写进标签的码制，读取时都要识别。
    /// </summary>
    private static readonly DecodingOptions Options = new()
    {
        TryHarder = true,
        TryInverted = true,
        PossibleFormats = BarcodeFormats.Keys.Select(BarcodeFormats.ToZXing).Distinct().ToList(),
    };

    /// <summary>
    /// This is the longest side in pixels handed to the decoder; ResizeIfNeeded scales larger
    /// images down proportionally.
    /// </summary>
    private const int MaxSide = 2000;

    /// <summary>解码一张图片，返回识读到的全部条码（按 码制+内容 去重）；坏数据返回空集合。</summary>
    public static IReadOnlyList<ScannedBarcode> Decode(byte[] imageBytes)
    {
        if (imageBytes == null || imageBytes.Length == 0)
        {
            return [];
        }

        try
        {
            using var decoded = SKBitmap.Decode(imageBytes);
            if (decoded == null)
            {
                return [];
            }

            // 先统一到 BGRA8888，再按需等比缩到 MaxSide 之内。
            using var bgra = decoded.Copy(SKColorType.Bgra8888);
            if (bgra == null)
            {
                return [];
            }

            using var bitmap = ResizeIfNeeded(bgra);
            if (bitmap == null)
            {
                return [];
            }

            // The span is copied into a managed array because RGBLuminanceSource takes a byte
            // array; BGRA32 must match the colour type chosen by the copy above.
            var pixels = bitmap.GetPixelSpan().ToArray();
            var source = new RGBLuminanceSource(pixels, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            var results = new BarcodeReaderGeneric { AutoRotate = true, Options = Options }.DecodeMultiple(source);

            if (results == null)
            {
                return [];
            }

            var scanned = new List<ScannedBarcode>();
            var seen = new HashSet<string>(StringComparer.Ordinal);   // 重复点出来的同一条码只报一次
            foreach (var result in results)
            {
                if (result == null || string.IsNullOrEmpty(result.Text))
                {
                    continue;
                }

                var code = BarcodeFormats.FromZXing(result.BarcodeFormat);
                // Formats outside the registry are skipped. The dedup key pairs symbology with
                // text, so the same text read as two different symbologies is still reported
                // twice.
                if (code == null || !seen.Add(code + "\n" + result.Text))
                {
                    continue;
                }

                scanned.Add(new ScannedBarcode(result.Text, code));
            }

            return scanned;
        }
        catch
        {
            // 图片无法解码时，按"没识读到"处理。
            return [];
        }
    }

    /// <summary>
    /// Returns a bitmap separate from source, copying it when no scaling is needed, so the caller
    /// can dispose both independently. For example, 4000×3000 gives a scale of 0.5 and a size of
    /// 2000×1500, and Math.Max keeps a very thin image from rounding a side to zero.
    /// </summary>
    private static SKBitmap? ResizeIfNeeded(SKBitmap source)
    {
        var longSide = Math.Max(source.Width, source.Height);
        if (longSide <= MaxSide)
        {
            return source.Copy();
        }

        var scale = (double)MaxSide / longSide;
        var w = Math.Max(1, (int)Math.Round(source.Width * scale));
        var h = Math.Max(1, (int)Math.Round(source.Height * scale));
        return source.Resize(new SKImageInfo(w, h, SKColorType.Bgra8888), SKFilterQuality.Medium);
    }
}
