using System.IO;
using System.Text.Json;

namespace Alvavan.UI.Services;

/// <summary>Where the <see cref="UiSettings"/> are kept between runs.</summary>
public interface IUiSettingsStore
{
    /// <summary>The stored settings, or the defaults when none are stored.</summary>
    UiSettings Load();

    void Save(UiSettings settings);
}

/// <summary>
/// Keeps the <see cref="UiSettings"/> as one JSON file, <c>%APPDATA%\alvavan\ui-settings.json</c>
/// (<c>~/.config/alvavan/ui-settings.json</c> on Linux), beside the UI log's folder.
/// </summary>
public sealed class UiSettingsStore : IUiSettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _path;

    public UiSettingsStore(string? path = null)
    {
        _path = path ?? DefaultPath();
    }

    public static string DefaultPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "alvavan", "ui-settings.json");

    /// <summary>True once settings have been saved on this machine: the first launch seeds the
    /// language only while this is false.</summary>
    public bool HasStoredSettings => File.Exists(_path);

    /// <summary>A missing, unreadable or corrupt file gives the defaults; a field the file lacks
    /// keeps its default.</summary>
    public UiSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(_path), Options) ?? UiSettings.Default;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return UiSettings.Default;
        }
    }

    public void Save(UiSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(settings, Options));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A settings write must not take down the action that changed a setting; the
            // change stays in memory for this run.
        }
    }
}
