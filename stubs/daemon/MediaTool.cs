// Stands in for the real download engine (pdmd), which this repository does not hold.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Alvavan.UI.Models;

namespace Alvavan.Pdmd;

/// <summary>
/// Media pages and playlists, through yt-dlp: format probes (<c>yt-dlp -J</c>), playlist listings
/// (<c>yt-dlp -J --flat-playlist</c>) and media downloads. When yt-dlp is missing or fails, the
/// answer is the engine's error code.
/// </summary>
static class MediaTool
{
    /// <summary>The quality choices offered for a page whose best video is
    /// <paramref name="maxHeight"/> high (audio only when it has no video).</summary>
    private static List<MediaPresetDto> Presets(uint? maxHeight)
    {
        var presets = new List<MediaPresetDto>();
        if (maxHeight is { } top)
        {
            presets.Add(new("best", "Best quality", "bv*+ba/b", false));
            foreach (var h in new uint[] { 2160, 1080, 720, 480 }.Where(h => h <= top))
            {
                presets.Add(new($"{h}p", $"{h}p", $"bv*[height<=?{h}]+ba/b[height<=?{h}]", false));
            }
        }
        presets.Add(new("audio", "Audio only", "ba/b", true));
        return presets;
    }

    private static async Task<JsonElement?> RunJsonAsync(params string[] args)
    {
        var run = await RunAsync(args, TimeSpan.FromSeconds(90), null, CancellationToken.None);
        if (run is not { Exit: 0 } ok)
        {
            return null;
        }
        try
        {
            return JsonDocument.Parse(ok.Output).RootElement;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static async Task<object?> ProbeMediaAsync(string url)
    {
        var json = await RunJsonAsync("-J", "--no-playlist", "--", url) ?? throw new EngineError("media_probe_failed");
        var formats = new List<MediaFormatOptionDto>();
        // A page with one plain file has no format list: the page itself is the one format.
        var list = json.TryGetProperty("formats", out var all) && all.ValueKind == JsonValueKind.Array
            ? all.EnumerateArray().ToList()
            : [json];
        foreach (var f in list)
        {
            var vcodec = f.OptStr("vcodec");
            var acodec = f.OptStr("acodec");
            formats.Add(new MediaFormatOptionDto(f.OptStr("format_id") ?? "", f.OptStr("format_note") ?? f.OptStr("resolution") ?? f.OptStr("format_id") ?? "",
                f.OptStr("ext") ?? "", Number(f, "height") is { } h ? (uint)h : null, Number(f, "fps") is { } fps ? (uint)fps : null,
                (Number(f, "filesize") ?? Number(f, "filesize_approx")) is { } size ? (ulong)size : null,
                vcodec == "none", acodec == "none"));
        }
        var top = formats.Where(f => f.Height is not null).Select(f => f.Height).Max();
        return new MediaProbeDto(json.OptStr("title") ?? "", Number(json, "duration") is { } d ? (ulong)d : null, Presets(top), formats);
    }

    public static async Task<object?> ProbePlaylistAsync(string url)
    {
        var json = await RunJsonAsync("-J", "--flat-playlist", "--", url) ?? throw new EngineError("playlist_probe_failed");
        if (json.OptStr("_type") != "playlist" || !json.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array)
        {
            throw new EngineError("not_a_playlist");
        }
        var items = new List<PlaylistEntryDto>();
        foreach (var e in entries.EnumerateArray())
        {
            var title = e.OptStr("title") ?? "";
            items.Add(new PlaylistEntryDto((uint)items.Count + 1, e.OptStr("url") ?? e.OptStr("webpage_url") ?? "", title,
                Number(e, "duration") is { } d ? (ulong)d : null,
                title is not ("[Private video]" or "[Deleted video]")));
        }
        return new PlaylistProbeDto(json.OptStr("title") ?? "", json.OptStr("uploader") ?? json.OptStr("channel") ?? "",
            Number(json, "playlist_count") is { } n ? (ulong)n : (ulong)items.Count, false, Presets(1080), items);
    }

    /// <summary>Downloads a media download's format with yt-dlp into its part file, reporting
    /// progress; a pause or cancel stops yt-dlp, which continues its own part files next time.</summary>
    public static async Task DownloadAsync(Download d, string url, string format, string part, CancellationTokenSource run,
        Engine engine, CancellationToken ct)
    {
        var stem = part + "-media";
        var args = new List<string>
        {
            "-f", format, "--no-playlist", "--newline", "--merge-output-format", "mp4",
            "--progress-template", "download:%(progress.downloaded_bytes)s %(progress.total_bytes)s %(progress.total_bytes_estimate)s %(progress.speed)s",
            "-o", stem + ".%(ext)s",
        };
        if (engine.AllowedRate(d) is > 0 and var rate)
        {
            args.AddRange(["--limit-rate", rate.ToString(CultureInfo.InvariantCulture)]);
        }
        args.AddRange(["--", url]);
        long done = 0;
        var result = await RunAsync(args, Timeout.InfiniteTimeSpan, line =>
        {
            var parts = line.Split(' ');
            if (parts.Length == 4 && long.TryParse(parts[0], out var bytes))
            {
                done = bytes;
                long? total = long.TryParse(parts[1], out var t) ? t
                    : double.TryParse(parts[2], CultureInfo.InvariantCulture, out var e) ? (long)e : null;
                var speed = double.TryParse(parts[3], CultureInfo.InvariantCulture, out var s) ? s : 0;
                engine.Progress(d, run, done, speed, total);
            }
        }, ct);
        ct.ThrowIfCancellationRequested();
        if (result is null)
        {
            throw new TransferFailure("unknown", "yt-dlp is not installed");
        }
        if (result.Exit != 0)
        {
            var error = result.Error.Split('\n').LastOrDefault(l => l.StartsWith("ERROR:", StringComparison.Ordinal)) ?? "yt-dlp failed";
            throw new TransferFailure(error.Contains("HTTP Error 403") ? "http_403"
                : error.Contains("HTTP Error 404") ? "http_404"
                : error.Contains("Unable to download") ? "connection_lost" : "unknown", error);
        }
        var produced = Directory.GetFiles(Path.GetDirectoryName(stem)!, Path.GetFileName(stem) + ".*")
            .FirstOrDefault(f => !f.EndsWith(".part", StringComparison.Ordinal) && !f.EndsWith(".ytdl", StringComparison.Ordinal))
            ?? throw new TransferFailure("unknown", "yt-dlp wrote no file");
        File.Move(produced, part, overwrite: true);
        engine.Complete(d, run, new FileInfo(part).Length);
    }

    private sealed record Run(int Exit, string Output, string Error);

    /// <summary>Runs yt-dlp; null when it can't be started. Each output line goes to
    /// <paramref name="onLine"/> when given; a cancel or the timeout kills it.</summary>
    private static async Task<Run?> RunAsync(IEnumerable<string> args, TimeSpan timeout, Action<string>? onLine, CancellationToken ct)
    {
        var start = new ProcessStartInfo("yt-dlp")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        Process process;
        try
        {
            process = Process.Start(start)!;
        }
        catch (Win32Exception)
        {
            return null;
        }
        using (process)
        using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            limit.CancelAfter(timeout);
            var output = new System.Text.StringBuilder();
            var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
            try
            {
                while (await process.StandardOutput.ReadLineAsync(limit.Token) is { } line)
                {
                    output.AppendLine(line);
                    onLine?.Invoke(line);
                }
                await process.WaitForExitAsync(limit.Token);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                if (ct.IsCancellationRequested)
                {
                    throw;
                }
                return new Run(-1, "", "ERROR: yt-dlp timed out");
            }
            return new Run(process.ExitCode, output.ToString(), await errors);
        }
    }

    private static double? Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
}
