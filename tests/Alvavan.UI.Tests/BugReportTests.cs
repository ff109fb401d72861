/*
 * Checks that BugReportService gathers app, settings, system and UI-log text into named entries.
 * It also checks the text preview, a zip holding the entries in the same order, and an archive
 * name built from a timestamp.
 */
using System.IO.Compression;
using Alvavan.UI.Services;
using Xunit;

namespace Alvavan.UI.Tests;

public class BugReportTests
{
    /// <summary>
    /// ReadRecent returns fixed text, so the ui-log entry can be checked exactly.
    /// </summary>
    private sealed class FixedLog(string recent) : IUiLogService
    {
        public void Log(string @event, string? detail = null) { }
        public string ReadRecent() => recent;
    }

    [Fact]
    public async Task Bug_report_collects_app_settings_system_and_log_and_zips_them()
    {
        var service = new BugReportService(new DaemonClient(), new FixedLog("[1] INFO app_started"));

        // With includeDaemon false, the expected entries are only these four, with no engine
        // entry.
        var entries = await service.BuildEntriesAsync("app: ALVAVAN UI", "max_concurrent_downloads: 3", includeDaemon: false);

        Assert.Equal(new[] { "app.txt", "settings.txt", "system.txt", "ui-log.txt" }, entries.Keys);
        Assert.Contains("app: ALVAVAN UI", entries["app.txt"]);
        Assert.StartsWith("os: ", entries["system.txt"]);
        Assert.Contains("== ui-log.txt ==\n[1] INFO app_started", BugReportService.BuildPreview(entries));

        using var zip = new ZipArchive(new MemoryStream(BugReportService.ToZip(entries)));
        Assert.Equal(entries.Keys, zip.Entries.Select(e => e.FullName));
        using var reader = new StreamReader(zip.GetEntry("settings.txt")!.Open());
        Assert.Equal("max_concurrent_downloads: 3", reader.ReadToEnd());

        // The name uses the given time as yyyyMMdd-HHmmss, so 2025-03-14 09:30:05 becomes
        // 20250314-093005.
        Assert.Equal("alvavan-bug-report-20250314-093005.zip",
            BugReportService.FileName(new DateTimeOffset(2025, 3, 14, 9, 30, 5, TimeSpan.Zero)));
    }
}
