// Stand-in for the backend's template preview renderer: reads a label's size and element boxes from
// its DD JSON and draws them as a PNG (the label's outline at its aspect ratio, each element a box),
// encoded here with zlib from System.IO.Compression.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace BelreLia.StandIn.Server.Services.Labeling;

/// <summary>The active page of a DD document: its size in mm and its elements' boxes in mm.</summary>
public sealed record LabelLayout(double WidthMm, double HeightMm, IReadOnlyList<(double X, double Y, double W, double H)> ElementsMm)
{
    private const double PxPerMm = 96.0 / 25.4;

    /// <summary>
    /// From {"Documents":[{"Templates":[{"WidthMm","HeightMm","Elements":[{"X","Y","Width","Height"}]}]}]}
    /// (element boxes in 96-dpi pixels), taking ActiveDocumentIndex and ActiveTemplateIndex.
    /// </summary>
    public static LabelLayout Parse(string contentJson)
    {
        using var document = JsonDocument.Parse(contentJson);
        var page = Pick(Pick(document.RootElement, "Documents", "ActiveDocumentIndex"), "Templates", "ActiveTemplateIndex");
        double width = Number(page, "WidthMm", 100), height = Number(page, "HeightMm", 60);
        var elements = new List<(double, double, double, double)>();
        if (page.ValueKind == JsonValueKind.Object && page.TryGetProperty("Elements", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in list.EnumerateArray())
            {
                elements.Add((Number(e, "X", 0) / PxPerMm, Number(e, "Y", 0) / PxPerMm, Number(e, "Width", 0) / PxPerMm, Number(e, "Height", 0) / PxPerMm));
            }
        }

        return new LabelLayout(width > 0 ? width : 100, height > 0 ? height : 60, elements);
    }

    private static JsonElement Pick(JsonElement parent, string listName, string indexName)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(listName, out var list)
            || list.ValueKind != JsonValueKind.Array || list.GetArrayLength() == 0)
        {
            return default;
        }

        int index = (int)Number(parent, indexName, 0);
        return list[Math.Clamp(index, 0, list.GetArrayLength() - 1)];
    }

    private static double Number(JsonElement parent, string name, double fallback) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : fallback;
}

public static class LabelThumbnail
{
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++)
        {
            c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }

        return c;
    }).ToArray();

    /// <summary>A PNG whose longer side is <paramref name="longSidePx"/> pixels.</summary>
    public static byte[] Render(LabelLayout layout, int longSidePx)
    {
        int margin = Math.Max(2, longSidePx / 40);
        double scale = (longSidePx - 2 * margin) / Math.Max(layout.WidthMm, layout.HeightMm);
        int labelW = Math.Max(1, (int)Math.Round(layout.WidthMm * scale)), labelH = Math.Max(1, (int)Math.Round(layout.HeightMm * scale));
        int width = labelW + 2 * margin, height = labelH + 2 * margin;
        var pixels = new byte[width * height * 4]; // RGBA, transparent around the label

        FillRect(pixels, width, height, margin, margin, labelW, labelH, 0xFFFFFFFF);
        foreach (var (x, y, w, h) in layout.ElementsMm)
        {
            int ex = margin + (int)Math.Round(x * scale), ey = margin + (int)Math.Round(y * scale);
            int ew = Math.Max(2, (int)Math.Round(w * scale)), eh = Math.Max(2, (int)Math.Round(h * scale));
            FillRect(pixels, width, height, ex, ey, ew, eh, 0xE3EBF8FF);
            StrokeRect(pixels, width, height, ex, ey, ew, eh, 1, 0x7F9CCFFF);
        }

        StrokeRect(pixels, width, height, margin, margin, labelW, labelH, Math.Max(1, longSidePx / 200), 0x4A505CFF);
        return EncodePng(pixels, width, height);
    }

    private static void StrokeRect(byte[] pixels, int width, int height, int x, int y, int w, int h, int thickness, uint rgba)
    {
        FillRect(pixels, width, height, x, y, w, thickness, rgba);
        FillRect(pixels, width, height, x, y + h - thickness, w, thickness, rgba);
        FillRect(pixels, width, height, x, y, thickness, h, rgba);
        FillRect(pixels, width, height, x + w - thickness, y, thickness, h, rgba);
    }

    private static void FillRect(byte[] pixels, int width, int height, int x, int y, int w, int h, uint rgba)
    {
        for (int row = Math.Max(0, y); row < Math.Min(height, y + h); row++)
        {
            for (int col = Math.Max(0, x); col < Math.Min(width, x + w); col++)
            {
                BinaryPrimitives.WriteUInt32BigEndian(pixels.AsSpan((row * width + col) * 4), rgba);
            }
        }
    }

    public static byte[] EncodePng(byte[] rgba, int width, int height)
    {
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bit depth
        header[9] = 6; // colour type RGBA; compression, filter and interlace stay 0
        WriteChunk(png, "IHDR", header);

        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            for (int row = 0; row < height; row++)
            {
                zlib.WriteByte(0); // filter: none
                zlib.Write(rgba, row * width * 4, width * 4);
            }
        }

        WriteChunk(png, "IDAT", compressed.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        png.Write(typeBytes);
        png.Write(data);

        uint crc = 0xFFFFFFFFu;
        foreach (var b in typeBytes.Concat(data))
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        BinaryPrimitives.WriteUInt32BigEndian(number, crc ^ 0xFFFFFFFFu);
        png.Write(number);
    }
}
