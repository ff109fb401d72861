using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.Versioning;

namespace Alvavan.UI.Services;

/// <summary>
/// The UI's half of the update hand-over: recognising the version probe,
/// signalling readiness, and telling whether a process is still alive.
/// </summary>
public static class LinuxUpdateHandoff
{
    /// <summary>
    /// Must match the arguments Executables passes to ui/alvavan-ui in the self-check.
    /// </summary>
    public const string VersionFlag = "--version";

    /// <summary>
    /// True when these are the update probe's arguments and nothing else.
    /// </summary>
    public static bool IsVersionRequest(string[]? args) =>
        args is { Length: 1 } && args[0] == VersionFlag;

    /// <summary>
    /// Writes the ready marker with this process's id. A failure is ignored.
    /// </summary>
    public static void SignalReady(string runtimeDir, string version)
    {
        // The pid is written with the invariant culture so it reads the same under any locale.
        try { System.IO.File.WriteAllText(LinuxUpdateApplier.ReadyMarker(runtimeDir, version), Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        catch { /* ignored */ }
    }

    /// <summary>True while /proc lists the process and it is not a
    /// zombie.</summary>
    public static bool IsAlive(int pid)
    {
        try
        {
            var stat = System.IO.File.ReadAllText($"/proc/{pid}/stat");
            // The command name can contain ')', so the last one marks where the state field
            // begins.
            var close = stat.LastIndexOf(')');
            // A stat line that cannot be parsed counts as alive; only the state Z counts as dead.
            return close < 0 || close + 2 >= stat.Length || stat[close + 2] != 'Z';
        }
        catch { return false; }
    }
}
