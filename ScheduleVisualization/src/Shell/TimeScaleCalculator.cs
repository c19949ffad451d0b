/*
 * Computes the date geometry of the time-gradient ruler: year and month segments clipped to a
 * half-open range, day anchors on days 5 to 25, month boundaries, and axis ends snapped to
 * dividers on days 1, 5, 10, 15, 20 and 25 of every month. The segment and anchor builders share
 * one pattern: a cursor starts at the first day of the range's month, steps one unit at a time,
 * and keeps only what falls inside [rangeStart, rangeEnd). The axis methods walk those dividers
 * backward or forward from a given time. Nothing is cached between calls.
 */
namespace ScheduleVisualization.Shell;

/// <summary>时间梯度尺的纯计算逻辑（无 WPF 依赖，可单测）。</summary>
internal static class TimeScaleCalculator
{
    /// <summary>轴起点在最早时间之前倒退的父层刀口数。</summary>
    public const int AxisLeadDividerCount = 2;

    /// <summary>
    /// Every value is at most 25, so building a date from it is valid in any month, including
    /// February.
    /// </summary>
    private static readonly int[] DayAnchorsInMonth = { 5, 10, 15, 20, 25 };
    /// <summary>块起点所在的 1-based 日号，按日历固定、与计划范围无关：1、5、10、15、20、25（末块含月末）。</summary>
    private static readonly int[] BlockStartDaysInMonth = { 1, 5, 10, 15, 20, 25 };

    /// <summary>按年切分范围，输出每年段（被截断到范围内）。</summary>
    public static IReadOnlyList<TimeScaleSegment> BuildYearSegments(DateTime rangeStart, DateTime rangeEnd)
    {
        var segments = new List<TimeScaleSegment>();
        // An empty or inverted range yields an empty list; the same guard opens each builder.
        if (rangeEnd <= rangeStart) return segments;

        for (var year = rangeStart.Year; year <= rangeEnd.Year; year++)
        {
            var yearStart = new DateTime(year, 1, 1);
            var yearEnd = yearStart.AddYears(1);
            var start = Max(yearStart, rangeStart);
            var end = Min(yearEnd, rangeEnd);
            // When rangeEnd is exactly 1 January, the loop still visits that year but start equals
            // end, so this check drops the zero-length segment. Example: 2023-11-15 to 2024-02-01
            // gives [2023-11-15, 2024-01-01) and [2024-01-01, 2024-02-01).
            if (end > start)
            {
                segments.Add(new TimeScaleSegment(TimeScaleLayer.Year, year, 1, start, end));
            }
        }

        return segments;
    }

    /// <summary>按月切分范围，输出每月段（被截断到范围内）。</summary>
    public static IReadOnlyList<TimeScaleSegment> BuildMonthSegments(DateTime rangeStart, DateTime rangeEnd)
    {
        var segments = new List<TimeScaleSegment>();
        if (rangeEnd <= rangeStart) return segments;

        // Starting on the first of the month lets Max clip the first segment to rangeStart, e.g.
        // 2024-03-12 gives a first segment from 2024-03-12 to 2024-04-01.
        var monthCursor = new DateTime(rangeStart.Year, rangeStart.Month, 1);
        while (monthCursor < rangeEnd)
        {
            var monthEnd = monthCursor.AddMonths(1);
            var start = Max(monthCursor, rangeStart);
            var end = Min(monthEnd, rangeEnd);
            if (end > start)
            {
                segments.Add(new TimeScaleSegment(TimeScaleLayer.Month, monthCursor.Year, monthCursor.Month, start, end));
            }

            monthCursor = monthEnd;
        }

        return segments;
    }

    /// <summary>5 日锚：计划范围内每月 5、10、15、20、25 日。</summary>
    public static IReadOnlyList<DateTime> BuildDayAnchors(DateTime rangeStart, DateTime rangeEnd)
    {
        var anchors = new List<DateTime>();
        if (rangeEnd <= rangeStart) return anchors;

        var cursor = new DateTime(rangeStart.Year, rangeStart.Month, 1);
        while (cursor < rangeEnd)
        {
            foreach (var day in DayAnchorsInMonth)
            {
                // Example: 2024-03-12 to 2024-04-08 gives 15, 20 and 25 March and 5 April; 5 and
                // 10 March fall before the start.
                AddIfInRange(anchors, new DateTime(cursor.Year, cursor.Month, day), rangeStart, rangeEnd);
            }

            cursor = cursor.AddMonths(1);
        }

        return anchors;
    }

    /// <summary>月界：计划范围内起始月之后的各月初。</summary>
    public static IReadOnlyList<DateTime> BuildMonthBoundaries(DateTime rangeStart, DateTime rangeEnd)
    {
        var boundaries = new List<DateTime>();
        if (rangeEnd <= rangeStart) return boundaries;

        // The start month's own first day is skipped even when rangeStart falls on it; e.g.
        // 2024-03-12 to 2024-05-01 gives only 2024-04-01, because the end is exclusive.
        var cursor = new DateTime(rangeStart.Year, rangeStart.Month, 1).AddMonths(1);
        while (cursor < rangeEnd)
        {
            boundaries.Add(cursor);
            cursor = cursor.AddMonths(1);
        }

        return boundaries;
    }

