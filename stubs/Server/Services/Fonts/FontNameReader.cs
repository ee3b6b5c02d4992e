// Stand-in for the backend's font inspection (FontManagement): the family name from an OpenType/
// TrueType file's "name" table (the first font of a collection). Windows/Unicode names (UTF-16BE) are
// preferred, US English first; Macintosh Roman names are read as Latin-1.
using System.Buffers.Binary;
using System.Text;

namespace BelreLia.StandIn.Server.Services.Fonts;

public static class FontNameReader
{
    private const int FamilyNameId = 1;
    private const int TypographicFamilyNameId = 16;

    /// <summary>The family name, or null when the bytes are no font or have no usable name.</summary>
    public static string? FamilyName(byte[] font)
    {
        try
        {
            var data = font.AsSpan();
            int offset = 0;
            if (data.Length >= 16 && Encoding.ASCII.GetString(data[..4]) == "ttcf")
            {
                offset = checked((int)BinaryPrimitives.ReadUInt32BigEndian(data[12..]));
            }

            int tables = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 4)..]);
            for (int i = 0; i < tables; i++)
            {
                var record = data.Slice(offset + 12 + 16 * i, 16);
                if (Encoding.ASCII.GetString(record[..4]) == "name")
                {
                    int start = checked((int)BinaryPrimitives.ReadUInt32BigEndian(record[8..]));
                    int length = checked((int)BinaryPrimitives.ReadUInt32BigEndian(record[12..]));
                    return FromNameTable(data.Slice(start, length));
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or OverflowException)
        {
            // Cut short or not a font: the caller falls back to the file name.
        }

        return null;
    }

    private static string? FromNameTable(ReadOnlySpan<byte> table)
    {
        int count = BinaryPrimitives.ReadUInt16BigEndian(table[2..]);
        int strings = BinaryPrimitives.ReadUInt16BigEndian(table[4..]);
        (int Rank, string Name)? best = null;
        for (int i = 0; i < count; i++)
        {
            var record = table.Slice(6 + 12 * i, 12);
            int platform = BinaryPrimitives.ReadUInt16BigEndian(record);
            int encoding = BinaryPrimitives.ReadUInt16BigEndian(record[2..]);
            int language = BinaryPrimitives.ReadUInt16BigEndian(record[4..]);
            int nameId = BinaryPrimitives.ReadUInt16BigEndian(record[6..]);
            int length = BinaryPrimitives.ReadUInt16BigEndian(record[8..]);
            int start = BinaryPrimitives.ReadUInt16BigEndian(record[10..]);
            if (nameId is not (FamilyNameId or TypographicFamilyNameId))
            {
                continue;
            }

            var bytes = table.Slice(strings + start, length);
            string? name = platform switch
            {
                0 or 3 => Encoding.BigEndianUnicode.GetString(bytes),
                1 when encoding == 0 => Encoding.Latin1.GetString(bytes),
                _ => null,
            };
            name = name?.Trim('\0', ' ');
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            // Lower is better: the family name (1) before the typographic one (16); Windows US
            // English, then other Windows or Unicode names, then Macintosh.
            int rank = (nameId == FamilyNameId ? 0 : 10) + (platform == 3 && language == 0x0409 ? 0 : platform is 0 or 3 ? 1 : 2);
            if (best == null || rank < best.Value.Rank)
            {
                best = (rank, name);
            }
        }

        return best?.Name;
    }
}
