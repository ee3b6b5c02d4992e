// Stand-in for the backend's label compliance check (Labeling module): GS1 UDI, GHS and GMP rules
// applied to what the designer says the label carries; each check is kept as a log (per user and
// enterprise space) whose id print records and RFID reports refer to.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using BelreLia.StandIn.Server.Rpc;
using Labeling.Compliance;

namespace BelreLia.StandIn.Server.Services.Labeling;

public sealed partial class ComplianceAppService(CurrentCall call) : IComplianceAppService
{
    public sealed record CheckLog(Guid Id, string Owner, DateTime CreationTime, string Standard, bool Passed, int ViolationCount);

    private readonly ConcurrentDictionary<Guid, CheckLog> _logs = new();

    /// <summary>The logs kept so far, for a test to read.</summary>
    public IReadOnlyCollection<CheckLog> Logs => _logs.Values.ToArray();

    /// <summary>
    /// Standard "Gs1Udi", "Ghs", "Gmp" or "All". Passed when no violation is an Error.
    /// </summary>
    public Task<ComplianceCheckResultDto> CheckAsync(ComplianceCheckInput input)
    {
        var caller = call.Caller;
        var standard = new[] { "Gs1Udi", "Ghs", "Gmp", "All" }.FirstOrDefault(s => s.Equals(input.Standard?.Trim(), StringComparison.OrdinalIgnoreCase))
                       ?? throw RemoteError.Invalid("Standard must be Gs1Udi, Ghs, Gmp or All.", nameof(input.Standard));
        if (input.WidthMm <= 0 || input.HeightMm <= 0 || input.VolumeLiters < 0)
        {
            throw RemoteError.Invalid("WidthMm and HeightMm must be above 0, VolumeLiters not below 0.", nameof(input.WidthMm), nameof(input.HeightMm));
        }

        var found = new List<ComplianceViolationDto>();
        void Add(string severity, string code, string message) => found.Add(new ComplianceViolationDto { Severity = severity, Code = code, Message = message });

        if (standard is "Ghs" or "All")
        {
            CheckGhs(input, Add);
        }

        if (standard is "Gs1Udi" or "All")
        {
            CheckUdi(input, Add);
        }

        if (standard is "Gmp" or "All")
        {
            if (!input.HasBatchField)
            {
                Add("Error", "GMP-BATCH", "标签上没有批号字段。");
            }

            if (!input.HasExpiryField)
            {
                Add("Error", "GMP-EXPIRY", "标签上没有有效期字段。");
            }
        }

        var log = new CheckLog(Guid.NewGuid(), caller.OwnerKey, DateTime.UtcNow, standard, found.All(v => v.Severity != "Error"), found.Count);
        _logs[log.Id] = log;
        return Task.FromResult(new ComplianceCheckResultDto { LogId = log.Id, Passed = log.Passed, Violations = found });
    }

    private static void CheckGhs(ComplianceCheckInput input, Action<string, string, string> add)
    {
        foreach (var code in input.HCodes.Where(c => !HCode().IsMatch(c.Trim())))
        {
            add("Error", "GHS-H-FORMAT", $"危险说明代码「{code}」格式不对（应为 H225、EUH066 或 H300+H310 这样的写法）。");
        }

        foreach (var code in input.PCodes.Where(c => !PCode().IsMatch(c.Trim())))
        {
            add("Error", "GHS-P-FORMAT", $"防范说明代码「{code}」格式不对（应为 P210 或 P301+P310 这样的写法）。");
        }

        var signal = (input.SignalWord ?? "").Trim();
        bool noSignal = signal.Length == 0 || signal.Equals("None", StringComparison.OrdinalIgnoreCase);
        if (!noSignal && !new[] { "Danger", "Warning", "危险", "警告" }.Contains(signal, StringComparer.OrdinalIgnoreCase))
        {
            add("Error", "GHS-SIGNAL-VALUE", $"信号词「{signal}」无效，只能是「危险」或「警告」。");
        }

        bool hazardous = input.HCodes.Count > 0;
        if (hazardous && noSignal)
        {
            add("Error", "GHS-SIGNAL-MISSING", "有危险说明时必须有信号词。");
        }

        if (hazardous && input.Pictograms.Count == 0)
        {
            add("Warn", "GHS-PICTO-MISSING", "有危险说明但没有危险象形图。");
        }

        if (hazardous && input.PCodes.Count == 0)
        {
            add("Warn", "GHS-P-INCOMPLETE", "有危险说明但没有防范说明。");
        }

        if (input.RequireEmergencyPhone && !input.HasEmergencyPhoneText)
        {
            add("Error", "GHS-PHONE", "要求应急电话，但标签上没有。");
        }

        // Smallest label by container volume: up to 3 L 52 x 74 mm (where possible), up to 50 L
        // 74 x 105, up to 500 L 105 x 148, above 148 x 210.
        if (hazardous)
        {
            var (shortSide, longSide) = input.VolumeLiters switch
            {
                <= 3 => (52.0, 74.0),
                <= 50 => (74.0, 105.0),
                <= 500 => (105.0, 148.0),
                _ => (148.0, 210.0),
            };
            if (Math.Min(input.WidthMm, input.HeightMm) < shortSide || Math.Max(input.WidthMm, input.HeightMm) < longSide)
            {
                add(input.VolumeLiters <= 3 ? "Warn" : "Error", "GHS-SIZE",
                    string.Format(CultureInfo.InvariantCulture, "容量 {0} L 的标签应至少 {1} × {2} mm（现在 {3} × {4} mm）。",
                        input.VolumeLiters, shortSide, longSide, input.WidthMm, input.HeightMm));
            }
        }
    }

