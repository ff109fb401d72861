using System;
using System.IO;

namespace Alvavan.UI.Services;

/// <summary>
/// Bounded UI diagnostic log. Writes <c>%APPDATA%\alvavan\logs\alvavan-ui.log</c> with a single-line
/// <c>[ms-epoch] INFO event detail</c> format. It rotates at <see cref="MaxBytes"/> and keeps
/// <see cref="KeepBackups"/> dotted backups. Every detail is re-sanitized through <see cref="LogSanitizer"/>.
/// </summary>
public sealed class UiLogService : IUiLogService
{
    private const long MaxBytes = 2 * 1024 * 1024;
    private const int KeepBackups = 5;
    private readonly string _path;
    private readonly object _gate = new();

    public UiLogService(string? path = null)
    {
        _path = path ?? DefaultPath();
        // A failure here is ignored; later writes then fail silently inside Log.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_path)!); } catch { }
    }

    public static string DefaultPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "alvavan", "logs", "alvavan-ui.log");

    public void Log(string @event, string? detail = null)
    {
        var line = Format(@event, detail);
        // The same gate serializes rotation, appends and reads so a read never sees a half-rotated
        // set.
        lock (_gate)
        {
            try
            {
                // The threshold uses the UTF-16 char count plus one newline char, not encoded
                // UTF-8 bytes, so non-ASCII details or a two-char newline can let the file
                // slightly exceed MaxBytes.
                RotateIfNeeded(line.Length + 1);
                File.AppendAllText(_path, line + Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch
            {
                // Logging must never destabilize the UI.
            }
        }
    }

    public string ReadRecent()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return "";
                }

                var lines = File.ReadAllLines(_path);
                // Returns at most the last 400 lines of the live file only; backups are never
                // read.
                var start = Math.Max(0, lines.Length - 400);
                return string.Join(Environment.NewLine, lines[start..]);
            }
            catch
            {
                return "";
            }
        }
    }

    private static string Format(string @event, string? detail)
    {
        var ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var line = $"[{ms}] INFO {@event}";
        if (!string.IsNullOrEmpty(detail))
        {
            line += " " + LogSanitizer.SanitizeMessage(detail);
        }

        return line;
    }

    private void RotateIfNeeded(int incomingBytes)
    {
        try
        {
            var info = new FileInfo(_path);
            // A missing file or a line that still fits leaves the file in place; only an existing
            // file that would pass 2 MB is rotated.
            if (!info.Exists || info.Length + incomingBytes <= MaxBytes)
            {
                return;
            }

            // With five backups, .5 is deleted, .4 becomes .5, and so on until .1 becomes .2, then
            // the live file becomes .1.
            var oldest = _path + "." + KeepBackups;
            if (File.Exists(oldest))
            {
                File.Delete(oldest);
            }

            // Shift from the highest index down so each move targets a slot already vacated; going
            // upward would overwrite newer backups.
            for (var i = KeepBackups - 1; i >= 1; i--)
            {
                var from = _path + "." + i;
                var to = _path + "." + (i + 1);
                if (File.Exists(from))
                {
                    File.Move(from, to, true);
                }
            }

            File.Move(_path, _path + ".1", true);
        }
        catch
        {
            // Rotation failure is non-fatal; the Log() write still proceeds best-effort.
        }
    }
}

/// <summary>
/// Used when no real <see cref="IUiLogService"/> is available; discards writes.
/// </summary>
public sealed class NullUiLogService : IUiLogService
{
    public void Log(string @event, string? detail = null)
    {
    }

    public string ReadRecent() => "";
}

/// <summary>The UI's diagnostic log.</summary>
public interface IUiLogService
{
    void Log(string @event, string? detail = null);
    /// <summary>The most recent log text, for bug reports.</summary>
    string ReadRecent();
}
