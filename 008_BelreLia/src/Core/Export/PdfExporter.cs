/*
 * Turns labels into PDF files by rasterizing each label, converting the bitmap to RGB over a white
 * background, and Flate-compressing it into an image XObject. Each page gets a content stream that
 * stretches that image across the whole MediaBox. PdfExporter builds the object bodies in the
 * order that fixes their numbers. PdfFileWriter.Write numbers the objects 1..n by list position,
 * records each byte offset and writes the xref and trailer. Because numbering depends on list
 * position, the references written into the catalog, pages and page bodies only hold if objects
 * are added in exactly the expected order.
 */
using System.Globalization;
using System.IO.Compression;
using BelreLia.Models;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace BelreLia.Core.Export;

/// <summary>
/// PDF 导出：单页输出与多张标签合并输出。
/// 栅格化复用 PNG 管线的 <see cref="PngExporter.Render(System.Collections.Generic.IEnumerable{BelreLia.Models.ElementBase},double,double,int)"/>
/// ，因此与 PNG 输出一致。
/// PDF 本体按 PDF 1.4 写出：单页对象编号 1..5（Catalog、Pages、Page、Image XObject、Content），
/// 对象间用 \n 分隔；xref 表每行为 "nnnnnnnnnn ggggg n \n" 形式的 20 字节行。
/// 位图为 RGB 和 Flate 压缩。
/// 非法路径与磁盘写失败直接向上抛，拦截由调用方负责。
/// </summary>
public static class PdfExporter
{
    /// <summary>
    /// Points per millimetre (72 pt per 25.4 mm), so 100 mm becomes 283.465 pt after the 0.###
    /// formatting.
    /// </summary>
    private const double MmToPoint = 72.0 / 25.4;

    public static void Export(
        IEnumerable<ElementBase> elements,
        double widthMm,
        double heightMm,
        string filePath,
        int dpi = 300)
    {
        // File.Create truncates an existing file, and the using disposes the stream even when
        // rendering or writing throws.
        using var stream = File.Create(filePath);
        Write(elements, widthMm, heightMm, stream, dpi);
    }

    public static void Write(
        IEnumerable<ElementBase> elements,
        double widthMm,
        double heightMm,
        Stream output,
        int dpi = 300)
    {
        // The rendered bitmap is owned here and is disposed once its pixels have been encoded into
        // the PDF.
        using var bitmap = PngExporter.Render(elements, widthMm, heightMm, dpi);
        WriteBitmap(bitmap, widthMm, heightMm, output);
    }

    // 直接从调用方已栅格化的位图导出到文件。
    public static void ExportBitmap(Bitmap bitmap, double widthMm, double heightMm, string filePath)
    {
        using var stream = File.Create(filePath);
        WriteBitmap(bitmap, widthMm, heightMm, stream);
    }

