using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Alvavan.UI.Services;

/// <summary>Computed usage-report data (one <i>completed/active</i> split, one period's numbers).</summary>
public sealed record UsageReportData
{
    public required long TotalBytes { get; init; }
    /// <summary>null when the previous period has no data (can't compare against zero).</summary>
    public required int? TotalVsPrevPercent { get; init; }
    public required int FilesCompleted { get; init; }
    public required int ActiveNow { get; init; }
    public required double AvgSpeedBps { get; init; }
    public required int? AvgVsPrevPercent { get; init; }
    public required double PeakFileSpeedBps { get; init; }
    public required long? PeakFileCompletedAt { get; init; }
    public required IReadOnlyList<UsageBar> Bars { get; init; }
    public required long PeakBarBytes { get; init; }
    public required IReadOnlyList<UsageCategory> Categories { get; init; }
    public required IReadOnlyList<UsageTopFile> TopFiles { get; init; }
}

/// <summary>
/// Usage-report maths — period boundaries are local-midnight-based and follow either the Gregorian or,
/// when requested, the Persian (Jalali) calendar via <c>System.Globalization.PersianCalendar</c>.
/// </summary>
public static class UsageReport
{
    /// <summary>[start,end) of the period containing the local datetime nowLocal (end exclusive).</summary>
    public static (DateTime Start, DateTime End) PeriodBounds(ReportPeriod period, DateTime nowLocal, bool jalali)
    {
        if (jalali)
        {
            // The end is the start plus the month's or year's day count, so no month 13 or year
            // rollover has to be built, and both ends are Gregorian local midnights.
            var pc = new PersianCalendar();
            var y = pc.GetYear(nowLocal);
            var m = pc.GetMonth(nowLocal);
            return period switch
            {
                ReportPeriod.ThisMonth => (pc.ToDateTime(y, m, 1, 0, 0, 0, 0), pc.ToDateTime(y, m, 1, 0, 0, 0, 0).AddDays(pc.GetDaysInMonth(y, m))),
                ReportPeriod.PrevMonth => PrevJalaliMonth(pc, y, m),
                _ => (pc.ToDateTime(y, 1, 1, 0, 0, 0, 0), pc.ToDateTime(y, 1, 1, 0, 0, 0, 0).AddDays(pc.GetDaysInYear(y))),
            };
        }
        var firstOfMonth = new DateTime(nowLocal.Year, nowLocal.Month, 1);
        return period switch
        {
            ReportPeriod.ThisMonth => (firstOfMonth, firstOfMonth.AddMonths(1)),
            ReportPeriod.PrevMonth => (firstOfMonth.AddMonths(-1), firstOfMonth),
            _ => (new DateTime(nowLocal.Year, 1, 1), new DateTime(nowLocal.Year + 1, 1, 1)),
        };
    }

    private static (DateTime Start, DateTime End) PrevJalaliMonth(PersianCalendar pc, int y, int m)
    {
        // Jalali month 1 wraps to month 12 of the previous Jalali year.
        var (py, pm) = m == 1 ? (y - 1, 12) : (y, m - 1);
        var start = pc.ToDateTime(py, pm, 1, 0, 0, 0, 0);
        return (start, start.AddDays(pc.GetDaysInMonth(py, pm)));
    }

