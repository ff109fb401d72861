/*
 * Carries out the updater's operating-system actions on Linux. It runs a binary with a timeout and
 * captures its output, starts a process without waiting for it, renames paths and sends signals
 * through libc, reads process names and executables from /proc, and tests a flock lock. The lock
 * test and the pid read share one open helper that calls libc open directly, so the errno survives
 * a failure. Liveness checks go through LinuxUpdateHandoff.IsAlive.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Alvavan.UI.Services;

/// <summary>
/// The real ILinuxUpdateOs: runs processes, sends signals, and renames, links
/// and locks files through libc and /proc.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class RealLinuxUpdateOs : ILinuxUpdateOs
{
    /// <summary>Termination request, polite, so the holder can drain.</summary>
    private const int SIGTERM = 15;
    /// <summary>Immediate, cannot be caught.</summary>
    private const int SIGKILL = 9;
    private const int LOCK_EX = 2;
    private const int LOCK_NB = 4;
    private const int LOCK_UN = 8;
    private const int EWOULDBLOCK = 11;
    private const int ENOENT = 2;
    // Read-only with close-on-exec, and no O_NOFOLLOW.
    private const int O_RDONLY = 0;
    private const int O_CLOEXEC = 0x80000;

    [DllImport("libc", EntryPoint = "rename", SetLastError = true)]
    private static extern int SysRename([MarshalAs(UnmanagedType.LPUTF8Str)] string oldPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string newPath);

    [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static extern int SysKill(int pid, int signal);

    [DllImport("libc", EntryPoint = "flock", SetLastError = true)]
    private static extern int SysFlock(int fd, int operation);

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int SysOpen([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    /// <summary>Opened by low level call rather than System.IO, so the caller
    /// gets the errno when the open fails.</summary>
    private static FileStream? OpenUnlocked(string path, out int errno)
    {
        // O_RDONLY is zero, so this opens read-only with close-on-exec, which keeps the descriptor
        // out of children started by Run or StartDetached. The errno is read at once, before
        // another P/Invoke can overwrite it.
        var fd = SysOpen(path, O_CLOEXEC);
        errno = fd < 0 ? Marshal.GetLastPInvokeError() : 0;
        // The FileStream owns the descriptor, so disposing it closes the fd and with it any flock
        // taken on it.
        return fd < 0 ? null : new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle((IntPtr)fd, ownsHandle: true), FileAccess.Read);
    }

    public int CurrentProcessId => Environment.ProcessId;

    public (bool Started, int ExitCode, string StdOut) Run(string exe, IReadOnlyList<string> args, TimeSpan timeout)
    {
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                CreateNoWindow = true,
            };
            // ArgumentList hands each argument over as is, with no shell splitting or quoting.
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p is null) return (false, -1, "");
            p.StandardInput.Close();                       // run-mode things get an immediate EOF, never a hang
            // Both pipes are drained at the same time, so a child that fills its stderr buffer
            // cannot stall while only stdout is read.
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            // The timeout becomes milliseconds here; SelfCheckTimeout gives 30000.
            if (!p.WaitForExit((int)timeout.TotalMilliseconds))
            {
                // The whole tree is killed so children holding the pipes die too; reporting not
                // started makes CheckStaged fail with SelfCheckFailed.
                try { p.Kill(entireProcessTree: true); } catch { /* ignored */ }
                return (false, -1, "");
            }
            // The output wait is capped at five seconds after exit; empty output then fails the
            // version comparison.
            return (true, p.ExitCode, outTask.Wait(TimeSpan.FromSeconds(5)) ? outTask.Result : "");
        }
        catch { return (false, -1, ""); }
    }

    /// <summary>
    /// rename returns 0 on success and replaces an existing target in one step on one filesystem,
    /// which ReplaceLink relies on.
    /// </summary>
    public bool Rename(string from, string to) => SysRename(from, to) == 0;

    public void CreateSymlink(string linkPath, string target) => File.CreateSymbolicLink(linkPath, target);

    public int? StartDetached(string exe, IReadOnlyList<string> args)
    {
        try
        {
            // The working directory is the binary's folder, for the UI the ui folder reached
            // through the current link.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) ?? "/" };
            foreach (var a in args) psi.ArgumentList.Add(a);
            // Disposing releases only this handle; the child keeps running and its pid goes to
            // WaitForReady and ReacquireAfter.
            using var p = Process.Start(psi);
            return p?.Id;
        }
        catch { return null; }
    }

    public string? ProcessName(int pid)
    {
        // comm ends in a newline, hence the Trim before StopDaemon compares it with "pdmd".
        try { return File.ReadAllText($"/proc/{pid}/comm").Trim(); }
        catch { return null; }
    }

    public string? ProcessExe(int pid)
    {
        // The link target is the running binary's absolute path, which StopDaemon compares with
        // keepExePrefix.
        try { return new FileInfo($"/proc/{pid}/exe").LinkTarget; }
        catch { return null; }
    }

    /// <summary>
    /// The result is not checked; ReacquireAfter polls IsRunning afterwards.
    /// </summary>
    public void Kill(int pid) => SysKill(pid, SIGKILL);

    public bool IsRunning(int pid) => LinuxUpdateHandoff.IsAlive(pid);

    public bool Terminate(int pid) => SysKill(pid, SIGTERM) == 0;

    public bool IsLockHeld(string path)
    {
        // A missing file means nothing holds the lock; any other failure to
        // open it counts as held.
        try
        {
            using var file = OpenUnlocked(path, out var errno);
            if (file is null) return errno != ENOENT;
            var fd = (int)file.SafeFileHandle.DangerousGetHandle();
            // A non-blocking exclusive flock succeeds only when no one else holds the lock, so it
            // is released at once and reported free.
            if (SysFlock(fd, LOCK_EX | LOCK_NB) == 0)
            {
                SysFlock(fd, LOCK_UN);
                return false;
            }
            return true;
        }
        catch { return true; }
    }

    public string? ReadUnlocked(string path)
    {
        try
        {
            // Opened without taking the lock, so the pid can be read while the daemon holds it.
            using var file = OpenUnlocked(path, out _);
            if (file is null) return null;
            using var reader = new StreamReader(file);
            var buf = new char[64];
            // At most 64 characters are read, enough for a pid.
            var read = reader.ReadBlock(buf, 0, buf.Length);
            return new string(buf, 0, read);
        }
        catch { return null; }
    }

    public void Sleep(TimeSpan delay) => Thread.Sleep(delay);
}

/// <summary>Every process, signal, rename and lock action of the Linux updater, so tests can substitute it.</summary>
public interface ILinuxUpdateOs
{
    int CurrentProcessId { get; }
    (bool Started, int ExitCode, string StdOut) Run(string exe, IReadOnlyList<string> args, TimeSpan timeout);
    bool Rename(string from, string to);
    void CreateSymlink(string linkPath, string target);
    int? StartDetached(string exe, IReadOnlyList<string> args);
    string? ProcessName(int pid);
    string? ProcessExe(int pid);
    void Kill(int pid);
    bool IsRunning(int pid);
    bool Terminate(int pid);
    bool IsLockHeld(string path);
    string? ReadUnlocked(string path);
    void Sleep(TimeSpan delay);
}
