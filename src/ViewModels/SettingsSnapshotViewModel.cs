/*
 * Holds a bindable snapshot of application settings for the UI. Every property setter goes through
 * the base class's Set. SpeedLimitBytes also raises change notifications for SpeedLimitStr and
 * HasSpeedLimit when Set returns true, because those two are computed and have no fields of their
 * own. Apply(AppSettingsDto) copies a full settings DTO through the public setters, so each
 * changed value notifies bindings. Apply(SpeedLimitDto) updates only the speed limit. The save
 * directory is normalized by StripExtendedPrefix before it is stored.
 */
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

public sealed class SettingsSnapshotViewModel : ViewModelBase
{
    private string _defaultSaveDir = "";
    private uint _maxConcurrentDownloads;
    private bool _queueSuspended;
    private ulong _speedLimitBytes;
    /// <summary>
    /// The defaults of true and 3 retries hold only until the first Apply call overwrites them.
    /// </summary>
    private bool _defaultAutoRetryEnabled = true;
    private long _defaultMaxRetries = 3;
    private uint _maxConnectionsPerDownload;
    private string _captureFileTypes = "";
    private string _captureSiteExclusions = "";
    private string _captureBrowsers = "";
    private bool _domesticRoutingEnabled;
    private string _categoryFoldersMode = "";
    private bool _smartCategoriesAvailable;

    public string DefaultSaveDir
    {
        get => _defaultSaveDir;
        // The path is stripped before Set compares it, so a prefixed path equal to the stored
        // plain path raises no change.
        set => Set(ref _defaultSaveDir, StripExtendedPrefix(value));
    }

    // The UI shows plain paths in dialogs and textboxes, so never let the
    // extended-length prefix of an NT path (\\?\, or \\?\UNC\ for a share) leak
    // to the screen.
    internal static string StripExtendedPrefix(string path)
    {
        // A null path becomes an empty string, and an empty path is returned unchanged.
        if (string.IsNullOrEmpty(path))
        {
            return path ?? "";
        }

        // The UNC check must run before the plain prefix check, since "\\?\UNC\" also starts with
        // "\\?\" and would otherwise become "UNC\srv\share".
        if (path.StartsWith(@"\\?\UNC\", System.StringComparison.Ordinal))
        {
            return @"\\" + path[8..];   // "\\?\UNC\srv\share" -> "\\srv\share"
        }

        if (path.StartsWith(@"\\?\", System.StringComparison.Ordinal))
        {
            return path[4..];           // "\\?\C:\dir" -> "C:\dir"
        }

        return path;
    }

    public uint MaxConcurrentDownloads
    {
        get => _maxConcurrentDownloads;
        set => Set(ref _maxConcurrentDownloads, value);
    }

    public bool QueueSuspended
    {
        get => _queueSuspended;
        set => Set(ref _queueSuspended, value);
    }

    public ulong SpeedLimitBytes
    {
        get => _speedLimitBytes;
        set
        {
            // The derived properties are raised only on a real change, which avoids redundant
            // notifications.
            if (Set(ref _speedLimitBytes, value))
            {
                Raise(nameof(SpeedLimitStr));
                Raise(nameof(HasSpeedLimit));
            }
        }
    }

    public bool HasSpeedLimit => SpeedLimitBytes != 0;

    /// <summary>
    /// Zero means no limit and is shown as the infinity sign, while any other value is formatted as
    /// a speed.
    /// </summary>
    public string SpeedLimitStr => SpeedLimitBytes == 0
        ? "\u221E"
        : UiCulture.Digits(Formatting.Speed(SpeedLimitBytes));

    public bool DefaultAutoRetryEnabled
    {
        get => _defaultAutoRetryEnabled;
        set => Set(ref _defaultAutoRetryEnabled, value);
    }

    public long DefaultMaxRetries
    {
        get => _defaultMaxRetries;
        set => Set(ref _defaultMaxRetries, value);
    }

    public uint MaxConnectionsPerDownload
    {
        get => _maxConnectionsPerDownload;
        set => Set(ref _maxConnectionsPerDownload, value);
    }

    public string CaptureFileTypes
    {
        get => _captureFileTypes;
        set => Set(ref _captureFileTypes, value);
    }

    public string CaptureSiteExclusions
    {
        get => _captureSiteExclusions;
        set => Set(ref _captureSiteExclusions, value);
    }

    public string CaptureBrowsers
    {
        get => _captureBrowsers;
        set => Set(ref _captureBrowsers, value);
    }

    public bool DomesticRoutingEnabled
    {
        get => _domesticRoutingEnabled;
        set => Set(ref _domesticRoutingEnabled, value);
    }

    public string CategoryFoldersMode
    {
        get => _categoryFoldersMode;
        set => Set(ref _categoryFoldersMode, value);
    }

    public bool SmartCategoriesAvailable
    {
        get => _smartCategoriesAvailable;
        set => Set(ref _smartCategoriesAvailable, value);
    }

    public void Apply(AppSettingsDto dto)
    {
        DefaultSaveDir = dto.DefaultSaveDir;
        // A null mode becomes an empty string. A null save directory is handled by
        // StripExtendedPrefix instead.
        CategoryFoldersMode = dto.CategoryFoldersMode ?? "";
        SmartCategoriesAvailable = dto.SmartCategoriesAvailable;
        MaxConcurrentDownloads = dto.MaxConcurrentDownloads;
        QueueSuspended = dto.QueueSuspended;
        // Assigning through the property, rather than the field, makes the speed display and limit
        // flag refresh too.
        SpeedLimitBytes = dto.SpeedLimitBytes;
        DefaultAutoRetryEnabled = dto.DefaultAutoRetryEnabled;
        DefaultMaxRetries = dto.DefaultMaxRetries;
        MaxConnectionsPerDownload = dto.MaxConnectionsPerDownload;
        CaptureFileTypes = dto.CaptureFileTypes;
        CaptureSiteExclusions = dto.CaptureSiteExclusions;
        CaptureBrowsers = dto.CaptureBrowsers;
        DomesticRoutingEnabled = dto.DomesticRoutingEnabled;
    }

    public void Apply(SpeedLimitDto dto)
    {
        // Uses the same setter, so the speed text and flag update as they do after a full Apply.
        SpeedLimitBytes = dto.BytesPerSecond;
    }
}
