/*
 * Turns a rendered label bitmap into printer command bytes. ToMonochrome runs first and thresholds
 * every pixel into a packed 1-bit image. ForLanguage then passes that image to the ZPL, TSPL, CPCL
 * or ESC/POS encoder for the configured language, and an unknown value falls back to ZPL. The ZPL
 * and TSPL encoders can also splice in RFID write commands from RfidCommands.
 */
namespace BelreLia.Core.Printing;

using System.Globalization;
using System.IO;
using System.Text;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

/// <summary>打印机的指令语言族。配置里按名称保存。</summary>
public enum PrinterLanguage
{
    Zpl,
    Tspl,
    Cpcl,
    EscPos,
}

/// <summary>已经转换为 1bpp 的图像：每 8 个像素压成一个字节，MSB 在最左边。</summary>
public sealed class MonochromeImage(int width, int height, int strideBytes, byte[] bits)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public int StrideBytes { get; } = strideBytes;
    public byte[] Bits { get; } = bits;
}

/// <summary>
/// 把标签位图编码成打印机认得的栅格命令。
/// 小票机进纸、裁纸都靠命令驱动，只发位图什么也印不出来。
/// </summary>
public static class RasterCommands
{
    /// <summary>亮度低于这个数的像素视为墨水，覆盖深灰底纹。</summary>
    private const int InkThreshold = 150;

