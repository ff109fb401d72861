namespace Alvavan.UI.ViewModels;

/// <summary>The settings dialog's category rail: the values <c>SettingsCategory</c> is compared against.</summary>
public static class SettingsCategories
{
    public const string General = "general";
    public const string Download = "download";
    public const string Connection = "connection";
    public const string Notify = "notify";
    public const string Proxy = "proxy";
    public const string Browser = "browser";
    public const string FileTypes = "filetypes";
}

/// <summary>The proxy modes the settings dialog edits, as the daemon names them.</summary>
public static class ProxyModes
{
    /// <summary>The daemon's default and the fallback for anything unrecognised.</summary>
    public const string System = "system";
    public const string Direct = "direct";
    public const string Manual = "manual";
}

/// <summary>The save-folder tabs: the general folder and the per-category ones.</summary>
public static class SaveCategories
{
    public const string General = "general";
    public const string Compressed = "compressed";
    public const string Documents = "documents";
    public const string Music = "music";
    public const string Pictures = "pictures";
    public const string Programs = "programs";
    public const string Video = "video";
}
