// Stand-in for the backend's RFID tag ledger (Labeling module): EPC allocation (GS1 SGTIN-96, or a
// prefix plus a serial as hex or ASCII), write reports and TID binding, in memory per user and
// enterprise space (Caller.OwnerKey).
using System.Globalization;
using System.Numerics;
using System.Text;
using BelreLia.StandIn.Server.Rpc;
using Labeling.Rfid;
using Volo.Abp.Application.Dtos;

namespace BelreLia.StandIn.Server.Services.Labeling;

public sealed class RfidAppService(CurrentCall call) : IRfidAppService
{
    private const int MaxAllocation = 10000;

    private sealed class Tag
    {
        public required string Epc { get; init; }
        public string? TemplateCode { get; set; }
        public string? Encoding { get; set; }
        public string? Result { get; set; }
        public string? PrinterName { get; set; }
        public Guid? ComplianceCheckLogId { get; set; }
        public string? Tid { get; set; }
    }

    private readonly object _gate = new();

    // Per owner: the tags by EPC, and the last serial of each series.
    private readonly Dictionary<string, Dictionary<string, Tag>> _tags = [];
    private readonly Dictionary<string, BigInteger> _serials = [];

    public Task<PagedResultDto<RfidTagRecordDto>> GetListAsync(GetRfidTagListInput input) => throw new NotSupportedException();

    /// <summary>Whether the EPC (spaces and hyphens ignored, any case) was allocated or reported in the space.</summary>
    public Task<bool> ExistsAsync(string epc)
    {
        var owner = call.Caller.OwnerKey;
        lock (_gate)
        {
            return Task.FromResult(TagsOf(owner).ContainsKey(Normalize(epc)));
        }
    }

    /// <summary>
    /// Count (1-10000) new EPCs, serials counting on from the series' last one and skipping EPCs
    /// the space has. Gs1Sgtin96 (96 bits): CompanyPrefix (6-12 digits) with ItemReference, or
    /// with Gtin (GTIN-14, or shorter padded with zeros; check digit verified). RawHex: Prefix
    /// (hex) then the serial in hex, BitLength/4 digits. Ascii: Prefix then the serial in decimal,
    /// BitLength/8 characters, as hex.
    /// </summary>
    public Task<RfidEpcAllocationDto> AllocateAsync(RfidEpcAllocationInput input)
    {
        var owner = call.Caller.OwnerKey;
        var template = Text(input.TemplateCode, 128, nameof(input.TemplateCode));
        if (input.Count is < 1 or > MaxAllocation)
        {
            throw RemoteError.Invalid($"Count must be 1-{MaxAllocation}.", nameof(input.Count));
        }

        var encoding = (input.Encoding ?? "").Trim();
        Func<BigInteger, string> encode;
        BigInteger maxSerial;
        string series;
        switch (encoding.ToLowerInvariant())
        {
            case "gs1sgtin96":
                if (input.BitLength is not (0 or 96))
                {
                    throw RemoteError.Invalid("SGTIN-96 is 96 bits.", nameof(input.BitLength));
                }

                var (company, item) = CompanyAndItem(input);
                encode = serial => Sgtin96(company, item, serial);
                maxSerial = (BigInteger.One << 38) - 1;
                series = $"sgtin96:{company}.{item}";
                encoding = "Gs1Sgtin96";
                break;
            case "rawhex":
            {
                var digits = Bits(input.BitLength) / 4;
                var prefix = Normalize(input.Prefix);
                if (prefix.Any(c => !Uri.IsHexDigit(c)) || prefix.Length >= digits)
                {
                    throw RemoteError.Invalid($"Prefix must be hex and shorter than {digits} digits.", nameof(input.Prefix));
                }

                encode = serial => prefix + serial.ToString("X", CultureInfo.InvariantCulture).TrimStart('0').PadLeft(digits - prefix.Length, '0');
                maxSerial = BigInteger.Pow(16, digits - prefix.Length) - 1;
                series = $"hex{digits}:{prefix}";
                encoding = "RawHex";
                break;
            }
            case "ascii":
            {
                var length = Bits(input.BitLength) / 8;
                var prefix = (input.Prefix ?? "").Trim();
                if (prefix.Any(c => c is < ' ' or > '~') || prefix.Length >= length)
                {
                    throw RemoteError.Invalid($"Prefix must be printable ASCII and shorter than {length} characters.", nameof(input.Prefix));
                }

                encode = serial => Convert.ToHexString(Encoding.ASCII.GetBytes(prefix + serial.ToString(CultureInfo.InvariantCulture).PadLeft(length - prefix.Length, '0')));
                maxSerial = BigInteger.Pow(10, length - prefix.Length) - 1;
                series = $"ascii{length}:{prefix}";
                encoding = "Ascii";
                break;
            }
            default:
                throw RemoteError.Invalid("Encoding must be Gs1Sgtin96, RawHex or Ascii.", nameof(input.Encoding));
        }

        lock (_gate)
        {
            var tags = TagsOf(owner);
            var key = owner + "|" + series;
            var serial = _serials.GetValueOrDefault(key);
            var epcs = new List<string>(input.Count);
            while (epcs.Count < input.Count)
            {
                if (++serial > maxSerial)
                {
                    throw new Volo.Abp.BusinessException("LabelPrinting:RfidSerialsExhausted", $"该编号段（{series}）的序列号已用完。");
                }

                var epc = encode(serial);
                if (!tags.ContainsKey(epc))
                {
                    epcs.Add(epc);
                }
            }

            // Kept only once the whole allocation worked.
            _serials[key] = serial;
            foreach (var epc in epcs)
            {
                tags[epc] = new Tag { Epc = epc, TemplateCode = template, Encoding = encoding };
            }

            return Task.FromResult(new RfidEpcAllocationDto { Epcs = epcs });
        }
    }