    // 从已有位图写出单页 PDF 到流。
    public static void WriteBitmap(Bitmap bitmap, double widthMm, double heightMm, Stream output)
    {
        // Only the object bytes are used: the page size comes from the millimetre arguments, not
        // from the bitmap's pixel size.
        var image = PdfFileWriter.ImageObject(bitmap).Object;
        var pageWidth = widthMm * MmToPoint;
        var pageHeight = heightMm * MmToPoint;
        // The cm matrix scales the image's unit square to the full page size, so a bitmap of any
        // resolution fills the MediaBox, and q/Q keep that transform local to this stream.
        var content = PdfFileWriter.Ascii(
            string.Format(
                CultureInfo.InvariantCulture,
                "q\n{0:0.###} 0 0 {1:0.###} 0 0 cm\n/Im0 Do\nQ\n",
                pageWidth,
                pageHeight));
        // List order fixes object numbers 1..5, which must match the references inside the bodies:
        // the catalog points to 2, pages to 3, and the page to image 4 and content 5.
        var objects = new List<byte[]>
        {
            PdfFileWriter.Ascii("<< /Type /Catalog /Pages 2 0 R >>"),
            PdfFileWriter.Ascii("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            PdfFileWriter.PageObject("<< /XObject << /Im0 4 0 R >> >>", pageWidth, pageHeight, 5),
            image,
            PdfFileWriter.ContentStream(content)
        };

        PdfFileWriter.Write(output, objects);
    }

    // 多标签合并时把每张标签的位图作为一页输出；
    // 每页独立量取自己的尺寸，这里只组装各页的对象编号。
    public static void WriteBitmaps(
        IReadOnlyList<(Bitmap Bitmap, double WidthMm, double HeightMm)> pages,
        Stream output)
    {
        if (pages.Count == 0)
            throw new ArgumentException("至少需要一页", nameof(pages));

        var objects = new List<byte[]>(2 + pages.Count * 3)
        {
            PdfFileWriter.Ascii("<< /Type /Catalog /Pages 2 0 R >>")
        };
        var kids = new List<string>(pages.Count);
        // Each page takes three consecutive objects starting at 3: the page is 3+3i, the image
        // 4+3i and the content 5+3i, so the second page (i=1) uses 6, 7 and 8.
        for (var i = 0; i < pages.Count; i++)
            kids.Add($"{3 + i * 3} 0 R");
        objects.Add(PdfFileWriter.Ascii($"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pages.Count} >>"));
        for (var i = 0; i < pages.Count; i++)
        {
            var (bitmap, widthMm, heightMm) = pages[i];
            var pageWidth = widthMm * MmToPoint;
            var pageHeight = heightMm * MmToPoint;
            // Every page can name its image /Im0 because each page carries its own resources
            // dictionary.
            objects.Add(PdfFileWriter.PageObject($"<< /XObject << /Im0 {4 + i * 3} 0 R >> >>", pageWidth, pageHeight, 5 + i * 3));
            // Adding the page, image and content bodies in this order is what makes their list
            // positions equal 3+3i, 4+3i and 5+3i.
            var (image, _, _) = PdfFileWriter.ImageObject(bitmap);
            objects.Add(image);
            var content = PdfFileWriter.Ascii(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "q\n{0:0.###} 0 0 {1:0.###} 0 0 cm\n/Im0 Do\nQ\n",
                    pageWidth,
                    pageHeight));
            objects.Add(PdfFileWriter.ContentStream(content));
        }

        PdfFileWriter.Write(output, objects);
    }
}

