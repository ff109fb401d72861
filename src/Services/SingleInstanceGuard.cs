using System.IO;

namespace Alvavan.UI.Services;

/// <summary>Single-instance guard: a named mutex on Windows; elsewhere an
/// exclusive lock file (by default `{name}.lock` under
/// LocalEndpoints.RuntimeDir). An abandoned mutex counts as acquired. On
/// contention the caller is the second instance.</summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private readonly string _name;
    private readonly string? _lockPath;
    private Mutex? _mutex;
    private FileStream? _lockFile;
    private bool _owns;

    /// <summary>The UI's own guard name: the mutex name, and the lock file's stem.</summary>
    public const string UiName = "alvavan-ui";

    public SingleInstanceGuard(string name = UiName, string? lockPath = null)
    {
        _name = name;
        _lockPath = lockPath;
    }

    /// <summary>
    /// True when this process owns the guard afterwards; false when another
    /// process holds it.
    /// </summary>
    public bool TryAcquire()
    {
        if (!OperatingSystem.IsWindows())
            return TryAcquireFileLock();
        try
        {
            // initiallyOwned grants ownership only when this call creates the mutex. createdNew
            // false means another process made it.
            _mutex = new Mutex(initiallyOwned: true, name: _name, out var createdNew);
            if (!createdNew)
            {
                // The mutex already existed: another instance owns the singleton.
                _mutex.Dispose();
                // Cleared so Dispose never tries to release a mutex this process does not own.
                _mutex = null;
                return false;
            }
            _owns = true;
            return true;
        }
        catch (AbandonedMutexException)
        {
            // The prior owner died without releasing; the mutex is ours now.
            _owns = true;
            // The constructor threw, so _mutex stays null and Dispose has nothing to release.
            return true;
        }
    }

    /// <summary>
    /// True when the lock file could not be created or opened; the instance
    /// then goes on without the file lock.
    /// </summary>
    public bool LockUnavailable { get; private set; }

    private bool TryAcquireFileLock()
    {
        var path = _lockPath ?? Path.Combine(LocalEndpoints.RuntimeDir(), _name + ".lock");
        try
        {
            // FileShare.None makes the open itself the lock, and the stream is held until Dispose.
            // The file stays on disk afterwards.
            _lockFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
            _owns = true;
            return true;
        }
        // Contention: another instance holds the lock.
        catch (IOException e) when (IsLockContention(e))
        {
            // IOException subclasses such as FileNotFoundException fail IsLockContention and fall
            // to the unavailable branch below.
            return false;
        }
        // An unusable lock path is reported, not treated as ownership by another instance.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LockUnavailable = true;
            // Returns true so the app still starts. Callers read LockUnavailable to tell this
            // apart from real ownership.
            return true;
        }
    }

    /// <summary>Whether an IOException from opening the lock file means another
    /// process holds it: a sharing violation on Windows, EAGAIN (11 on Linux,
    /// 35 on macOS) elsewhere. Only a plain IOException qualifies.</summary>
    public static bool IsLockContention(IOException e)
        => e.GetType() == typeof(IOException)
           && e.HResult is unchecked((int)0x80070020) or 11 or 35;

    public void Dispose()
    {
        // Disposing the stream releases the file lock. Fields are nulled so a second Dispose does
        // nothing.
        if (_lockFile != null)
        {
            _lockFile.Dispose();
            _lockFile = null;
            _owns = false;
        }
        if (_mutex is null) return;
        try
        {
            // Only an owned mutex is released.
            if (_owns) _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // not owned by this thread
        }
        _mutex.Dispose();
        _mutex = null;
        _owns = false;
    }
}