    /// <summary>Filter a usage snapshot to a report period and shape it for drawing.</summary>
    public static UsageReportData Compute(IReadOnlyList<UsageRow> rows, ReportPeriod period, DateTime nowLocal, bool jalali)
    {
        var (start, end) = PeriodBounds(period, nowLocal, jalali);

        var completed = rows
            .Where(r => r.Status == "completed" && r.CompletedAt is { } ca && InRange(ca, start, end))
            .ToList();
        // Credit in-flight downloads' bytes into the current bucket + totals when the period contains "now", but don't count them as "completed".
        var activeRows = nowLocal >= start && nowLocal < end
            ? rows.Where(r => r.Status == "downloading").ToList()
            : new List<UsageRow>();
        var activeBytes = activeRows.Sum(r => r.DownloadedBytes);

        // Active bytes raise the current total, but the previous total counts completed rows only.
        var total = completed.Sum(r => r.DownloadedBytes) + activeBytes;
        var prev = PrevPeriodCompleted(rows, period, nowLocal, jalali);
        var prevTotal = prev.Sum(r => r.DownloadedBytes);
        var (avgSpeed, peakSpeed, peakAt) = Speeds(completed);
        var prevAvgSpeed = Speeds(prev).Avg;

        var bars = BuildBars(period, start, end, nowLocal, jalali, completed, activeBytes);
        return new UsageReportData
        {
            TotalBytes = total,
            TotalVsPrevPercent = Delta(total, prevTotal),
            FilesCompleted = completed.Count,
            ActiveNow = rows.Count(r => r.Status == "downloading"),
            AvgSpeedBps = avgSpeed,
            AvgVsPrevPercent = Delta((long)avgSpeed, (long)prevAvgSpeed),
            PeakFileSpeedBps = peakSpeed,
            PeakFileCompletedAt = peakAt,
            Bars = bars,
            PeakBarBytes = bars.Count == 0 ? 0 : bars.Max(b => b.Bytes),
            Categories = BuildCategories(completed, activeRows),
            TopFiles = completed.OrderByDescending(r => r.DownloadedBytes).Take(5)
                .Select((r, i) => new UsageTopFile(i + 1, r.Filename, r.DownloadedBytes, r.CompletedAt ?? 0)).ToList(),
        };
    }

    /// <summary>Quota status: below 80 % = ok, from 80 % up to the quota = warn, above the quota = over; quota 0 (or less) = show no quota.</summary>
    public static QuotaState QuotaFor(long usedBytes, double quotaGb)
    {
        if (quotaGb <= 0) return QuotaState.Unset;
        // Decimal gigabytes: a quota of 50 gives 50,000,000,000 bytes, so warning starts at
        // 40,000,000,000.
        var quotaBytes = quotaGb * 1e9;   // gigabyte to byte (decimal GB)
        // Usage exactly equal to the quota is Warn, not Over.
        if (usedBytes > quotaBytes) return QuotaState.Over;
        return usedBytes >= quotaBytes * 0.8 ? QuotaState.Warn : QuotaState.Ok;
    }

    private static bool InRange(long unixMs, DateTime start, DateTime end)
    {
        // Unix milliseconds are read in the machine's local zone, matching the local-midnight
        // bounds.
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime().DateTime;
        return dt >= start && dt < end;
    }

    /// <summary>A previous period calculated by moving one day before the first day of the current period (gets period "before current").</summary>
    private static List<UsageRow> PrevPeriodCompleted(IReadOnlyList<UsageRow> rows, ReportPeriod period, DateTime nowLocal, bool jalali)
    {
        var (start, _) = PeriodBounds(period, nowLocal, jalali);
        // One day before the current start lands in the period before it. ThisMonth in March steps
        // from March 1 back to February; PrevMonth steps from February 1 back to January; Year
        // goes to the previous year.
        var (prevStart, prevEnd) = PeriodBounds(period == ReportPeriod.Year ? ReportPeriod.Year : ReportPeriod.ThisMonth,
                                                start.AddDays(-1), jalali);
        return rows.Where(r => r.Status == "completed" && r.CompletedAt is { } ca && InRange(ca, prevStart, prevEnd)).ToList();
    }

    private static int? Delta(long current, long prev) =>
        prev <= 0 ? null : (int)Math.Round((current - prev) * 100.0 / prev);

