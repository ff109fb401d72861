/*
 * Covers the notification service and the usage report. The notification tests feed the service a
 * list's Add as the sink, a fixed strings table and, where timing matters, a clock the test moves
 * by hand. The report tests call UsageReport's static methods with a fixed local "now" and assert
 * exact period bounds, totals and quota states.
 */
using Alvavan.UI.Services;
using Xunit;

namespace Alvavan.UI.Tests;

[Collection(UiCultureCollection.Name)]
public class NotificationAndReportTests
{
    /// <summary>
    /// The positional templates fill the titles and bodies. For a failure, {0} becomes the file
    /// name and {1} the error code and message joined by " — ".
    /// </summary>
    private static readonly NotificationStrings Strings =
        new("Done", "{0} finished", "Failed", "{0}: {1}", "Disconnected", "Engine lost");

    [Fact]
    public void Notifications_follow_the_settings_and_redact_paths()
    {
        var sent = new List<NotificationItem>();
        var service = new NotificationService(sent.Add, () => Strings)
        {
            Settings = NotificationSettings.FromUiSettings(UiSettings.Default with { NotifyOnCompleted = false }),
        };

        // NotifyOnCompleted is off, so this call adds nothing to the list.
        service.ShowDownloadCompleted("a.zip");
        // Trace: the path shrinks to "b.iso", " E42 " is trimmed to "E42", and "/home/u" is
        // removed from the message. The body is therefore "b.iso: E42 — disk full at".
        service.ShowDownloadFailed("/home/u/b.iso", " E42 ", "disk full at /home/u");
        // The URL is removed from the body, leaving "see now".
        service.ShowSecurityWarning("Blocked", "see https://x.example/?t=1 now");
        service.Settings = service.Settings with { Enabled = false };
        // With notifications disabled this failure is dropped, but the security warning on the
        // next line is still expected in the list.
        service.ShowDownloadFailed("c.zip", "", "");
        service.ShowSecurityWarning("Blocked", "again");

        Assert.Equal(new[]
        {
            new NotificationItem(NotificationKind.Error, "Failed", "b.iso: E42 — disk full at"),
            new NotificationItem(NotificationKind.Warning, "Blocked", "see now", IsSecurity: true),
            new NotificationItem(NotificationKind.Warning, "Blocked", "again", IsSecurity: true),
        }, sent);
    }

    [Fact]
    public void Disconnect_notice_waits_out_its_cooldown()
    {
        var now = new DateTime(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc);
        var sent = new List<NotificationItem>();
        // The clock delegate captures the local now, so reassigning now moves the service's time.
        var service = new NotificationService(sent.Add, () => Strings, () => now);

        service.ShowDaemonDisconnected();
        now = now.AddMinutes(2);
        // Two minutes after the first notice this one is suppressed. At three minutes the next one
        // is sent, giving two notices in total.
        service.ShowDaemonDisconnected();
        now = now.AddMinutes(1);
        service.ShowDaemonDisconnected();

        Assert.Equal(2, sent.Count);
        Assert.All(sent, n => Assert.Equal(NotificationKind.Warning, n.Kind));
    }

    [Fact]
    public void Report_periods_follow_the_gregorian_or_jalali_month()
    {
        // These values have Kind Unspecified, and each expected pair runs from the first day of
        // the period to the first day of the following one.
        var now = new DateTime(2025, 3, 25, 15, 0, 0);
        Assert.Equal((new DateTime(2025, 2, 1), new DateTime(2025, 3, 1)),
            UsageReport.PeriodBounds(ReportPeriod.PrevMonth, now, jalali: false));
        // 25 March 2025 is 5 Farvardin 1404, the first Jalali month: the previous month is
        // Esfand 1403 (20 Feb – 20 Mar 2025).
        Assert.Equal((new DateTime(2025, 2, 19), new DateTime(2025, 3, 21)),
            UsageReport.PeriodBounds(ReportPeriod.PrevMonth, now, jalali: true));
        // The Jalali year containing 25 March 2025 is expected to run from 21 March 2025 to 21
        // March 2026.
        Assert.Equal((new DateTime(2025, 3, 21), new DateTime(2026, 3, 21)),
            UsageReport.PeriodBounds(ReportPeriod.Year, now, jalali: true));
    }

    [Fact]
    public void Report_counts_completed_rows_of_the_period_and_compares_with_the_previous()
    {
        // Converts a local time to Unix milliseconds, the form the rows carry their times in.
        static long Ms(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds();
        var now = new DateTime(2025, 3, 25, 15, 0, 0);
        var rows = new List<UsageRow>
        {
            new("completed", 3_000, "a.mp4", 0, Ms(new DateTime(2025, 3, 2)), Ms(new DateTime(2025, 3, 2, 0, 0, 3))),
            new("completed", 1_000, "b.zip", 0, null, Ms(new DateTime(2025, 2, 10))),
            new("downloading", 500, "c.zip", 0, null, null),
            new("failed", 9_000, "d.zip", 0, null, Ms(new DateTime(2025, 3, 3))),
        };

        // The expected numbers trace as follows. The period total is 3,500 against 1,000 from
        // February's row, which is +250 percent. The mp4 row moves 3,000 bytes between two times 3
        // seconds apart, giving 1,000 B/s. One row is downloading, so ActiveNow is 1, and the
        // failed row adds nothing.
        var data = UsageReport.Compute(rows, ReportPeriod.ThisMonth, now, jalali: false);

        Assert.Equal((3_500L, 250, 1, 1), (data.TotalBytes, data.TotalVsPrevPercent, data.FilesCompleted, data.ActiveNow));
        // March has 31 days, so there are 31 bars, and index 24 is the 25th, today.
        Assert.Equal(31, data.Bars.Count);
        Assert.True(data.Bars[24].IsToday);
        Assert.Equal(1_000, data.AvgSpeedBps);
        Assert.Equal(new[] { "video", "compressed" }, data.Categories.Select(c => c.Key));
    }

    /// <summary>
    /// The quota is in decimal gigabytes, so 50 GB is 50,000,000,000 bytes. Warn starts at 40e9 (80
    /// percent) and still holds at exactly 50e9; Over needs one byte more. A quota of 0 gives Unset
    /// whatever the usage.
    /// </summary>
    [Theory]
    [InlineData(10, 0, QuotaState.Unset)]
    [InlineData(39_999_999_999, 50, QuotaState.Ok)]
    [InlineData(40_000_000_000, 50, QuotaState.Warn)]
    [InlineData(50_000_000_000, 50, QuotaState.Warn)]
    [InlineData(50_000_000_001, 50, QuotaState.Over)]
    public void Quota_state_uses_decimal_gigabytes(long used, double quotaGb, QuotaState expected)
        => Assert.Equal(expected, UsageReport.QuotaFor(used, quotaGb));
}
