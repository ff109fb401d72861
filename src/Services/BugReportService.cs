using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace Alvavan.UI.Services;

/// <summary>
/// Builds the bug report the user exports from Help: a few text files keyed by name, shown as a
/// preview first and then saved as one zip. Only versions, counts, flags and limits go in, plus
/// the UI log, which is sanitised as it is written; no URLs, paths or file names.
/// </summary>
public sealed class BugReportService
{
    private readonly DaemonClient _client;
    private readonly IUiLogService _log;

    public BugReportService(DaemonClient client, IUiLogService log)
    {
        _client = client;
        _log = log;
    }

    /// <summary>
    /// The report's files in the order they are shown: the app summary, the settings summary,
    /// the system, the recent UI log and, when asked, what the daemon reports. An unreachable
    /// daemon is written down as such rather than failing the report.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> BuildEntriesAsync(
        string appSummary, string settingsSummary, bool includeDaemon)
    {
        var entries = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["app.txt"] = $"app_version: {AppVersion.DisplayPlain}\n{appSummary}",
            ["settings.txt"] = settingsSummary,
            ["system.txt"] = SystemSummary(),
            ["ui-log.txt"] = _log.ReadRecent(),
        };
        if (includeDaemon)
        {
            entries["daemon.txt"] = await DaemonSummaryAsync().ConfigureAwait(false);
        }
        return entries;
    }

    /// <summary>Every file under its name, in order, as the user sees it before saving.</summary>
    public static string BuildPreview(IReadOnlyDictionary<string, string> entries)
    {
        var sb = new StringBuilder();
        foreach (var (name, text) in entries)
        {
            sb.Append("== ").Append(name).Append(" ==\n").Append(text.TrimEnd()).Append("\n\n");
        }
        return sb.ToString().TrimEnd() + "\n";
    }

    /// <summary>The entries as a zip of UTF-8 text files.</summary>
    public static byte[] ToZip(IReadOnlyDictionary<string, string> entries)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
        }
        return buffer.ToArray();
    }

    /// <summary>"alvavan-bug-report-20250314-093005.zip", from the given local time.</summary>
    public static string FileName(DateTimeOffset at) =>
        "alvavan-bug-report-" + at.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip";

    private static string SystemSummary()
    {
        var sb = new StringBuilder();
        sb.Append("os: ").Append(RuntimeInformation.OSDescription).Append('\n');
        sb.Append("os_version: ").Append(Environment.OSVersion.VersionString).Append('\n');
        sb.Append("os_arch: ").Append(RuntimeInformation.OSArchitecture).Append('\n');
        sb.Append("process_arch: ").Append(RuntimeInformation.ProcessArchitecture).Append('\n');
        sb.Append("runtime: ").Append(RuntimeInformation.FrameworkDescription).Append('\n');
        sb.Append("ui_culture: ").Append(CultureInfo.CurrentUICulture.Name);
        return sb.ToString();
    }

    /// <summary>Counts by status, queue and speed-limit state from the daemon's snapshot, and the
    /// error codes of failed downloads.</summary>
    private async Task<string> DaemonSummaryAsync()
    {
        Models.AppSnapshotDto snapshot;
        try
        {
            snapshot = await _client.GetAppSnapshotAsync().ConfigureAwait(false);
        }
        catch (DaemonUnavailableException)
        {
            return "daemon: unreachable";
        }
        catch (DaemonErrorException e)
        {
            return "daemon: error " + e.Message;
        }

        var sb = new StringBuilder("daemon: reachable\n");
        sb.Append("downloads: ").Append(snapshot.Downloads.Count).Append('\n');
        foreach (var group in snapshot.Downloads.GroupBy(d => d.Status).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            sb.Append("status_").Append(group.Key).Append(": ").Append(group.Count()).Append('\n');
        }
        foreach (var group in snapshot.Downloads
                     .Where(d => !string.IsNullOrEmpty(d.ErrorCode))
                     .GroupBy(d => d.ErrorCode!)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            sb.Append("error_").Append(group.Key).Append(": ").Append(group.Count()).Append('\n');
        }
        var queue = snapshot.QueueControlStatus;
        sb.Append("queue_suspended: ").Append(queue.QueueSuspended).Append('\n');
        sb.Append("max_concurrent_downloads: ").Append(snapshot.QueueStatus.MaxConcurrentDownloads).Append('\n');
        sb.Append("active: ").Append(queue.ActiveDownloads)
            .Append(", queued: ").Append(queue.QueuedDownloads)
            .Append(", paused: ").Append(queue.PausedDownloads).Append('\n');
        sb.Append("speed_limit: ")
            .Append(snapshot.SpeedLimit.Unlimited ? "unlimited" : snapshot.SpeedLimit.BytesPerSecond.ToString(CultureInfo.InvariantCulture))
            .Append('\n');
        sb.Append("scheduler_tasks: ").Append(snapshot.SchedulerTasks.Count);
        return sb.ToString();
    }
}

/// <summary>
/// The reply address remembered for feedback and bug reports, one line in
/// <c>%APPDATA%\alvavan\bug-report-email.txt</c> (beside the logs folder).
/// </summary>
public static class BugReportEmail
{
    private static string DefaultPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "alvavan", "bug-report-email.txt");

    /// <summary>The remembered address, or "" when there is none or it is no longer a valid reply
    /// address.</summary>
    public static string LoadRemembered()
    {
        try
        {
            var path = DefaultPath();
            var email = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            return AppFeedbackService.IsValidReplyEmail(email) ? email : "";
        }
        catch
        {
            return "";
        }
    }
}