    private static (double Avg, double Peak, long? PeakAt) Speeds(List<UsageRow> completed)
    {
        long totalBytes = 0, totalMs = 0;
        double peak = 0;
        long? peakAt = null;
        foreach (var r in completed)
        {
            // Rows without both timestamps, with no positive duration, or with no bytes are
            // skipped, so no division by zero follows.
            if (r.StartedAt is not { } s || r.CompletedAt is not { } c || c <= s || r.DownloadedBytes <= 0) continue;
            totalBytes += r.DownloadedBytes;
            totalMs += c - s;
            // Per-file speed in bytes per second: 10,000,000 bytes over 4,000 ms gives 2,500,000.
            var speed = r.DownloadedBytes * 1000.0 / (c - s);
            if (speed > peak) { peak = speed; peakAt = c; }
        }
        // The average is total bytes over total time, weighting long downloads more than a mean of
        // per-file speeds; no usable rows gives 0.
        return (totalMs > 0 ? totalBytes * 1000.0 / totalMs : 0, peak, peakAt);
    }

    private static List<UsageBar> BuildBars(ReportPeriod period, DateTime start, DateTime end, DateTime nowLocal, bool jalali,
        List<UsageRow> completed, long activeBytes)
    {
        int n;
        Func<DateTime, int> bucket;
        if (period == ReportPeriod.Year)
        {
            n = 12;
            if (jalali)
            {
                var pc = new PersianCalendar();
                // Jalali months 1 to 12 map to bars 0 to 11.
                bucket = d => pc.GetMonth(d) - 1;
            }
            else
            {
                bucket = d => d.Month - 1;
            }
        }
        else
        {
            // Both bounds are midnights, so this is 28 to 31 days for either calendar.
            n = (int)Math.Round((end - start).TotalDays);   // number of days in the month
            bucket = d => (int)(d.Date - start.Date).TotalDays;
        }

        var bytes = new long[n];
        foreach (var r in completed)
        {
            // Every completed row was filtered on a non-null completion time.
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(r.CompletedAt!.Value).ToLocalTime().DateTime;
            var i = bucket(dt);
            if (i >= 0 && i < n) bytes[i] += r.DownloadedBytes;
        }
        // -1 means the period excludes now, so no bar is marked as today and active bytes go
        // nowhere.
        var todayBucket = nowLocal >= start && nowLocal < end ? bucket(nowLocal) : -1;
        if (todayBucket >= 0 && todayBucket < n) bytes[todayBucket] += activeBytes;

        var max = bytes.Length == 0 ? 0 : bytes.Max();
        return Enumerable.Range(0, n)
            .Select(i => new UsageBar(i, bytes[i], max > 0 && bytes[i] == max, i == todayBucket))
            .ToList();
    }

    /// <summary>
    /// Usage categories and their colours. Categories are built from completed + active rows; those with
    /// 0 bytes are left out and the rest are ranked from most bytes to least.
    /// </summary>
    private static readonly (string Key, string Color)[] CategoryColors =
    [
        ("video", "#e23b6e"), ("programs", "#3b6ef5"), ("compressed", "#e0902a"), ("music", "#16b4c8"), ("documents", "#e2483b"),
    ];

    private static List<UsageCategory> BuildCategories(List<UsageRow> completed, List<UsageRow> active)
    {
        var byCat = new Dictionary<string, long>();
        foreach (var r in completed.Concat(active))
        {
            var c = Formatting.Category(r.Filename);
            byCat[c] = byCat.GetValueOrDefault(c) + r.DownloadedBytes;
        }
        var total = byCat.Values.Sum();
        // Only the five listed keys get entries, but other categories still count in the total, so
        // shares can sum below 100.
        return CategoryColors
            .Select(c => new UsageCategory(c.Key, byCat.GetValueOrDefault(c.Key),
                total > 0 ? (int)Math.Round((byCat.GetValueOrDefault(c.Key) * 100.0) / total) : 0, c.Color))
            .Where(c => c.Bytes > 0)
            .OrderByDescending(c => c.Bytes)
            .ToList();
    }
}

/// <summary>The span a usage report covers.</summary>
public enum ReportPeriod
{
    ThisMonth,
    PrevMonth,
    Year,
}

/// <summary>Where the month's usage stands against the monthly target.</summary>
public enum QuotaState
{
    Unset,
    Ok,
    Warn,
    Over,
}