    /// <summary>轴起点：<paramref name="earliest"/> 往前倒 <see cref="AxisLeadDividerCount"/> 个父层刀口。</summary>
    public static DateTime AxisStartBefore(DateTime earliest) => TwoDividersStart(earliest);

    /// <summary>
    /// 轴起点：先倒 <see cref="AxisLeadDividerCount"/> 个刀口；若次年 1 月 1 日起的父标签（含两侧 2px 与标签宽）伸到该最左刀口，
    /// 则退到「次年 1 月 1 日前一父层刀口」，整个次年标签排在刀口之下。
    /// </summary>
    public static DateTime AxisStartBefore(DateTime earliest, double pxPerDay)
    {
        var natural = TwoDividersStart(earliest);
        var nextYearStart = new DateTime(earliest.Year + 1, 1, 1);
        // The estimated label width plus 4 (2px on each side) is turned into whole days: 44px at
        // 2px per day is 22 days. pxPerDay is floored at 0.01 so the division stays finite.
        var labelW = ScaleMarkup.EstimateLabelWidth($"{earliest.Year}年") + 4d;
        var needHalf = (int)Math.Ceiling(labelW / Math.Max(pxPerDay, 0.01));
        // Example: for earliest 2024-12-28, 22 days back from 2025-01-01 is 2024-12-10, itself a
        // divider, which is earlier than the natural 2024-12-20 and wins. For an earliest date
        // early in the year, the natural start is earlier and is kept.
        var extended = LatestDividerAtOrBefore(nextYearStart.AddDays(-needHalf));
        return extended < natural ? extended : natural;
    }

    /// <summary>倒推 <see cref="AxisLeadDividerCount"/> 个父层刀口，不足时取最早的那个。</summary>
    private static DateTime TwoDividersStart(DateTime earliest)
    {
        var dividers = DividersBeforeOrAt(earliest);
        // Example: earliest 2024-03-12 collects 1, 5 and 10 March and returns 5 March; earliest
        // 2024-03-01 collects only 1 March, so February is scanned too and 25 February is
        // returned.
        return dividers.Count >= AxisLeadDividerCount
            ? dividers[^AxisLeadDividerCount]
            : dividers[0];
    }

    /// <summary>最近的、夹在 <paramref name="time"/> 之前（含）的父层刀口。</summary>
    private static DateTime LatestDividerAtOrBefore(DateTime time)
    {
        var monthCursor = new DateTime(time.Year, time.Month, 1);
        for (var i = 0; i < 36; i++)
        {
            for (var s = BlockStartDaysInMonth.Length - 1; s >= 0; s--)
            {
                var candidate = new DateTime(monthCursor.Year, monthCursor.Month, BlockStartDaysInMonth[s]);
                // Day 1 of the starting month is never later than time, so the first month always
                // returns; the 36-month limit and returning time are only a fallback.
                if (candidate <= time) return candidate;
            }

            monthCursor = monthCursor.AddMonths(-1);
        }

        return time;
    }

    /// <summary>轴右端：严格晚于 <paramref name="latest"/> 的最近父层刀口。</summary>
    public static DateTime AxisEndAfter(DateTime latest)
    {
        var monthCursor = new DateTime(latest.Year, latest.Month, 1);
        for (int i = 0; i < 36; i++)
        {
            for (var b = 0; b < BlockStartDaysInMonth.Length; b++)
            {
                var candidate = new DateTime(monthCursor.Year, monthCursor.Month, BlockStartDaysInMonth[b]);
                // Strictly later: latest 2024-03-25 00:00 skips 25 March and returns 2024-04-01.
                // Day 1 of the next month always exceeds latest, so at most two months are
                // scanned.
                if (candidate > latest) return candidate;
            }

            monthCursor = monthCursor.AddMonths(1);
        }

        return latest.Date.AddMonths(1);
    }

    /// <summary>从 <paramref name="time"/> 所在月往前，收集 ≤ <paramref name="time"/> 的父层刀口（每月 1、5、10、15、20、25 日），按时间升序返回。</summary>
    private static List<DateTime> DividersBeforeOrAt(DateTime time)
    {
        var list = new List<DateTime>();
        var monthCursor = new DateTime(time.Year, time.Month, 1);
        // The count is checked only between months, so one month can add more than two dividers;
        // newer months are scanned first, hence the sort.
        for (int i = 0; i < 36 && list.Count < AxisLeadDividerCount; i++)
        {
            foreach (var day in BlockStartDaysInMonth)
            {
                var candidate = new DateTime(monthCursor.Year, monthCursor.Month, day);
                if (candidate <= time) list.Add(candidate);
            }

            monthCursor = monthCursor.AddMonths(-1);
        }

        list.Sort();
        return list;
    }

    private static void AddIfInRange(ICollection<DateTime> list, DateTime value, DateTime start, DateTime end)
    {
        // Half-open test matching the segment builders: an anchor falling exactly on rangeEnd is
        // excluded.
        if (value >= start && value < end) list.Add(value);
    }

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;
    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}