    private static void CheckUdi(ComplianceCheckInput input, Action<string, string, string> add)
    {
        if (input.UdiData.Count == 0)
        {
            add("Error", "UDI-EMPTY", "没有 UDI 数据（GS1 元素串）。");
        }
        else
        {
            var gtin = input.UdiData.FirstOrDefault(d => d.Ai?.Trim() == "01")?.Value?.Trim();
            if (gtin == null)
            {
                add("Error", "UDI-DI-MISSING", "UDI 缺少器械标识 (01) GTIN。");
            }
            else if (gtin.Length != 14 || !gtin.All(char.IsAsciiDigit) || CheckDigit(gtin[..13]) != gtin[13] - '0')
            {
                add("Error", "UDI-GTIN-CHECK", $"(01) {gtin} 不是校验位正确的 14 位 GTIN。");
            }

            foreach (var item in input.UdiData)
            {
                var ai = item.Ai?.Trim() ?? "";
                var value = item.Value ?? "";
                if (!Regex.IsMatch(ai, @"^\d{2,4}$"))
                {
                    add("Error", "UDI-AI-FORMAT", $"应用标识符「{ai}」应为 2–4 位数字。");
                }
                else if (ai is "11" or "13" or "15" or "16" or "17" && !IsDate(value, zeroDayAllowed: ai == "17"))
                {
                    add("Error", "UDI-AI-DATE", $"({ai}) {value} 不是 YYMMDD 日期。");
                }
                else if (ai is "10" or "21" && value.Length is 0 or > 20)
                {
                    add("Error", "UDI-AI-LEN", $"({ai}) 的值应为 1–20 个字符。");
                }
            }

            if (!input.UdiData.Any(d => d.Ai?.Trim() is "10" or "11" or "17" or "21"))
            {
                add("Warn", "UDI-PI-MISSING", "UDI 没有生产标识（批号 10、生产日期 11、有效期 17 或序列号 21）。");
            }
        }

        if (input.RequireHri && !input.HasHriText)
        {
            add("Error", "UDI-HRI", "要求人眼可读文字 (HRI)，但标签上没有。");
        }

        if (input.RequireDataMatrix && !input.HasDataMatrixSymbol)
        {
            add("Error", "UDI-SYMBOL", "要求 GS1 DataMatrix 载体，但标签上没有。");
        }
    }

    /// <summary>YYMMDD; day 00 (end of month) only where allowed.</summary>
    private static bool IsDate(string value, bool zeroDayAllowed) =>
        value.Length == 6 && value.All(char.IsAsciiDigit)
        && int.Parse(value[2..4], CultureInfo.InvariantCulture) is >= 1 and <= 12
        && int.Parse(value[4..], CultureInfo.InvariantCulture) is var day && day <= 31 && (day > 0 || zeroDayAllowed);

    /// <summary>The GS1 mod-10 check digit of the digits before it.</summary>
    private static int CheckDigit(string digits)
    {
        int sum = 0;
        for (int i = 0; i < digits.Length; i++)
        {
            sum += (digits[digits.Length - 1 - i] - '0') * (i % 2 == 0 ? 3 : 1);
        }

        return (10 - sum % 10) % 10;
    }

    [GeneratedRegex(@"^(EU)?H\d{3}[A-Za-z]{0,2}(\+H\d{3}[A-Za-z]{0,2})*$", RegexOptions.IgnoreCase)]
    private static partial Regex HCode();

    [GeneratedRegex(@"^P\d{3}(\+P\d{3})*$", RegexOptions.IgnoreCase)]
    private static partial Regex PCode();
}
