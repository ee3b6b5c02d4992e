/*
 * Request and response shapes for recharge statistics grouped by day, month or year, with a
 * checker for the granularity codes and a result holding totals plus one row per period.
 */
using Payment.Recharge;
using Volo.Abp.Application.Services;

namespace Payment.Recharge;

/// <summary>统计粒度。</summary>
public static class RechargeStatsGranularities
{
    public const string Day = "day";
    public const string Month = "month";
    public const string Year = "year";

    /// <summary>
    /// Compares against the three lowercase constants exactly: "month" passes, while "Month",
    /// "week" or null all return false.
    /// </summary>
    public static bool IsValid(string? value)
        => value is Day or Month or Year;
}

/// <summary>查询充值统计请求。</summary>
public class GetRechargeStatsInput
{
    /// <summary>统计年份。</summary>
    public int? Year { get; set; }

    /// <summary>统计月份 1-12。</summary>
    public int? Month { get; set; }

    /// <summary>按天 / 按月 / 按年汇总。</summary>
    public string Granularity { get; set; } = RechargeStatsGranularities.Day;
}

/// <summary>单行统计数据。</summary>
public class RechargeStatsRowDto
{
    /// <summary>时间段键。</summary>
    public string Period { get; set; } = string.Empty;

    /// <summary>展示标签。</summary>
    public string Label { get; set; } = string.Empty;

    public int OrderCount { get; set; }
    public decimal AmountYuan { get; set; }
    public int Points { get; set; }
}

/// <summary>充值统计汇总。</summary>
public class RechargeStatsDto
{
    /// <summary>
    /// Defaults to "day", the same as the input's default granularity.
    /// </summary>
    public string Granularity { get; set; } = RechargeStatsGranularities.Day;

    public string PeriodLabel { get; set; } = string.Empty;

    /// <summary>可选年份列表（用于前端筛选）。</summary>
    public List<int> AvailableYears { get; set; } = new();

    public int TotalOrders { get; set; }
    public decimal TotalAmountYuan { get; set; }
    public int TotalPoints { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate it even when no rows are
    /// added.
    /// </summary>
    public List<RechargeStatsRowDto> Rows { get; set; } = new();
}
