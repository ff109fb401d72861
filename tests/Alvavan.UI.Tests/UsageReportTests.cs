/*
 * Tests the usage report. UsageReport.PeriodBounds turns a period and a local time into a start
 * and an end in the Gregorian or Jalali calendar. UsageReportViewModel filters completed downloads
 * to the chosen period, exports them as CSV through an in-memory saver, and stores and parses the
 * quota. The class joins the UiCulture collection because it sets UiCulture.Lang and the current
 * culture.
 */
using System.Globalization;
using System.Text;
using Alvavan.UI.Models;
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;
using Xunit;

namespace Alvavan.UI.Tests;

[Collection(UiCultureCollection.Name)]
public class UsageReportTests
{
    [Fact]
    public void Periods_are_local_calendar_months_and_years_in_either_calendar()
    {
        var january = new DateTime(2025, 1, 15, 12, 0, 0);
        // The end is the next period's first day, so a period runs from its start up to, but not
        // including, that day.
        Assert.Equal((new DateTime(2024, 12, 1), new DateTime(2025, 1, 1)),
            UsageReport.PeriodBounds(ReportPeriod.PrevMonth, january, jalali: false));
        Assert.Equal((new DateTime(2025, 1, 1), new DateTime(2026, 1, 1)),
            UsageReport.PeriodBounds(ReportPeriod.Year, january, jalali: false));

        // 1 Farvardin 1404 is 21 March 2025; Esfand 1403 before it has 30 days.
        var farvardin = new DateTime(2025, 3, 25);
        Assert.Equal((new DateTime(2025, 3, 21), new DateTime(2025, 4, 21)),
            UsageReport.PeriodBounds(ReportPeriod.ThisMonth, farvardin, jalali: true));
        Assert.Equal((new DateTime(2025, 2, 19), new DateTime(2025, 3, 21)),
            UsageReport.PeriodBounds(ReportPeriod.PrevMonth, farvardin, jalali: true));
    }

    /// <summary>
    /// Keeps only the last export, and reports "/saved/" plus the name as the path it saved to.
    /// </summary>
    private sealed class MemorySaver : IFileSaver
    {
        public string Name = "";
        public byte[] Bytes = [];
        public Task<string?> SaveAsync(string name, byte[] bytes)
        {
            (Name, Bytes) = (name, bytes);
            return Task.FromResult<string?>("/saved/" + name);
        }
    }

    /// <summary>
    /// A null completedLocal marks an unfinished row; otherwise the unspecified-kind local time
    /// becomes Unix milliseconds through DateTimeOffset.
    /// </summary>
    private static DownloadItemViewModel Row(ulong id, string name, string status, long bytes, DateTime? completedLocal) =>
        new(new DownloadSummaryDto(id, $"https://example.com/{id}", name, "/dl/" + name, status, bytes, bytes, 0, null,
            completedLocal is { } at ? new DateTimeOffset(at).ToUnixTimeMilliseconds() : null, 1, null, null, 1, true, true, true));

    /// <summary>
    /// Drops a leading UTF-8 byte order mark and blank lines, and trims a trailing "\r" from each
    /// line.
    /// </summary>
    private static string[] CsvLines(MemorySaver saver) =>
        Encoding.UTF8.GetString(saver.Bytes).TrimStart('\uFEFF')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    [Fact]
    public async Task Report_switches_period_and_exports_that_periods_downloads_as_csv()
    {
        // Gregorian months: the Jalali calendar is for Persian and Arabic.
        UiCulture.Lang = UiLang.En;
        // Passes a dispatcher that runs each action at once, so no UI thread is needed.
        var store = new AppStateStore(a => a());
        store.Downloads.Add(Row(1, "this \"one\".zip", "completed", 5_000, new DateTime(2025, 3, 2, 9, 0, 0)));
        store.Downloads.Add(Row(2, "before.zip", "completed", 7_000, new DateTime(2025, 2, 20, 9, 0, 0)));
        store.Downloads.Add(Row(3, "running.zip", "downloading", 1_000, null));
        var settings = new SchedulerRulesTests.MemorySettings(UiSettings.Default);
        // With "now" on 10 March 2025, this month holds only row 1; row 2 belongs to February, and
        // row 3 never completed.
        var report = new UsageReportViewModel(store, settings, new NullUiLogService()) { Now = () => new DateTime(2025, 3, 10, 12, 0, 0) };
        report.Refresh();
        var saver = new MemorySaver();

        Assert.Equal("/saved/alvavan-usage-report.csv", await report.ExportCsvAsync(saver));
        // Quotes in a file name are doubled and the field is wrapped in quotes. The completion
        // time is written in local time, and the .zip row is expected to fall in "compressed".
        Assert.Equal(new[] { "filename,bytes,completed_at,category", "\"this \"\"one\"\".zip\",5000,2025-03-02 09:00:00,compressed" },
            CsvLines(saver));

        report.SetPeriodCommand.Execute("prev");
        Assert.True(report.IsPrevMonth);
        await report.ExportCsvAsync(saver);
        Assert.Equal("\"before.zip\",7000,2025-02-20 09:00:00,compressed", CsvLines(saver)[1]);

        // The quota is kept with the other settings and judged against the period's total.
        report.QuotaGbText = "0.000006";
        Assert.Equal(0.000006, settings.Saved.ReportQuotaGb);
        Assert.Equal("over", report.QuotaTone);
    }

    [Fact]
    public void A_fractional_quota_shown_back_in_a_comma_decimal_culture_stays_when_edited()
    {
        var culture = CultureInfo.CurrentCulture;
        // de-DE uses a comma as its decimal separator, the case where "2.55" could be misread; the
        // finally block puts the original culture back for the other tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var report = new UsageReportViewModel(new AppStateStore(a => a()),
                new SchedulerRulesTests.MemorySettings(UiSettings.Default), new NullUiLogService());
            report.QuotaGbText = "2.5";
            // The box shows the quota back; the user types one more digit after it.
            report.QuotaGbText += "5";
            Assert.Equal(2.55, report.QuotaGb);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
