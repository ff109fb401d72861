using System.Diagnostics;

namespace Alvavan.UI.Services;

/// <summary>Deliberately performs no action: the default in demo mode and on platforms other than Windows and Linux.</summary>
public sealed class NullQueueDoneAction : IQueueDoneAction
{
    public void Run(string kind) { }
}

/// <summary>Linux: the action is launched as a process. The first existing
/// candidate path wins, otherwise a PATH lookup via ProcessStartInfo.
///   sleep: systemctl suspend.
///   shutdown: `shutdown --poweroff +1` (a one-minute grace).</summary>
public sealed class LinuxQueueDoneAction : IQueueDoneAction
{
    private readonly Action<string>? _log;
    private readonly Func<string, bool> _fileExists;

    /// <param name="log">Injectable sink (receives "queue_done_action_started {kind}").</param>
    /// <param name="fileExists">Injectable for the path-resolution test.</param>
    public LinuxQueueDoneAction(Action<string>? log = null, Func<string, bool>? fileExists = null)
    {
        _log = log;
        // Defaults to the real file system.
        _fileExists = fileExists ?? File.Exists;
    }

    /// <summary>
    /// An unknown name has no candidates, so Resolve falls back to the bare name for a PATH lookup.
    /// </summary>
    public static IReadOnlyList<string> Candidates(string file) => file switch
    {
        "shutdown" => new[] { "/usr/sbin/shutdown", "/sbin/shutdown", "/usr/bin/shutdown", "/bin/shutdown" },
        "systemctl" => new[] { "/usr/bin/systemctl", "/bin/systemctl", "/usr/sbin/systemctl" },
        _ => Array.Empty<string>(),
    };

    /// <summary>First existing candidate, else the bare name for a PATH lookup.</summary>
    public static string Resolve(string file, Func<string, bool> fileExists)
        => Candidates(file).FirstOrDefault(fileExists) ?? file;

    public static (string Exe, string[] Args)? CommandFor(string kind) => kind switch
    {
        "sleep" => ("systemctl", new[] { "suspend" }),
        "shutdown" => ("shutdown", new[] { "--poweroff", "+1" }),
        _ => null,
    };

    public void Run(string kind)
    {
        // Unknown kinds return before any launch and log nothing.
        if (CommandFor(kind) is not (var exe, var args)) return;
        try
        {
            var psi = new ProcessStartInfo(Resolve(exe, _fileExists))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            // Disposing the Process object releases only its handle. The launched command keeps
            // running and is not awaited.
            using var proc = Process.Start(psi);
            // Logged once the launch returns, not when the command finishes or succeeds.
            _log?.Invoke($"queue_done_action_started {kind}");
        }
        catch
        {
            // A missing binary must not surface as a UI error.
            _log?.Invoke($"queue_done_action_failed {kind}");
        }
    }
}

/// <summary>Windows: the action is a process launched here (fire-and-forget):
/// "sleep": rundll32 powrprof.dll,SetSuspendState 0,1,0; "shutdown":
/// shutdown.exe /s /t 60 (a minute of grace).</summary>
public sealed class WindowsQueueDoneAction : IQueueDoneAction
{
    public void Run(string kind)
    {
        try
        {
            // Kinds other than these two fall through and launch nothing.
            switch (kind)
            {
                case "sleep":
                    Process.Start(new ProcessStartInfo("rundll32.exe", "powrprof.dll,SetSuspendState 0,1,0")
                        { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
                    break;
                case "shutdown":
                    Process.Start(new ProcessStartInfo("shutdown.exe", "/s /t 60")
                        { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
                    break;
            }
        }
        catch
        {
            // Best effort: a failed launch is not surfaced.
        }
    }
}

/// <summary>What runs when the queue finishes: "sleep" or "shutdown"; other kinds do nothing.</summary>
public interface IQueueDoneAction
{
    void Run(string kind);
}
