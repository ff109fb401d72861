using System.ComponentModel;
using System.Diagnostics;

namespace Alvavan.UI.Services;

/// <summary>Opens a downloaded file on this machine, without the daemon.</summary>
public interface IFileLauncher
{
    /// <summary>This platform can open files locally; when false callers ask the daemon.</summary>
    bool CanLaunch { get; }

    /// <summary>This platform can offer the "open with" chooser.</summary>
    bool CanOpenWith { get; }

    /// <summary>Opens the file with its default application; false when that could not start.</summary>
    bool TryOpen(string path);

    /// <summary>Shows the chooser of applications for the file; false when it could not.</summary>
    bool TryOpenWith(string path);
}

/// <summary>
/// Opens files with the desktop's own opener: shell execute on Windows, <c>xdg-open</c> on Linux,
/// <c>open</c> on macOS. "Open with" is the shell's chooser on Windows and the freedesktop portal's
/// on Linux (<see cref="LinuxOpenWithPortal"/>).
/// </summary>
public sealed class FallbackFileLauncher : IFileLauncher
{
    public bool CanLaunch => OperatingSystem.IsWindows() || OperatingSystem.IsLinux() || OperatingSystem.IsMacOS();

    public bool CanOpenWith => OperatingSystem.IsWindows() || (OperatingSystem.IsLinux() && LinuxOpenWithPortal.IsAvailable);

    public bool TryOpen(string path)
    {
        if (OperatingSystem.IsWindows())
            return Start(new ProcessStartInfo(path) { UseShellExecute = true });
        if (OperatingSystem.IsLinux())
            return Start(Command("xdg-open", path));
        if (OperatingSystem.IsMacOS())
            return Start(Command("open", path));
        return false;
    }

    public bool TryOpenWith(string path)
    {
        if (OperatingSystem.IsWindows())
            return Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + path));
        return OperatingSystem.IsLinux() && LinuxOpenWithPortal.TryOpenWith(path);
    }

    private static ProcessStartInfo Command(string opener, string path)
    {
        var psi = new ProcessStartInfo(opener) { UseShellExecute = false };
        psi.ArgumentList.Add(path);
        return psi;
    }

    // True once the opener started; what the opener then does is not awaited.
    private static bool Start(ProcessStartInfo psi)
    {
        try
        {
            using var process = Process.Start(psi);
            return process is not null || psi.UseShellExecute;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return false;
        }
    }
}
