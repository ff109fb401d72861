using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Alvavan.UI.Services;

/// <summary>Starts the download engine when the UI can't reach it.</summary>
public interface IDaemonAutoStarter
{
    /// <summary>True when an engine was started (or is still coming up), so reconnecting at
    /// once is worth it; false when nothing could be started.</summary>
    Task<bool> TryStartAsync();
}

/// <summary>
/// Starts <c>pdmd</c> from the application's folder (see
/// <see cref="ApplicationLayout.ResolveCompanionExe"/>) when the engine can't be reached, except
/// while an update has stopped it on purpose.
/// </summary>
public sealed class DaemonAutoStart : IDaemonAutoStarter
{
    private Process? _started;

    /// <summary>Set while an update swaps the engine; no engine is started meanwhile.</summary>
    public static bool SuspendedForUpdate { get; set; }

    public Task<bool> TryStartAsync()
    {
        if (SuspendedForUpdate)
        {
            return Task.FromResult(false);
        }
        // The engine started on the last pass may still be opening its pipe: it is not started twice.
        if (_started is { HasExited: false })
        {
            return Task.FromResult(true);
        }
        var exe = ApplicationLayout.ResolveCompanionExe(
            AppContext.BaseDirectory, ApplicationLayout.ExeName("pdmd"), File.Exists);
        if (exe is null)
        {
            return Task.FromResult(false);
        }
        try
        {
            _started = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
            return Task.FromResult(_started is not null);
        }
        catch (Win32Exception)
        {
            return Task.FromResult(false);
        }
    }
}