internal static class PdfFileWriter
{
    /// <summary>
    /// Each object is wrapped as "n 0 obj" ... "endobj" with n = index+1, and the trailer always
    /// names object 1 as /Root, so the caller must put the catalog first.
    /// </summary>
    internal static void Write(Stream output, IReadOnlyList<byte[]> objects)
    {
        var offsets = new List<long>(objects.Count);
        WriteAscii(output, "%PDF-1.4\n");
        // 注释行里 4 个字节的二进制标记，提示传输层（邮件网关等）不要改动文件内容。
        output.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A], 0, 6);

        for (var i = 0; i < objects.Count; i++)
        {
            // Offsets come from output.Position, so the stream must support Position and the PDF
            // must start at position 0 for the xref entries to point at the right bytes.
            offsets.Add(output.Position);
            WriteAscii(output, $"{i + 1} 0 obj\n");
            output.Write(objects[i], 0, objects[i].Length);
            WriteAscii(output, "\nendobj\n");
        }

        var xref = output.Position;
        // The subsection starts at object 0 and counts the free head entry plus one entry per
        // object; the trailer's /Size uses the same count.
        WriteAscii(output, $"xref\n0 {objects.Count + 1}\n");
        // Object 0 is the head of the free list and carries generation 65535.
        WriteAscii(output, "0000000000 65535 f \n");
        foreach (var offset in offsets)
            WriteAscii(output, offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        WriteAscii(output, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\n");
        // startxref gives the byte offset of the xref keyword that was recorded above.
        WriteAscii(output, string.Format(CultureInfo.InvariantCulture, "startxref\n{0}\n%%EOF\n", xref));
    }

    // 页面/图片/内容分散进多个对象，跨对象的引用编号统一由所属的编排方（如多页输出）
    // 分配好后以 contentObjectNo 传入，这里只用它排版 Contents 行。
    internal static byte[] PageObject(string resourcesDict, double widthPt, double heightPt, int contentObjectNo)
    {
        var culture = CultureInfo.InvariantCulture;
        return Ascii(string.Format(
            culture,
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.###} {1:0.###}] /Resources {2} /Contents {3} 0 R >>",
            widthPt,
            heightPt,
            resourcesDict,
            contentObjectNo));
    }

    internal static byte[] ContentStream(byte[] content)
    {
        // /Length counts only the content bytes; the newline before endstream lies outside it.
        return Concat(
            Ascii(string.Format(CultureInfo.InvariantCulture, "<< /Length {0} >>\nstream\n", content.Length)),
            content,
            Ascii("\nendstream"));
    }

    internal static byte[] Ascii(string text)
    {
        return System.Text.Encoding.ASCII.GetBytes(text);
    }

    internal static void WriteAscii(Stream stream, string text)
    {
        var bytes = System.Text.Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    internal static byte[] Concat(params byte[][] parts)
    {
        var length = 0;
        foreach (var part in parts)
            length += part.Length;

        var result = new byte[length];
        var position = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, result, position, part.Length);
            position += part.Length;
        }

        return result;
    }

    // 将位图转为 width×height×3 的 RGB 数据（按 Alpha 混合到白底上）；
    // 按像素格式区分 BGRA8888 与 RGBA8888 两种内存布局。
    internal static (byte[] Rgb, int Width, int Height) ToRgbBytes(Bitmap bitmap)
    {
        var size = bitmap.PixelSize;
        var width = Math.Max(1, size.Width);
        var height = Math.Max(1, size.Height);
        // The buffer holds four bytes per pixel whatever the source format, and width and height
        // are clamped to at least 1.
        var stride = width * 4;
        var raw = new byte[stride * height];
        // The array is pinned so CopyPixels can write through a raw address without the GC moving
        // it; the handle is freed in finally even if the copy throws.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(raw, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            bitmap.CopyPixels(new PixelRect(0, 0, size.Width, size.Height), handle.AddrOfPinnedObject(), raw.Length, stride);
        }
        finally
        {
            handle.Free();
        }

        // Any format other than Rgba8888 is read in BGRA byte order.
        var isRgba = bitmap.Format == PixelFormat.Rgba8888;
        var rgb = new byte[width * height * 3];
        var o = 0;
        // The loop stops when the RGB buffer is full, reading one 4-byte source pixel for every 3
        // output bytes.
        for (var p = 0; o < rgb.Length; p += 4)
        {
            byte r, g, b;
            if (isRgba) { r = raw[p]; g = raw[p + 1]; b = raw[p + 2]; }
            else { r = raw[p + 2]; g = raw[p + 1]; b = raw[p]; }
            var alpha = raw[p + 3];
            // Translucent pixels are blended over white: alpha 128 on a black channel gives 0*k +
            // 255*(127/255) = 127, while opaque pixels skip the arithmetic.
            if (alpha < 255)
            {
                var k = alpha / 255.0;
                r = (byte)Math.Round(r * k + 255 * (1 - k));
                g = (byte)Math.Round(g * k + 255 * (1 - k));
                b = (byte)Math.Round(b * k + 255 * (1 - k));
            }

            rgb[o++] = r;
            rgb[o++] = g;
            rgb[o++] = b;
        }

        return (rgb, width, height);
    }

    // PDF Flate 解码器对 zlib 流最稳：直接复用 .NET 自带的 ZLibStream。
    internal static byte[] ZlibCompress(byte[] data)
    {
        using var ms = new MemoryStream();
        // The inner using disposes the ZLibStream before ToArray so its final block and checksum
        // are flushed, and leaveOpen keeps the MemoryStream readable afterwards.
        using (var zlib = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(data, 0, data.Length);
        }

        return ms.ToArray();
    }

    // 图片 XObject，返回完整对象字节与像素尺寸。
    internal static (byte[] Object, int Width, int Height) ImageObject(Bitmap bitmap)
    {
        var (rgb, width, height) = ToRgbBytes(bitmap);
        var compressed = ZlibCompress(rgb);
        // /Width and /Height use the clamped pixel size matching the width*height*3 bytes that
        // were compressed, which DeviceRGB with 8 bits per component tells readers to expect.
        var header = Ascii(string.Format(
            CultureInfo.InvariantCulture,
            "<< /Type /XObject /Subtype /Image /Width {0} /Height {1} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length {2} >>\nstream\n",
            width,
            height,
            compressed.Length));
        return (Concat(header, compressed, Ascii("\nendstream")), width, height);
    }
}
