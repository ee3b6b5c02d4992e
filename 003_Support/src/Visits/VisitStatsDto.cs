/*
 * Page-visit statistics for a range: totals of hits (PV) and distinct anonymous visitors (UV), a
 * per-day series in ascending date order, and the most visited paths by hits.
 */
using System;
using System.Collections.Generic;

namespace Support.Visits;

public class DailyVisitDto
{
    public DateTime Date { get; set; }

    /// <summary>访问次数（PV）。</summary>
    public int Hits { get; set; }

    /// <summary>访客数（按匿名 ID 去重，UV）。</summary>
    public int Visitors { get; set; }
}

public class PathVisitDto
{
    public string Path { get; set; } = string.Empty;
    public int Hits { get; set; }
}

/// <summary>
/// Both lists start empty, so a range with no visits gives empty collections rather than null.
/// </summary>
public class VisitStatsDto
{
    /// <summary>汇总范围内总访问次数。</summary>
    public int TotalHits { get; set; }

    /// <summary>汇总范围内总访客数（UV 去重）。</summary>
    public int TotalVisitors { get; set; }

    /// <summary>按天统计，按日期升序。</summary>
    public List<DailyVisitDto> Days { get; set; } = new();

    /// <summary>热门页面，按访问量降序。</summary>
    public List<PathVisitDto> TopPaths { get; set; } = new();
}
