using System.IO;

namespace Alvavan.UI.Services;

/// <summary>
/// Where the UI and the download engine (pdmd) meet on this machine: the named pipe the engine
/// listens on and the per-user runtime folder that holds the lock files (the engine's
/// <c>pdmd.lock</c>, the UI's single-instance lock, the update hand-over markers).
/// </summary>
public static class LocalEndpoints
{
    /// <summary>
    /// The engine's pipe. On Linux and macOS .NET maps a plain pipe name to a Unix socket in the
    /// temp folder; on Windows it is a named pipe.
    /// </summary>
    public const string PipeName = "alvavan-pdmd";

    /// <summary>
    /// The per-user runtime folder, created when missing: <c>$XDG_RUNTIME_DIR/alvavan</c> on Linux
    /// (a folder under the temp path, named for the user, when that variable is unset), and
    /// <c>%LOCALAPPDATA%\Alvavan\run</c> on Windows.
    /// </summary>
    public static string RuntimeDir()
    {
        string dir;
        if (OperatingSystem.IsWindows())
        {
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alvavan", "run");
        }
        else
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            dir = !string.IsNullOrEmpty(xdg) && Path.IsPathRooted(xdg)
                ? Path.Combine(xdg, "alvavan")
                : Path.Combine(Path.GetTempPath(), "alvavan-" + Environment.UserName);
        }
        Directory.CreateDirectory(dir);
        return dir;
    }
}
