/*
 * Does working-time arithmetic on a calendar with an 08:00 to 16:00 window, where Saturday and
 * Sunday are the only non-working days. Advance and Subtract move a cursor day by day, using up
 * whole minutes of the window and jumping to the next start or the previous end when a day runs
 * out. WorkingMinutesBetween instead clips each calendar day to the window and adds up the
 * minutes.
 */
namespace ScheduleAnalysis.Domain;

/// <summary>
/// 工作日历（工作日 08:00-16:00）。
/// </summary>
internal static class WorkingCalendar
{
    private static readonly TimeSpan DayStart = TimeSpan.FromHours(8);
    private static readonly TimeSpan DayEnd = TimeSpan.FromHours(16);

    /// <summary>
    /// Matches the 480 minutes between DayStart and DayEnd.
    /// </summary>
    public const int MinutesPerDay = 8 * 60;

    public static bool IsWorkDay(DateTime date) => date.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

    /// <summary>从 <paramref name="from"/> 起推进指定的工作时长（8 小时制）。</summary>
    public static DateTime Advance(DateTime from, TimeSpan workTime)
    {
        // The cast drops any seconds below a whole minute. A zero or negative amount skips the
        // loop and returns from unchanged, even when from lies outside working time.
        var remaining = (long)workTime.TotalMinutes;
        var cursor = from;
        while (remaining > 0)
        {
            if (!IsWorkDay(cursor))
            {
                cursor = NextWorkDayStart(cursor);
                continue;
            }

            var timeOfDay = cursor.TimeOfDay;
            if (timeOfDay < DayStart)
            {
                cursor = cursor.Date + DayStart;
                continue;
            }

            if (timeOfDay >= DayEnd)
            {
                cursor = NextWorkDayStart(cursor);
                continue;
            }

            var available = (long)(DayEnd - timeOfDay).TotalMinutes;
            var take = Math.Min(available, remaining);
            cursor = cursor.AddMinutes(take);
            remaining -= take;
            // Ending exactly at 16:00 leaves the cursor there rather than at the next morning.
            // Example: Friday 14:00 plus 3 hours takes 120 minutes to 16:00, jumps to Monday
            // 08:00, takes 60 more and gives Monday 09:00.
            if (remaining > 0)
            {
                cursor = NextWorkDayStart(cursor);
            }
        }

        return cursor;
    }

    /// <summary>从 <paramref name="from"/> 起回退指定的工作时长。</summary>
    public static DateTime Subtract(DateTime from, TimeSpan workTime)
    {
        // A negative amount, such as a lead on a link, moves forward by the same working time.
        if (workTime < TimeSpan.Zero)
            return Advance(from, workTime.Negate());
        var remaining = (long)workTime.TotalMinutes;
        var cursor = from;
        while (remaining > 0)
        {
            if (!IsWorkDay(cursor))
            {
                cursor = PreviousWorkDayEnd(cursor);
                continue;
            }

            var timeOfDay = cursor.TimeOfDay;
            // At exactly 08:00 no working time remains on this day, so the cursor moves to the
            // previous working day's 16:00.
            if (timeOfDay <= DayStart)
            {
                cursor = PreviousWorkDayEnd(cursor);
                continue;
            }

            if (timeOfDay > DayEnd)
            {
                cursor = cursor.Date + DayEnd;
                continue;
            }

            var available = (long)(timeOfDay - DayStart).TotalMinutes;
            var take = Math.Min(available, remaining);
            cursor = cursor.AddMinutes(-take);
            remaining -= take;
            // Example: Monday 09:00 minus 2 hours takes 60 minutes back to 08:00, then goes back
            // 60 more from Friday 16:00, giving Friday 15:00.
            if (remaining > 0)
            {
                cursor = PreviousWorkDayEnd(cursor);
            }
        }

        return cursor;
    }

    /// <summary>两个时刻之间的工作时长分钟数。</summary>
    public static long WorkingMinutesBetween(DateTime from, DateTime to)
    {
        if (to <= from)
        {
            return 0;
        }

        long total = 0;
        // Each calendar day from the start date to the end date is clipped separately. For
        // example, Friday 15:00 to Monday 09:00 gives 60 + 0 + 0 + 60 = 120 minutes.
        for (var day = from.Date; day <= to.Date; day = day.AddDays(1))
        {
            total += DayWindowMinutes(day, from, to);
        }

        return total;
    }

    private static long DayWindowMinutes(DateTime day, DateTime from, DateTime to)
    {
        if (!IsWorkDay(day))
        {
            return 0;
        }

        var windowStart = from > day + DayStart ? from : day + DayStart;
        var windowEnd = to < day + DayEnd ? to : day + DayEnd;
        if (windowEnd <= windowStart)
        {
            return 0;
        }

        return (long)(windowEnd - windowStart).TotalMinutes;
    }

    private static DateTime NextWorkDayStart(DateTime date)
    {
        var candidate = date.Date.AddDays(1);
        while (!IsWorkDay(candidate))
        {
            candidate = candidate.AddDays(1);
        }

        return candidate + DayStart;
    }

    private static DateTime PreviousWorkDayEnd(DateTime date)
    {
        var candidate = date.Date.AddDays(-1);
        while (!IsWorkDay(candidate))
        {
            candidate = candidate.AddDays(-1);
        }

        return candidate + DayEnd;
    }
}