    /// <summary>Records each item's result (Success / Failed), the printer and the compliance log; unknown EPCs join the ledger.</summary>
    public Task<RfidEncodeResultDto> ReportAsync(RfidEncodeReportInput input)
    {
        var owner = call.Caller.OwnerKey;
        var items = input.Items.Select(i => (
            Epc: IsHex(Normalize(i.Epc)) ? Normalize(i.Epc) : throw RemoteError.Invalid($"'{i.Epc}' is not a hex EPC.", "Items"),
            Result: new[] { RfidResults.Success, RfidResults.Failed }.FirstOrDefault(r => r.Equals(i.Result?.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw RemoteError.Invalid("Each item's Result must be Success or Failed.", "Items"))).ToList();
        lock (_gate)
        {
            var tags = TagsOf(owner);
            foreach (var (epc, result) in items)
            {
                var tag = tags.TryGetValue(epc, out var known) ? known : tags[epc] = new Tag { Epc = epc };
                tag.TemplateCode = string.IsNullOrWhiteSpace(input.TemplateCode) ? tag.TemplateCode : input.TemplateCode.Trim();
                tag.Encoding = string.IsNullOrWhiteSpace(input.Encoding) ? tag.Encoding : input.Encoding.Trim();
                tag.Result = result;
                tag.PrinterName = input.PrinterName;
                tag.ComplianceCheckLogId = input.ComplianceCheckLogId;
            }
        }

        return Task.FromResult(new RfidEncodeResultDto());
    }

    /// <summary>
    /// Binds each TID to the tag of its EPC. Rejected: InvalidHex (EPC or TID not hex), DuplicateEpc
    /// (the EPC came earlier in the batch), DuplicateTid (the TID is bound to another EPC),
    /// RecordNotFound (no tag has the EPC), TidTaken (the tag has another TID; never replaced).
    /// </summary>
    public Task<RfidTidBindResultDto> BindTidAsync(RfidTidBindInput input)
    {
        var owner = call.Caller.OwnerKey;
        var result = new RfidTidBindResultDto();
        lock (_gate)
        {
            var tags = TagsOf(owner);
            var seen = new Dictionary<string, string>();
            foreach (var item in input.Items)
            {
                string epc = Normalize(item.Epc), tid = Normalize(item.Tid);
                var (code, reason, arg) =
                    !IsHex(tid) || !IsHex(epc) ? (RfidTidRejectCodes.InvalidHex, "TID 或 EPC 为空或不是有效的十六进制", IsHex(tid) ? item.Epc : item.Tid)
                    : seen.TryGetValue(epc, out var earlierTid) ? (RfidTidRejectCodes.DuplicateEpc, "EPC 在本批中已出现", earlierTid)
                    : tags.Values.FirstOrDefault(t => t.Tid == tid && t.Epc != epc) is { } other ? (RfidTidRejectCodes.DuplicateTid, "该 TID 已绑定到其他 EPC", other.Epc)
                    : !tags.TryGetValue(epc, out var tag) ? (RfidTidRejectCodes.RecordNotFound, "找不到该 EPC 的标签记录", epc)
                    : tag.Tid != null && tag.Tid != tid ? (RfidTidRejectCodes.TidTaken, "该记录已绑定其他 TID", tag.Tid)
                    : (null, null, null);
                seen.TryAdd(epc, tid);
                if (code == null)
                {
                    tags[epc].Tid = tid;
                    result.Accepted++;
                }
                else
                {
                    result.Rejected++;
                    result.Rejections.Add(new RfidTidRejectionDto { Epc = item.Epc ?? "", Reason = $"{reason}（{arg}）", ReasonCode = code, ReasonArg = arg });
                }
            }
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// GS1 SGTIN-96: header 0x30, filter 1, partition, company prefix, item reference (indicator
    /// first), 38-bit serial; 24 hex digits.
    /// </summary>
    private static string Sgtin96(string companyPrefix, string itemReference, BigInteger serial)
    {
        int partition = 12 - companyPrefix.Length;
        int companyBits = new[] { 40, 37, 34, 30, 27, 24, 20 }[partition];
        var bits = (BigInteger)0x30;
        bits = (bits << 3) | 1;
        bits = (bits << 3) | partition;
        bits = (bits << companyBits) | BigInteger.Parse(companyPrefix, CultureInfo.InvariantCulture);
        bits = (bits << (44 - companyBits)) | BigInteger.Parse(itemReference, CultureInfo.InvariantCulture);
        bits = (bits << 38) | serial;
        return bits.ToString("X", CultureInfo.InvariantCulture).TrimStart('0').PadLeft(24, '0');
    }

    /// <summary>The company prefix and the item reference (indicator digit first, 13 digits in all).</summary>
    private static (string Company, string Item) CompanyAndItem(RfidEpcAllocationInput input)
    {
        var company = Digits(input.CompanyPrefix, nameof(input.CompanyPrefix));
        if (company.Length is < 6 or > 12)
        {
            throw RemoteError.Invalid("CompanyPrefix must be 6-12 digits.", nameof(input.CompanyPrefix));
        }

        if (!string.IsNullOrWhiteSpace(input.Gtin))
        {
            var gtin = Digits(input.Gtin, nameof(input.Gtin));
            if (gtin.Length is not (8 or 12 or 13 or 14))
            {
                throw RemoteError.Invalid("Gtin must be a GTIN-8, -12, -13 or -14.", nameof(input.Gtin));
            }

            gtin = gtin.PadLeft(14, '0');
            int sum = 0;
            for (int i = 0; i < 13; i++)
            {
                sum += (gtin[i] - '0') * (i % 2 == 0 ? 3 : 1);
            }

            if ((10 - sum % 10) % 10 != gtin[13] - '0')
            {
                throw RemoteError.Invalid("The Gtin's check digit is wrong.", nameof(input.Gtin));
            }

            if (gtin.Substring(1, company.Length) != company)
            {
                throw RemoteError.Invalid("The Gtin does not start (after its indicator digit) with CompanyPrefix.", nameof(input.Gtin));
            }

            return (company, gtin[0] + gtin[(1 + company.Length)..13]);
        }

        var item = Digits(input.ItemReference, nameof(input.ItemReference));
        if (item.Length > 13 - company.Length)
        {
            throw RemoteError.Invalid($"ItemReference may have at most {13 - company.Length} digits with this CompanyPrefix.", nameof(input.ItemReference));
        }

        return (company, item.PadLeft(13 - company.Length, '0'));
    }

    private Dictionary<string, Tag> TagsOf(string owner) =>
        _tags.TryGetValue(owner, out var tags) ? tags : _tags[owner] = new Dictionary<string, Tag>();

    private static int Bits(int bitLength) =>
        bitLength is >= 16 and <= 256 && bitLength % 16 == 0 ? bitLength : throw RemoteError.Invalid("BitLength must be a multiple of 16 from 16 to 256.", "BitLength");

    private static string Digits(string? value, string member)
    {
        var text = (value ?? "").Trim();
        return text.Length > 0 && text.All(char.IsAsciiDigit) ? text : throw RemoteError.Invalid($"{member} must be digits.", member);
    }

    private static string Text(string? value, int maxLength, string member)
    {
        var text = (value ?? "").Trim();
        return text.Length > 0 && text.Length <= maxLength ? text : throw RemoteError.Invalid($"{member} must be 1-{maxLength} characters.", member);
    }

    private static string Normalize(string? hex) => (hex ?? "").Replace(" ", "").Replace("-", "").Trim().ToUpperInvariant();

    private static bool IsHex(string hex) => hex.Length is >= 2 and <= 64 && hex.Length % 2 == 0 && hex.All(Uri.IsHexDigit);
}