    /// <summary>位图转单色。每行按字节对齐，不足 8 像素的部分补零。</summary>
    public static MonochromeImage ToMonochrome(Bitmap bitmap)
    {
        var size = bitmap.PixelSize;
        // Dimensions are clamped to at least 1 so the buffers are never empty; the copy itself
        // still uses the bitmap's real size.
        int width = Math.Max(1, size.Width);
        int height = Math.Max(1, size.Height);
        int srcStride = width * 4;
        var src = new byte[srcStride * height];
        // The managed buffer is pinned so CopyPixels can write through a raw address, and it is
        // freed in finally even if the copy throws.
        var pin = System.Runtime.InteropServices.GCHandle.Alloc(src, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            bitmap.CopyPixels(new PixelRect(0, 0, size.Width, size.Height), pin.AddrOfPinnedObject(), src.Length, srcStride);
        }
        finally
        {
            pin.Free();
        }

        // 拷出的字节顺序取决于位图自身的像素格式。
        bool bgra = bitmap.Format == PixelFormat.Rgba8888;

        // Rows are padded to whole bytes: a 203-pixel-wide label gives (203+7)/8 = 26 bytes, and
        // the last 5 bits of each row stay zero.
        int strideBytes = (width + 7) / 8;
        var bits = new byte[strideBytes * height];

        for (int y = 0; y < height; y++)
        {
            int srcRow = y * srcStride;
            int dstRow = y * strideBytes;
            for (int x = 0; x < width; x++)
            {
                int p = srcRow + x * 4;
                byte c0 = src[p], c1 = src[p + 1], c2 = src[p + 2], alpha = src[p + 3];
                int red, green, blue;
                // Each source pixel is four bytes; for Rgba8888 the first byte is red, and any
                // other format is read as blue, green, red, alpha.
                if (bgra) { red = c0; green = c1; blue = c2; }
                else { red = c2; green = c1; blue = c0; }
                // Integer weighted luminance: a mid grey of 128,128,128 gives 128, which is below
                // 150, so it prints as ink.
                int luma = (red * 299 + green * 587 + blue * 114) / 1000;
                // Pixels with alpha of 128 or less stay blank whatever their colour, so
                // transparent areas print nothing.
                if (alpha > 128 && luma < InkThreshold)
                {
                    // The leftmost pixel goes in the high bit: x = 10 lands in byte 1 with mask
                    // 0x80 >> 2 = 0x20.
                    bits[dstRow + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                }
            }
        }

        return new MonochromeImage(width, height, strideBytes, bits);
    }

    /// <summary>按语言族生成字节流。一张图一次送完，比逐行下发稳。</summary>
    public static byte[] ForLanguage(PrinterLanguage language, MonochromeImage image, double widthMm, double heightMm, int dpi, int copies, RfidPayload? rfid = null)
        => language switch
        {
            PrinterLanguage.Zpl => Zpl(image, copies, rfid),
            PrinterLanguage.Tspl => Tspl(image, widthMm, heightMm, copies, rfid),
            PrinterLanguage.Cpcl => Cpcl(image, copies),
            PrinterLanguage.EscPos => EscPos(image, copies),
            _ => Zpl(image, copies, rfid)
        };

    private static byte[] Zpl(MonochromeImage image, int copies, RfidPayload? rfid = null)
    {
        var sb = new StringBuilder();
        sb.Append("^XA");
        sb.Append("^PW").Append(image.Width);
        sb.Append("^LL").Append(image.Height);
        sb.Append("^LS0");
        if (rfid is not null) sb.Append(RfidCommands.ForZpl(rfid));
        // ^GFA gets the total byte count twice, then the bytes per row; for example, 26 bytes by
        // 100 rows gives ^GFA,2600,2600,26 followed by 5200 hex digits.
        sb.Append("^FO0,0^GFA,").Append(image.Bits.Length).Append(',').Append(image.Bits.Length).Append(',').Append(image.StrideBytes).Append(',')
          .Append(ToHex(image.Bits)).Append("^FS");
        if (copies > 1) sb.Append("^PQ").Append(copies);
        sb.Append("^XZ");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    private static byte[] Tspl(MonochromeImage image, double widthMm, double heightMm, int copies, RfidPayload? rfid = null)
    {
        var sb = new StringBuilder();
        // TSPL sizes the label in millimetres from the caller's values, not from the image, and
        // uses a fixed 2 mm gap between labels.
        sb.Append("SIZE ").Append(Num(widthMm)).Append(" mm,").Append(Num(heightMm)).Append(" mm\r\n");
        sb.Append("GAP 2 mm,0 mm\r\n");
        sb.Append("DIRECTION 1\r\n");
        sb.Append("CLS\r\n");
        if (rfid is not null) sb.Append(RfidCommands.ForTspl(rfid));
        sb.Append("BITMAP 0,0,").Append(image.StrideBytes).Append(',').Append(image.Height).Append(",0,")
          .Append(ToHex(image.Bits)).Append("\r\n");
        // Copy counts below 1 are raised to 1, so PRINT always produces at least one label.
        sb.Append("PRINT ").Append(Math.Max(1, copies)).Append(",1\r\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    private static byte[] Cpcl(MonochromeImage image, int copies)
    {
        var sb = new StringBuilder();
        // The CPCL header carries a fixed 200 by 200 resolution, the label height in dots, and the
        // copy count.
        sb.Append("! 0 200 200 ").Append(image.Height).Append(' ').Append(Math.Max(1, copies)).Append("\r\n");
        sb.Append("PAGE-WIDTH ").Append(image.Width).Append("\r\n");
        sb.Append("EG ").Append(image.StrideBytes).Append(' ').Append(image.Height).Append(" 0 0 ")
          .Append(ToHex(image.Bits)).Append("\r\n");
        sb.Append("FORM\r\n");
        sb.Append("PRINT\r\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>GS v 0 整图光栅命令。每页前面带 ESC @ 初始化，多份就连续发。</summary>
    private static byte[] EscPos(MonochromeImage image, int copies)
    {
        using var stream = new MemoryStream();
        // ESC/POS has no copy count here, so the whole page, including the ESC @ reset, is
        // repeated n times.
        int n = Math.Max(1, copies);
        for (int i = 0; i < n; i++)
        {
            stream.WriteByte(0x1B); stream.WriteByte(0x40);
            stream.WriteByte(0x1D); stream.WriteByte(0x76); stream.WriteByte(0x30); stream.WriteByte(0x00);
            // Width in bytes and height in rows are sent little-endian with the low byte first:
            // 300 rows become 0x2C then 0x01.
            stream.WriteByte((byte)(image.StrideBytes & 0xFF));
            stream.WriteByte((byte)((image.StrideBytes >> 8) & 0xFF));
            stream.WriteByte((byte)(image.Height & 0xFF));
            stream.WriteByte((byte)((image.Height >> 8) & 0xFF));
            stream.Write(image.Bits, 0, image.Bits.Length);
            stream.WriteByte(0x0A);
        }
        return stream.ToArray();
    }

    private static string ToHex(byte[] data)
    {
        var sb = new StringBuilder(data.Length * 2);
        foreach (var b in data) sb.Append(b.ToString("X2"));
        return sb.ToString();
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator on any locale, and trailing zeros
    /// drop, so 50.0 becomes 50 and 57.5 stays 57.5.
    /// </summary>
    private static string Num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
