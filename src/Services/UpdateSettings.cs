using System.Globalization;
using System.Text.Json;

namespace Alvavan.UI.Services;

/// <summary>
/// What the updater remembers between launches. Times are UTC in the round-trip ("O") format,
/// "" when never. Callers change a value with <c>settings with { … }</c>.
/// </summary>
public sealed record UpdateSettings
{
    /// <summary>The version an install was started for; the next launch shows the success notice
    /// when it runs that version.</summary>
    public string PendingUpdateVersion { get; init; } = "";
    /// <summary>The newer version a check found, shown as the header badge.</summary>
    public string AvailableUpdateVersion { get; init; } = "";
    /// <summary>The version whose toast has been shown, so it is shown once.</summary>
    public string AnnouncedUpdateVersion { get; init; } = "";
    /// <summary><c>stable</c> or <c>beta</c>.</summary>
    public string Channel { get; init; } = "stable";
    /// <summary>The last check that reached the feed.</summary>
    public string LastCheckUtc { get; init; } = "";
    /// <summary>The last automatic attempt, reached or not.</summary>
    public string LastAttemptUtc { get; init; } = "";
    /// <summary>Automatic checks that failed in a row.</summary>
    public int ConsecutiveCheckFailures { get; init; }
    public bool AutoCheckEnabled { get; init; } = true;
    /// <summary>A random id of this install, chosen once; it seeds the check time's jitter.</summary>
    public string RolloutId { get; init; } = "";
}

/// <summary>
/// Keeps <see cref="UpdateSettings"/> as <c>update-settings.json</c> in the folder of the UI
/// settings (the application-data folder's <c>alvavan</c>).
/// </summary>
public sealed class UpdateSettingsStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };

    private readonly object _gate = new();
    private readonly string _path;

    public UpdateSettingsStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "alvavan", "update-settings.json")) { }

    public UpdateSettingsStore(string path) => _path = path;

    /// <summary>
    /// The saved settings; defaults when the file is missing or unreadable. The first load gives
    /// the install its <see cref="UpdateSettings.RolloutId"/> and saves it.
    /// </summary>
    public UpdateSettings Load()
    {
        lock (_gate)
        {
            UpdateSettings? saved = null;
            try
            {
                if (File.Exists(_path)) saved = JsonSerializer.Deserialize<UpdateSettings>(File.ReadAllText(_path), Json);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
            var s = saved ?? new UpdateSettings();
            // A hand-edited null reads as "".
            s = s with
            {
                PendingUpdateVersion = s.PendingUpdateVersion ?? "",
                AvailableUpdateVersion = s.AvailableUpdateVersion ?? "",
                AnnouncedUpdateVersion = s.AnnouncedUpdateVersion ?? "",
                Channel = s.Channel ?? "stable",
                LastCheckUtc = s.LastCheckUtc ?? "",
                LastAttemptUtc = s.LastAttemptUtc ?? "",
                RolloutId = s.RolloutId ?? "",
            };
            if (s.RolloutId.Length == 0)
            {
                s = s with { RolloutId = Guid.NewGuid().ToString("N") };
                try { Save(s); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            return s;
        }
    }

    /// <summary>Writes the settings whole (beside, then renamed over the old file).</summary>
    public void Save(UpdateSettings settings)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(settings, Json));
            File.Move(_path + ".tmp", _path, overwrite: true);
        }
    }
}

/// <summary>
/// When the automatic check runs: <see cref="StartupDelay"/> after launch, then on every
/// <see cref="TickInterval"/> tick, but only once per (jittered) <see cref="Interval"/>, and after
/// failures only once the growing <see cref="RetryDelay"/> has passed.
/// </summary>
public static class UpdateCheckSchedule
{
    public static TimeSpan StartupDelay { get; } = TimeSpan.FromSeconds(45);
    public static TimeSpan TickInterval { get; } = TimeSpan.FromMinutes(30);
    public static TimeSpan Interval { get; } = TimeSpan.FromHours(24);

    /// <summary>Longest wait after failures.</summary>
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromHours(12);

    /// <summary>
    /// Whether an automatic check is due at <paramref name="nowUtc"/>: not within the jittered
    /// interval of the last check that reached the feed, and after failures not within the
    /// jittered retry delay of the last attempt. A missing or unreadable time, or one later than
    /// now (the clock was set back), counts as never.
    /// </summary>
    public static bool ShouldAttempt(string? lastCheckUtc, string? lastAttemptUtc, int failures, DateTime nowUtc, int seed)
    {
        if (Parse(lastCheckUtc, nowUtc) is { } check && nowUtc - check < Jittered(Interval, seed))
            return false;
        if (failures > 0 && Parse(lastAttemptUtc, nowUtc) is { } attempt
            && nowUtc - attempt < Jittered(RetryDelay(failures), seed + failures))
            return false;
        return true;
    }

    /// <summary>
    /// The wait after <paramref name="failures"/> failures in a row: 15 minutes, doubling with
    /// each further failure, at most 12 hours; none without failures.
    /// </summary>
    public static TimeSpan RetryDelay(int failures)
    {
        if (failures <= 0) return TimeSpan.Zero;
        var minutes = 15.0 * Math.Pow(2, Math.Min(failures - 1, 16));
        return TimeSpan.FromMinutes(Math.Min(minutes, MaxRetryDelay.TotalMinutes));
    }

    /// <summary>
    /// <paramref name="span"/> stretched or shrunk by up to 10%, the same for the same
    /// <paramref name="seed"/>, so installs don't all check at once.
    /// </summary>
    public static TimeSpan Jittered(TimeSpan span, int seed)
    {
        var step = ((seed % 1000) + 1000) % 1000;            // 0..999
        return TimeSpan.FromTicks((long)(span.Ticks * (0.9 + step * 0.0002)));
    }

    private static DateTime? Parse(string? utc, DateTime nowUtc) =>
        DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at)
        && at <= nowUtc ? at : null;
}

/// <summary>Clears packages downloaded for updates that are no longer to be installed.</summary>
public static class UpdateStagingMaintenance
{
    /// <summary>Where <see cref="UpdateService"/> keeps downloaded packages, a folder per version.</summary>
    public static string Folder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "alvavan", "updates");

    /// <summary>
    /// After <paramref name="delay"/>, removes everything in <see cref="Folder"/> except the
    /// package of <paramref name="pendingVersion"/> while that is newer than
    /// <paramref name="currentVersion"/> (an install not yet reached). Failures are ignored.
    /// </summary>
    public static async Task SweepAfterAsync(TimeSpan delay, string currentVersion, string? pendingVersion)
    {
        if (delay > TimeSpan.Zero) await Task.Delay(delay).ConfigureAwait(false);
        var keep = VersionCompare.IsNewer(pendingVersion, currentVersion) ? pendingVersion!.Trim().TrimStart('v', 'V') : null;
        try
        {
            if (!Directory.Exists(Folder)) return;
            foreach (var entry in new DirectoryInfo(Folder).EnumerateFileSystemInfos())
            {
                if (entry.Name == keep) continue;
                try
                {
                    if (entry is DirectoryInfo dir && dir.LinkTarget is null) dir.Delete(recursive: true);
                    else entry.Delete();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
