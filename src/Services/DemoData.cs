/*
 * Builds a fixed sample snapshot for demo mode in which every timestamp is an offset from the
 * current time, so the list always looks recent. The ids of the two downloading rows, 1 and 2, are
 * the keys of ActiveSpeeds.
 */
using Alvavan.UI.Models;

namespace Alvavan.UI.Services;

/// <summary>
/// The sample download list that <c>--demo</c> shows with no engine attached. Nothing else reads
/// it: a connected UI shows only what the engine reports.
/// </summary>
public static class DemoData
{
    /// <summary>
    /// 1,048,576 bytes; sizes and speeds below are multiples of it, so 2.4 * Mb is about 2.5
    /// million bytes per second.
    /// </summary>
    private const long Mb = 1024 * 1024;

    /// <summary>Speeds (bytes per second) of the demo rows that are downloading, by id.</summary>
    public static IReadOnlyDictionary<ulong, double> ActiveSpeeds { get; } = new Dictionary<ulong, double>
    {
        [1] = 2.4 * Mb,
        [2] = 860 * 1024,
    };

    /// <summary>A snapshot with one download of each state, dated relative to now.</summary>
    public static AppSnapshotDto CreateSnapshot()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // One hour in milliseconds, to match the Unix-millisecond timestamps; hour / 4 is 900,000,
        // fifteen minutes.
        const long hour = 3_600_000;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Created at now - createdAgo and updated halfway since. With createdAgo = 3 * hour, a row
        // is created three hours ago and updated 1.5 hours ago; only completed rows also get that
        // halfway time as their completion time. A failure code adds an error code and message,
        // and the first flag is false only for failed rows.
        DownloadSummaryDto Row(ulong id, string url, string name, string status, long? total, long done,
            long createdAgo, string category, string? failure = null) =>
            new(id, url, name, dir, status, total, done, now - createdAgo, now - createdAgo / 2,
                status == "completed" ? now - createdAgo / 2 : null, 0,
                failure is null ? null : "http_error", failure is null ? null : "HTTP 404 Not Found",
                1, status != "failed", true, false,
                FailureCategory: failure, Category: category, CategoryReason: "url_extension");
        // Row 6 has no known total size (null), unlike the others.
        var downloads = new List<DownloadSummaryDto>
        {
            Row(1, "https://mirror.example.org/linux/distro-24.04-desktop-amd64.iso",
                "distro-24.04-desktop-amd64.iso", "downloading", 5900 * Mb, 2210 * Mb, hour / 4, "programs"),
            Row(2, "https://cdn.example.com/lectures/physics-week3.mp4",
                "physics-week3.mp4", "downloading", 420 * Mb, 96 * Mb, hour / 2, "video"),
            Row(3, "https://files.example.net/reports/annual-report-2025.pdf",
                "annual-report-2025.pdf", "completed", 12 * Mb, 12 * Mb, 3 * hour, "documents"),
            Row(4, "https://music.example.com/albums/live-session.flac",
                "live-session.flac", "paused", 310 * Mb, 120 * Mb, 5 * hour, "music"),
            Row(5, "https://dl.example.org/tools/toolkit-3.2.zip",
                "toolkit-3.2.zip", "queued", 48 * Mb, 0, hour, "compressed"),
            Row(6, "https://photos.example.com/album/holiday-panorama.jpg",
                "holiday-panorama.jpg", "failed", null, 0, 26 * hour, "pictures", "http_404"),
        };
        // The settings use the same Downloads folder as the rows.
        var settings = new AppSettingsDto(dir, 3, false, 0);
        return new AppSnapshotDto(
            downloads,
            new QueueStatusDto(3, 2, 1, 1),
            new QueueControlStatusDto(false, 2, 1, 1),
            new SpeedLimitDto(0, true),
            [new SchedulerTaskDto(1, "start queue", "start_queue", now + 8 * hour, true, true, null, now - 48 * hour, null)],
            null!,
            settings);
    }
}
