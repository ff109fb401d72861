using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Alvavan.UI.Services;

/// <summary>
/// Installs and switches updates on a portable Linux install.
///
/// <para>Everything that touches a process lives behind ILinuxUpdateOs (and
/// the links are read through ILinuxInstallFs). Activation is a single rename
/// of a symlink, which is atomic on one filesystem. The package is unpacked
/// into a dot-prefixed staging folder inside versions/ and renamed into place.
/// Even then nothing reads it until current is repointed.</para>
///
/// <para>The sequence is: stop auto-start, switch the links, stop pdmd, remove
/// the ready marker, release the UI single-instance lock, then start the new
/// UI. If anything from the daemon stop onward fails, the links are rolled
/// back. A new UI that is still running is killed, and the lock is taken back.
/// Version folders are protected from pruning while an install runs. Old
/// versions are pruned, never the running one.</para>
/// </summary>
public sealed partial class LinuxUpdateApplier
{
    /// <summary>Limits on what a package may unpack to.</summary>
    public const int MaxEntries = 20_000;
    /// <summary>
    /// Caps the sum of all entry sizes in one package, so a small archive cannot expand to fill the
    /// disk.
    /// </summary>
    public const long MaxTotalBytes = 1_073_741_824;      // 1 GiB
    /// <summary>
    /// Caps any single entry at 512 MiB, half the total cap, so one file cannot take the whole
    /// budget.
    /// </summary>
    public const long MaxEntryBytes = 512L * 1024 * 1024;

    /// <summary>Prefix reserved for staging folders, which are removed by the
    /// cleanup sweep.</summary>
    public const string StagingPrefix = ".staging-";

    /// <summary>The daemon's single-instance lock. Taken with flock, so the
    /// kernel releases it the moment the daemon exits.</summary>
    public const string DaemonLockName = "pdmd.lock";

    /// <summary>
    /// The execute bits are kept apart so Executable can be built as Plain plus these; Plain is
    /// 0644 and Executable is 0755.
    /// </summary>
    private const UnixFileMode ExecuteBits = UnixFileMode.OtherExecute | UnixFileMode.GroupExecute | UnixFileMode.UserExecute;
    private const UnixFileMode Plain = UnixFileMode.OtherRead | UnixFileMode.GroupRead | UnixFileMode.UserWrite | UnixFileMode.UserRead;
    private const UnixFileMode Executable = ExecuteBits | Plain;

    /// <summary>
    /// The files that must be present and runnable before anything is activated.
    /// Each is run with its version argument and must report the version being
    /// installed.
    /// </summary>
    public static readonly (string Relative, string[] Args)[] Executables =
    [
        ("pdmd", ["--version"]),
        ("alvavan", ["version"]),
        ("alvavan-native-host", ["--version"]),
        ("ui/alvavan-ui", ["--version"]),
    ];

    /// <summary>
    /// Keeps the same order as Executables, so the presence checks and the self-test runs visit the
    /// files in one sequence.
    /// </summary>
    public static IEnumerable<string> RequiredExecutables { get { foreach (var e in Executables) yield return e.Relative; } }

    /// <summary>
    /// Bounds each self-test run; a binary that hangs on its version probe fails the stage rather
    /// than blocking the install.
    /// </summary>
    public static readonly TimeSpan SelfCheckTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Used for every daemon stop, so a full apply that hits a rollback can wait up to several
    /// times this long.
    /// </summary>
    public static readonly TimeSpan DaemonStopTimeout = TimeSpan.FromSeconds(20);
    /// <summary>Staging folders older than this are abandoned and removed.</summary>
    public static readonly TimeSpan StaleStagingAge = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Held at 1 only inside Apply, and changed by Interlocked or Volatile so Prune on another
    /// thread sees it without a lock.
    /// </summary>
    private static int _installInProgress;

