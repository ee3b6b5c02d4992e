/*
 * Two serial-number providers turn a zero-based index into a formatted serial string and back,
 * driven by a SerialConfig. GetValue computes start plus or minus index times step, then pads it
 * to MinWidth and adds the prefix and suffix. ParseIndex strips the prefix, suffix and leading pad
 * characters, then divides the distance from start by step. The decimal provider can wrap values
 * into the range from start to LoopMax; the radix provider writes values in a base-2, 8, 10, 16 or
 * 36 alphabet.
 */
using System;
using System.Text;

namespace BelreLia.Core.Serialization
{
    public class DecimalSerialProvider : ISerialProvider
    {
        public string GetValue(long index, SerialConfig c)
        {
            if (!long.TryParse(c.Start, out var startVal)) startVal = 1;
            
            long stepVal = index * c.Step;
            long rawVal = c.Ascending ? startVal + stepVal : startVal - stepVal;
            
            if (c.Loop && c.LoopMax > startVal)
            {
                long range = c.LoopMax - startVal + 1;
                if (range > 0)
                {
                    // The double modulo keeps negative offsets from descending runs inside the
                    // range: with start 1, LoopMax 5 and range 5, a rawVal of 7 gives offset 6 % 5
                    // = 1, so the result is 2.
                    rawVal = startVal + (((rawVal - startVal) % range + range) % range);
                }
            }
            
            string s = rawVal.ToString();
            if (s.Length < c.MinWidth)
            {
                s = s.PadLeft(c.MinWidth, c.PadChar);
            }
            return c.Prefix + s + c.Suffix;
        }

        public long ParseIndex(string value, SerialConfig c)
        {
            if (!long.TryParse(c.Start, out var startVal)) startVal = 1;

            string s = value;
            if (!string.IsNullOrEmpty(c.Prefix) && s.StartsWith(c.Prefix)) s = s.Substring(c.Prefix.Length);
            if (!string.IsNullOrEmpty(c.Suffix) && s.EndsWith(c.Suffix)) s = s.Substring(0, s.Length - c.Suffix.Length);
            s = s.TrimStart(c.PadChar);
            // Text made only of pad characters, such as "000", parses as zero instead of failing.
            if (string.IsNullOrEmpty(s)) s = "0";

            if (!long.TryParse(s, out var rawVal)) return 0;

            long stepVal = c.Ascending ? rawVal - startVal : startVal - rawVal;
            // A step of zero yields index 0, and integer division truncates values that fall
            // between steps.
            return c.Step != 0 ? stepVal / c.Step : 0;
        }
    }

    public class RadixSerialProvider : ISerialProvider
    {
        private const string DefaultCharset = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        public string GetValue(long index, SerialConfig c)
        {
            string charset = GetCharset(c);
            long startIdx = CharsetToIndex(c.Start, charset);
            long stepIdx = index * c.Step;
            long rawIdx = c.Ascending ? startIdx + stepIdx : startIdx - stepIdx;
            
            // Descending past the first symbol clamps to that symbol, because IndexToCharset
            // cannot write negative values.
            if (rawIdx < 0) rawIdx = 0;
            
            string s = IndexToCharset(rawIdx, charset);
            if (s.Length < c.MinWidth)
            {
                s = s.PadLeft(c.MinWidth, c.PadChar);
            }
            return c.Prefix + s + c.Suffix;
        }

        public long ParseIndex(string value, SerialConfig c)
        {
            string charset = GetCharset(c);
            string s = value;
            if (!string.IsNullOrEmpty(c.Prefix) && s.StartsWith(c.Prefix)) s = s.Substring(c.Prefix.Length);
            if (!string.IsNullOrEmpty(c.Suffix) && s.EndsWith(c.Suffix)) s = s.Substring(0, s.Length - c.Suffix.Length);
            s = s.TrimStart(c.PadChar);
            if (string.IsNullOrEmpty(s)) s = charset[0].ToString();

            long rawIdx = CharsetToIndex(s, charset);
            long startIdx = CharsetToIndex(c.Start, charset);
            
            long stepIdx = c.Ascending ? rawIdx - startIdx : startIdx - rawIdx;
            return c.Step != 0 ? stepIdx / c.Step : 0;
        }

        private static string GetCharset(SerialConfig c)
        {
            // Any radix other than 2, 8, 10 or 16 uses the 36-symbol alphabet.
            return c.Radix switch
            {
                2 => "01",
                8 => "01234567",
                10 => "0123456789",
                16 => "0123456789ABCDEF",
                _ => DefaultCharset
            };
        }

        /// <summary>
        /// Reads the text as a base-N number, most significant digit first, so hex "1F" gives 1*16
        /// + 15 = 31. Uppercasing lets lowercase letters match, and unknown characters count as
        /// digit 0.
        /// </summary>
        private static long CharsetToIndex(string s, string charset)
        {
            long result = 0;
            var upper = s.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                int index = charset.IndexOf(c);
                if (index < 0) index = 0;
                result = result * charset.Length + index;
            }
            return result;
        }

        private static string IndexToCharset(long idx, string charset)
        {
            // Builds digits from least significant by prepending: 31 in hex gives 'F' and then
            // '1', so the result is "1F".
            if (idx <= 0) return charset[0].ToString();
            var sb = new StringBuilder();
            while (idx > 0)
            {
                sb.Insert(0, charset[(int)(idx % charset.Length)]);
                idx /= charset.Length;
            }
            return sb.ToString();
        }
    }
}