    /// <summary>Whether an install or switch is running. While it is, pruning
    /// removes nothing. Process-wide, because only one install may run at a
    /// time.</summary>
    public static bool InstallInProgress =>
        Volatile.Read(ref _installInProgress) != 0;
    /// <summary>
    /// Init-only, so a caller may lengthen it; StagingSweepDelay assumes the default of 60 seconds.
    /// </summary>
    public TimeSpan ReadyTimeout { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Backstop on a rollback's lock reacquire, measured from where that phase
    /// starts.
    /// </summary>
    public static readonly TimeSpan ReacquireTimeout = TimeSpan.FromSeconds(5);

    /// <summary>The exception type behind the last Io result, so a support
    /// report can say why. Type name only, never the message: that can name a
    /// path in a home folder.</summary>
    public string? LastExceptionType { get; private set; }

    /// <summary>
    /// Every process, signal, rename and lock action goes through this, so tests can substitute it.
    /// </summary>
    private readonly ILinuxUpdateOs _os;
    private readonly ILinuxInstallFs _fs;

    /// <summary>
    /// The defaults call into libc and /proc, so the constructor is marked Linux-only.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public LinuxUpdateApplier(ILinuxUpdateOs? os = null, ILinuxInstallFs? fs = null)
    {
        // A null argument means the real implementation, not an error.
        _os = os ?? new RealLinuxUpdateOs();
        _fs = fs ?? RealLinuxInstallFs.Instance;
    }

    /// <summary>The file the new UI writes once it is ready.</summary>
    public static string ReadyMarker(string runtimeDir, string version) =>
        $"{runtimeDir.TrimEnd('/')}/alvavan-ui-ready-{version}";

    /// <summary>
    /// Checks the hash and unpacks the update into a staging folder of its
    /// own, without switching anything. The caller still has to call
    /// <see cref="Activate"/> to actually run it.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public LinuxUpdateError Stage(LinuxInstall install, string packagePath, string expectedSha256, string version)
    {
        // Checked first because the version becomes part of folder and marker paths; a bad name
        // must never reach them.
        if (!LinuxInstallLayout.IsVersionName(version)) return LinuxUpdateError.BadVersion;
        // Nothing to stage into: this version is what the links point at.
        if (version == install.ActiveVersion) return LinuxUpdateError.AlreadyActive;

        // Opened once and kept open, so the bytes that are hashed are the same bytes that get
        // extracted.
        FileStream stream;
        // An unreadable package is reported as a hash mismatch, since nothing about it could be
        // verified.
        try { stream = File.OpenRead(packagePath); }
        catch { return LinuxUpdateError.HashMismatch; }

        using (stream)
        {
            // A wrong hash returns before any folder is created, so a rejected package leaves no
            // trace on disk.
            if (!HashMatches(stream, expectedSha256))
                return LinuxUpdateError.HashMismatch;
            // Hashing read the stream to the end; it is rewound so extraction starts from the
            // first byte.
            stream.Position = 0;

            // Clear anything an interrupted stage left behind before claiming
            // space for this one.
            SweepStaging(install, olderThan: null);

            // The random suffix keeps two stages of the same version apart, e.g.
            // versions/.staging-1.2.3-a1b2c3d4.
            var staging = install.VersionsDir + "/" + StagingPrefix + version + "-" + Guid.NewGuid().ToString("N")[..8];
            try
            {
                // The staging folder sits inside versions/, so the final rename stays on one
                // filesystem and stays atomic.
                Directory.CreateDirectory(staging);
                var err = ExtractPackage(stream, staging);
                // The self-check runs only when extraction succeeded, so it never runs against a
                // partial tree.
                if (err == LinuxUpdateError.None) err = CheckStaged(staging, version);
                if (err != LinuxUpdateError.None)
                {
                    TryDeleteTree(staging);
                    return err;
                }

                var destination = install.VersionDir(version);
                // An existing folder here is never current, since Stage refuses the active
                // version; it is cleared so the rename can land.
                if (Directory.Exists(destination)) TryDeleteTree(destination);                  // a half-deleted remnant
                // A rename onto a non-empty folder fails, so this depends on the delete above
                // having finished.
                if (!_os.Rename(staging, destination))
                {
                    TryDeleteTree(staging);
                    return LinuxUpdateError.Io;
                }
                return LinuxUpdateError.None;
            }
            catch (Exception ex)
            {
                // Only the type name is kept, because the message may contain a home folder path.
                LastExceptionType = ex.GetType().Name;
                TryDeleteTree(staging);
                return LinuxUpdateError.Io;
            }
        }
    }

    /// <summary>
    /// An empty or blank expected hash never matches, so a package with no hash on record is never
    /// staged.
    /// </summary>
    private static bool HashMatches(Stream stream, string expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256)) return false;
        try
        {
            // Convert.ToHexString gives uppercase, so the comparison below ignores case.
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            return string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Unpacks the update, which is a .tar.gz of the whole versioned folder,
    /// so executable bits and the ui/ layout survive.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public static LinuxUpdateError ExtractPackage(string packagePath, string dest)
    {
        // Any failure to open or read the file is reported as Io, never thrown to the caller.
        try { using var stream = File.OpenRead(packagePath); return ExtractPackage(stream, dest); }
        catch { return LinuxUpdateError.Io; }
    }

    /// <summary>
    /// Unpacks a gzip-compressed tar into <paramref name="dest"/>. Only folders and regular files
    /// are taken; a link, device or any other entry, a name that could leave the folder, a
    /// name seen twice, or more than MaxEntries entries, MaxEntryBytes in one file or
    /// MaxTotalBytes in all rejects the package (Io), and the caller removes what was written.
    /// A file keeps its execute bits (as 0755, else 0644). The stream is left open.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public static LinuxUpdateError ExtractPackage(Stream package, string dest)
    {
        try
        {
            using var gzip = new GZipStream(package, CompressionMode.Decompress, leaveOpen: true);
            using var tar = new TarReader(gzip);
            var entries = 0;
            long total = 0;
            while (tar.GetNextEntry() is { } entry)
            {
                if (++entries > MaxEntries) return LinuxUpdateError.Io;
                var name = SafeRelativeName(entry.Name);
                if (name is null) return LinuxUpdateError.Io;
                var path = dest.TrimEnd('/') + "/" + name;
                if (entry.EntryType == TarEntryType.Directory)
                {
                    Directory.CreateDirectory(path);
                    continue;
                }
                if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile or TarEntryType.ContiguousFile))
                    return LinuxUpdateError.Io;
                total += entry.Length;
                if (entry.Length > MaxEntryBytes || total > MaxTotalBytes) return LinuxUpdateError.Io;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // CreateNew: a second entry of the same name fails instead of replacing the first.
                using var file = new FileStream(path, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    UnixCreateMode = (entry.Mode & ExecuteBits) != 0 ? Executable : Plain,
                });
                entry.DataStream?.CopyTo(file);
            }
            return LinuxUpdateError.None;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or FormatException)
        {
            return LinuxUpdateError.Io;
        }
    }

    /// <summary>
    /// The e_machine field of an ELF file (62 for x86-64, 183 for AArch64), read in the byte
    /// order the file declares; null when the file is not ELF or cannot be read.
    /// </summary>
    public static ushort? ElfMachine(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            Span<byte> header = stackalloc byte[20];
            if (file.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length) return null;
            if (header[0] != 0x7F || header[1] != (byte)'E' || header[2] != (byte)'L' || header[3] != (byte)'F') return null;
            // EI_DATA: 1 little-endian, 2 big-endian.
            return header[5] switch
            {
                1 => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header[18..]),
                2 => System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(header[18..]),
                _ => null,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The entry name as a relative path that stays inside the folder, or null
    /// if it is absolute, empty, or could escape.
    /// </summary>
    public static string? SafeRelativeName(string? name)
    {
        // Null, empty and absolute names are rejected before any trimming.
        if (string.IsNullOrEmpty(name) || name.StartsWith('/')) return null;
        // Only one leading "./" is removed; a second one leaves an empty or "." part and is
        // rejected below.
        var trimmed = name.StartsWith("./", StringComparison.Ordinal) ? name[2..] : name;
        // Folder entries end in "/"; trimmed so "bin/" and "bin" give the same result.
        trimmed = trimmed.TrimEnd('/');
        // A name of "/" or "./" alone becomes empty here and is rejected.
        if (trimmed.Length == 0) return null;
        // Every part is checked, so "a/../b" is rejected even though it would stay inside the
        // folder.
        foreach (var part in trimmed.Split('/'))
        {
            if (part.Length == 0 || part == "." || part == "..") return null;   // no traversal
            if (part.Any(ch => ch == '\\' || char.IsControl(ch))) return null;  // no backslashes or control bytes
        }
        return trimmed;
    }

    /// <summary>
    /// Proves a staged version is complete and runnable before anything is
    /// activated over it: every executable present, not a link, built for this
    /// machine's architecture, and each of them reports the version being
    /// installed.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private LinuxUpdateError CheckStaged(string staging, string version)
    {
        // Read once for the whole loop; null switches off the architecture check for every file.
        var want = ExpectedElfMachine();
        foreach (var rel in RequiredExecutables)
        {
            var path = staging + "/" + rel;
            // Made executable explicitly, because the package may carry no
            // execute bit.
            if (!File.Exists(path) || new FileInfo(path).LinkTarget is not null) return LinuxUpdateError.MissingFile;
            // Compared before the mode change, so a binary built for another machine is never made
            // executable.
            if (want is not null && ElfMachine(path) != want) return LinuxUpdateError.WrongArchitecture;
            // Set before the self-test, which needs to run these files.
            File.SetUnixFileMode(path, Executable);
        }

        // Starts only after every file has passed the checks above, so nothing runs while the set
        // is incomplete.
        foreach (var (rel, args) in Executables)
        {
            // Runs from the staging path, so the links and the live install are not involved.
            var (started, exit, stdout) = _os.Run(staging + "/" + rel, args, SelfCheckTimeout);
            // alvavan prints a labelled line; every other binary prints its bare version as the first
            // line.
            var reported = rel == "alvavan" ? ReportedCliVersion(stdout) : FirstLine(stdout);
            // A process that failed to start, timed out, exited non-zero, or reported any other
            // version fails the stage.
            if (!started || exit != 0 || reported != version) return LinuxUpdateError.SelfCheckFailed;
        }
        return LinuxUpdateError.None;
    }

    /// <summary>
    /// The version alvavan reports of itself on a first line of the form
    /// "ALVAVAN version: X". Null if the first line is not such a report.
    /// </summary>
    public static string? ReportedCliVersion(string? stdout)
    {
        // Only the first line is looked at; later output cannot supply the version.
        var line = FirstLine(stdout);
        const string label = "ALVAVAN version: ";
        if (line is null || !line.StartsWith(label, StringComparison.Ordinal)) return null;
        // "ALVAVAN version: 1.2.3" gives "1.2.3".
        return line[label.Length..].Trim();
    }

    /// <summary>
    /// Blank text, or a blank first line, gives null, which never equals a version.
    /// </summary>
    private static string? FirstLine(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Trimming also drops a trailing '\r', so output with CRLF line endings compares the same.
        var line = text.Split('\n')[0].Trim();
        return line.Length == 0 ? null : line;
    }

    /// <summary>
    /// The e_machine the staged binaries must carry, null where this platform
    /// has no check to run. Any other architecture is skipped rather than
    /// failed.
    /// </summary>
    public static ushort? ExpectedElfMachine() =>
        RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => 62,     // EM_X86_64   -> alvavan-linux-x64
            Architecture.Arm64 => 183,  // EM_AARCH64  -> alvavan-linux-arm64
            _ => null,
        };

    /// <summary>
    /// Returns false without touching any link when the version folder does not exist.
    /// </summary>
    public bool Activate(LinuxInstall install, string version)
    {
        // The version is checked before it is joined into a link target.
        if (!LinuxInstallLayout.IsVersionName(version) || !Directory.Exists(install.VersionDir(version)))
            return false;

        // Read before the switch, since afterwards current already names the new version.
        var oldCurrent = LinuxInstallLayout.LinkedVersion(install.Root, "current", _fs);
        // If the first swap fails, no link has changed.
        if (!ReplaceLink(install.Root, install.CurrentLink, version)) return false;

        // previous is the version being left, so a one step revert is one click.
        // If it can't be recorded the switch fails outright rather than leaving
        // two identical links.
        if (oldCurrent is not null && oldCurrent != version && !ReplaceLink(install.Root, install.PreviousLink, oldCurrent))
        {
            // Puts current back so both links match their state before this call; the result is
            // not checked.
            ReplaceLink(install.Root, install.CurrentLink, oldCurrent);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Puts both links back, so they describe what is actually installed and
    /// running again.
    /// </summary>
    private bool RollBack(LinuxInstall install, string current, string? previous)
    {
        // previous is restored even when current could not be, and only the current result is
        // returned.
        var restored = ReplaceLink(install.Root, install.CurrentLink, current);
        if (previous is not null) ReplaceLink(install.Root, install.PreviousLink, previous);
        else
        {
            // previous did not exist before this install, so the switch must not
            // leave a link behind. Best effort: a leftover previous is harmless.
            try { if (new FileInfo(install.PreviousLink).LinkTarget is not null) File.Delete(install.PreviousLink); }
            catch { /* ignored */ }
        }
        return restored;
    }

    /// <summary>
    /// Returns false without throwing; any temporary link left by a failed rename is removed.
    /// </summary>
    private bool ReplaceLink(string root, string link, string version)
    {
        // Built in the install root, not inside versions/, so no read of current
        // or previous can ever see it. Renamed over the link in one step, which
        // is what makes the switch atomic.
        var temp = root + "/." + Path.GetFileName(link) + "-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            // The relative target resolves against the link's own folder, so the install still
            // works after it is moved.
            _os.CreateSymlink(temp, "versions/" + version);
            // rename(2) replaces an existing link in one step, so readers see either the old
            // target or the new one.
            if (_os.Rename(temp, link)) return true;
        }
        catch { /* ignored */ }
        // Runs only on failure, so a failed switch leaves no hidden link in the root.
        try { File.Delete(temp); } catch { /* ignored */ }
        return false;
    }

    /// <summary>How a daemon stop ended.</summary>
    public enum DaemonStop { NotRunning, Stopped, Refused, TimedOut }

    /// <summary>How many times to try reading the pid before concluding there is
    /// none. The file is truncated before the pid is written, so a read can land
    /// in that window.</summary>
    public const int PidReadAttempts = 10;

    /// <summary>
    /// Stops the running daemon with SIGTERM and waits for its lock to be
    /// released or the process to exit. A daemon whose binary lies under
    /// <paramref name="keepExePrefix"/> is left running.
    /// </summary>
    public DaemonStop StopDaemon(string runtimeDir, TimeSpan timeout, string? keepExePrefix = null)
    {
        // The lock is checked for being held, not merely present: a stale file with no holder
        // means no daemon.
        var lockPath = runtimeDir.TrimEnd('/') + "/" + DaemonLockName;
        if (!File.Exists(lockPath) || !_os.IsLockHeld(lockPath)) return DaemonStop.NotRunning;

        // The daemon truncates its lock file and then writes the pid, so a read
        // can land in that empty window. Retried briefly rather than treated as
        // "no daemon".
        var pid = 0;
        for (var attempt = 0; attempt < PidReadAttempts; attempt++)
        {
            // Pids 0 and 1 are never taken as valid, so a bad read can never signal init or the
            // whole process group.
            if (int.TryParse(_os.ReadUnlocked(lockPath)?.Trim(), out pid) && pid > 1) break;
            pid = 0;
            _os.Sleep(TimeSpan.FromMilliseconds(50));
        }
        // A held lock with no readable pid is treated as not safe to signal.
        if (pid <= 1) return DaemonStop.Refused;                                    // a live lock, and not ours to kill

        // The pid in the file may have been reused by now, so the process must
        // still be the daemon before it is signalled.
        if (_os.ProcessName(pid) != "pdmd") return DaemonStop.Refused;          // gone since the pid was read
        // The trailing "/" keeps "versions/1.2" from also matching a binary under
        // "versions/1.2.3".
        if (keepExePrefix is not null
            && (_os.ProcessExe(pid) ?? "").StartsWith(keepExePrefix.TrimEnd('/') + "/", StringComparison.Ordinal))
            return DaemonStop.NotRunning;                                       // the daemon to keep; nothing to stop
        // A signal that cannot be delivered, for example for lack of permission, counts as
        // refused.
        if (!_os.Terminate(pid)) return DaemonStop.Refused;

        // Either a released lock or an exited process counts as stopped, whichever comes first.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            // The lock is released as the daemon exits, so this often returns before the process
            // is reaped.
            if (!_os.IsLockHeld(lockPath) || !_os.IsRunning(pid)) return DaemonStop.Stopped;
            _os.Sleep(TimeSpan.FromMilliseconds(100));
        }

        // The last poll falls short of the timeout, so give the holder one
        // final check before reporting it as stuck.
        return !_os.IsLockHeld(lockPath) || !_os.IsRunning(pid)
            ? DaemonStop.Stopped
            : DaemonStop.TimedOut;
    }

    /// <summary>
    /// Starts the new UI through the current link and returns its pid, or null
    /// if it could not be started.
    /// </summary>
    public int? LaunchNewUi(LinuxInstall install) =>
        _os.StartDetached(install.CurrentLink + "/ui/alvavan-ui", []);

    /// <summary>
    /// True once the new UI has written its ready marker. Gives up early if the
    /// process is gone and nothing holds the UI lock.
    /// </summary>
    public bool WaitForReady(string marker, int pid, string? uiLockPath = null)
    {
        // The deadline is fixed once, so the total wait never exceeds ReadyTimeout.
        var deadline = DateTime.UtcNow + ReadyTimeout;
        while (true)
        {
            // The marker is checked first on each pass, so a UI that wrote it and then quit still
            // counts as ready.
            if (File.Exists(marker)) return true;

            // A UI that is gone while the UI lock is still held is not concluded
            // from: the wait carries on until the marker or the deadline.
            if (!_os.IsRunning(pid) && (uiLockPath is null || !File.Exists(uiLockPath) || !_os.IsLockHeld(uiLockPath)))
                return File.Exists(marker);
            // The deadline is checked after the liveness test, so a UI that has died is noticed
            // before the timeout expires.
            if (DateTime.UtcNow >= deadline) return false;
            _os.Sleep(TimeSpan.FromMilliseconds(200));
        }
    }

    /// <summary>
    /// Installs a version and switches the running install to it. In order:
    /// 1. stage and verify (nothing live is touched),
    /// 2. switch the links,
    /// 3. stop the daemon,
    /// 4. release the UI lock and launch the new UI, then wait for it to be ready.
    /// If any step from 3 on fails, the links are rolled back and the lock is
    /// taken back. Only one install runs at a time.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public LinuxUpdateError Apply(
        LinuxInstall install, string packagePath, string expectedSha256, string version,
        string runtimeDir, Action<bool> stopAutoStart, ILinuxUiHandover? handover = null,
        string? uiLockPath = null)
    {
        // Claimed before anything is staged, so a second apply and a prune can
        // never run against the same folders at once.
        if (Interlocked.CompareExchange(ref _installInProgress, 1, 0) != 0)
            return LinuxUpdateError.Busy;
        // Cleared in finally, so a throw from the apply can never leave pruning switched off.
        try { return ApplyExclusive(install, packagePath, expectedSha256, version, runtimeDir, stopAutoStart, handover, uiLockPath); }
        finally { Volatile.Write(ref _installInProgress, 0); }
    }

    /// <summary>
    /// Runs only while the install flag is held.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private LinuxUpdateError ApplyExclusive(
        LinuxInstall install, string packagePath, string expectedSha256, string version,
        string runtimeDir, Action<bool> stopAutoStart, ILinuxUiHandover? handover, string? uiLockPath)
    {
        // A stage failure returns before anything is stopped, so the running install is untouched.
        var staged = Stage(install, packagePath, expectedSha256, version);
        if (staged != LinuxUpdateError.None) return staged;

        // Both old link targets are recorded before the switch, for any rollback.
        var oldCurrent = install.ActiveVersion;
        var oldPrevious = LinuxInstallLayout.LinkedVersion(install.Root, "previous", _fs);
        // Set through markReleased before the lock is released, so the catch below knows to take
        // the lock back.
        var released = false;

        try
        {
            return SwitchAndHandOver(install, version, runtimeDir, stopAutoStart, handover,
                uiLockPath, oldCurrent, oldPrevious, markReleased: () => released = true);
        }
        catch (Exception ex)
        {
            // Type name only, never the message, which can name a path in a
            // home folder. The rollback has its own catch so a failure there
            // cannot skip the reacquire below.
            LastExceptionType = ex.GetType().Name;
            try
            {
                RollBack(install, oldCurrent, oldPrevious);
                // Keeps a daemon running from the old version and stops any other.
                StopDaemon(runtimeDir, DaemonStopTimeout, keepExePrefix: install.VersionDir(oldCurrent));
            }
            catch (Exception) { /* ignored */ }
            // Reacquire is attempted only if the lock was actually released.
            if (released) ReacquireAfter(handover, newUiPid: null);
            // Auto-start is turned back on in every failure path.
            stopAutoStart(false);
            return LinuxUpdateError.Io;
        }
    }

    /// <summary>
    /// Every early return after Activate rolls the links back and turns auto-start back on.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private LinuxUpdateError SwitchAndHandOver(
        LinuxInstall install, string version, string runtimeDir, Action<bool> stopAutoStart,
        ILinuxUiHandover? handover, string? uiLockPath, string? oldCurrent, string? oldPrevious,
        Action markReleased)
    {
        // Both folders are computed once, for the keep rules of the daemon stops below.
        var oldPath = install.VersionDir(oldCurrent);
        var newPath = install.VersionDir(version);

        // Disable restart before stopping the daemon, or it would come back
        // during the activation below.
        stopAutoStart(true);

        // A failed activation changes no link, so only auto-start needs to be restored.
        if (!Activate(install, version))
        {
            stopAutoStart(false);
            return LinuxUpdateError.ActivateFailed;
        }

        // Stop the old daemon before the new UI is started, or two daemons
        // race for one lock. A second pass keeps a daemon that already runs
        // from the new version.
        var stop = StopDaemon(runtimeDir, DaemonStopTimeout);
        // The first pass stops whatever is running; the second stops anything that started
        // meanwhile, unless it runs from the new version.
        if (stop is DaemonStop.Stopped or DaemonStop.NotRunning)
            stop = StopDaemon(runtimeDir, DaemonStopTimeout, keepExePrefix: newPath);

        // A daemon that neither stopped nor could be identified: roll the links
        // back so they describe what is actually running.
        if (stop is not (DaemonStop.Stopped or DaemonStop.NotRunning))
        {
            RollBack(install, oldCurrent, oldPrevious);
            stopAutoStart(false);
            return LinuxUpdateError.DaemonStopFailed;
        }

        // A stale marker from a previous attempt must not pass the wait below.
        var marker = ReadyMarker(runtimeDir, version);
        // A delete that throws is treated as fatal, since a stale marker could make a failed
        // launch look ready.
        try { File.Delete(marker); } catch { RollBack(install, oldCurrent, oldPrevious); stopAutoStart(false); return LinuxUpdateError.Io; }

        // Release the lock this UI holds, or the new UI cannot take it. A
        // failure to release is as fatal as a failed launch.
        int? pid;
        // With no hand-over there is no lock to release, and the launch goes ahead directly.
        if (handover is not null)
        {
            // Marked before the call, so a throw inside it still reacquires.
            markReleased();
            // A false result may still have freed the lock, so the lock is taken back here as
            // well.
            if (!handover.Release())
            {
                RollBack(install, oldCurrent, oldPrevious);
                ReacquireAfter(handover, newUiPid: null);
                stopAutoStart(false);
                return LinuxUpdateError.Io;
            }
        }

        // Launched through the current link, which now points at the new version.
        pid = LaunchNewUi(install);
        // A launch failure skips the wait entirely.
        if (!pid.HasValue || !WaitForReady(marker, pid.Value, uiLockPath))
        {
            RollBack(install, oldCurrent, oldPrevious);
            // Stops any daemon the new install started; one running from the
            // old version is kept.
            StopDaemon(runtimeDir, DaemonStopTimeout, keepExePrefix: oldPath);
            // Kills the new UI first so it cannot keep holding the lock.
            ReacquireAfter(handover, pid);
            stopAutoStart(false);
            // A null pid means the launch itself failed; a real pid means the UI never became
            // ready.
            return pid.HasValue ? LinuxUpdateError.NewUiNotReady : LinuxUpdateError.LaunchFailed;
        }

        // Stop any daemon still running from outside the new version; one
        // started from the new version is kept.
        StopDaemon(runtimeDir, DaemonStopTimeout, keepExePrefix: newPath);
        // Success leaves auto-start off, so the new version is left to turn it back on.
        return LinuxUpdateError.None;
    }

    /// <summary>The ready wait plus a two-minute margin.</summary>
    public static TimeSpan StagingSweepDelay => TimeSpan.FromSeconds(60) + TimeSpan.FromMinutes(2);

    /// <summary>
    /// Re-establishes the single-instance lock after a rollback: kills the new
    /// UI if it is still running, waits for it to exit, then retries taking the
    /// lock back until the reacquire timeout.
    /// </summary>
    private void ReacquireAfter(ILinuxUiHandover? handover, int? newUiPid)
    {
        // SIGKILL, because the new UI may be hung and must not keep the lock.
        if (newUiPid is int pid && _os.IsRunning(pid)) _os.Kill(pid);

        // One deadline covers both the exit wait and the lock retries, so the whole reacquire
        // takes at most ReacquireTimeout.
        var deadline = DateTime.UtcNow + ReacquireTimeout;
        while (newUiPid is int p && _os.IsRunning(p) && DateTime.UtcNow < deadline)
            _os.Sleep(TimeSpan.FromMilliseconds(50));

        // Gives up quietly at the deadline; the caller is not told whether the lock came back.
        while (handover is not null && !handover.Reacquire() && DateTime.UtcNow < deadline)
            _os.Sleep(TimeSpan.FromMilliseconds(100));
    }

    /// <summary>
    /// Removes version folders nothing runs any more: not current, previous,
    /// or the running version. Then sweeps staging folders older than
    /// StaleStagingAge.
    /// </summary>
    public int Prune(LinuxInstall install)
    {
        // A folder must never be removed out from under a switch that is
        // running.
        if (InstallInProgress) return 0;

        // The running version is always kept, even when neither link points at it.
        var keep = new HashSet<string>(StringComparer.Ordinal) { install.RunningVersion };
        foreach (var link in new[] { "current", "previous" })
        {
            var v = LinuxInstallLayout.LinkedVersion(install.Root, link, _fs);
            if (v is not null) keep.Add(v);
        }

        // Without a current link the versions dir cannot be trusted to know which
        // folder is live, so nothing is removed.
        if (LinuxInstallLayout.LinkedVersion(install.Root, "current", _fs) is null)
            return 0;

        var removed = 0;
        try
        {
            foreach (var dir in Directory.GetDirectories(install.VersionsDir))
            {
                var name = Path.GetFileName(dir);
                if (!LinuxInstallLayout.IsVersionName(name) || keep.Contains(name)) continue;
                // Checked before deletion so a linked folder is never followed into another tree.
                if (new DirectoryInfo(dir).LinkTarget is not null) continue;                   // never follow or remove a link here
                // Re-checked per folder, so a switch that begins mid-sweep
                // stops it before the next removal.
                if (InstallInProgress) break;
                // A folder that fails to delete is not counted and is retried on the next prune.
                if (TryDeleteTree(dir)) removed++;
            }
        }
        catch { /* ignored */ }

        // Runs even when the version loop stopped early, because the age limit protects any stage
        // still in flight.
        SweepStaging(install, olderThan: StaleStagingAge);
        return removed;
    }

    /// <summary>
    /// Removes staging folders. A null <paramref name="olderThan"/> removes
    /// them regardless of age, which is right only immediately before
    /// extracting a new one.
    /// </summary>
    private static void SweepStaging(LinuxInstall install, TimeSpan? olderThan)
    {
        try
        {
            // The wildcard matches only the reserved prefix, so version folders are never touched
            // here.
            foreach (var dir in Directory.GetDirectories(install.VersionsDir, $"{StagingPrefix}*"))
            {
                var info = new DirectoryInfo(dir);
                if (info.LinkTarget is not null) continue;
                // A folder that is still being written stays under the age limit and is kept.
                if (olderThan is { } age && DateTime.UtcNow - info.LastWriteTimeUtc < age) continue;    // may be an install in flight
                TryDeleteTree(dir);
            }
        }
        catch { /* ignored */ }
    }

    /// <summary>
    /// A path that does not exist counts as deleted.
    /// </summary>
    private static bool TryDeleteTree(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); return true; }
        catch { return false; }
    }
}

/// <summary>Why a Linux update step stopped; None when it went through.</summary>
public enum LinuxUpdateError
{
    None,
    BadVersion,
    AlreadyActive,
    HashMismatch,
    Io,
    MissingFile,
    WrongArchitecture,
    SelfCheckFailed,
    Busy,
    ActivateFailed,
    DaemonStopFailed,
    NewUiNotReady,
    LaunchFailed,
}
