using Avalonia.Media;

namespace Alvavan.UI.Services;

/// <summary>Where the download rows get their file-type icons. Until the platform hands in an
/// extractor (Windows does at startup) there are none.</summary>
public static class FileIcons
{
    public static FileIconService Current { get; set; } = new(_ => null);
}

/// <summary>
/// File-type icons by extension: the extractor is asked once per extension (".zip"; "" for a
/// name without one) and the answer, an icon or null, is kept.
/// </summary>
public sealed class FileIconService
{
    private readonly Func<string, IImage?> _extract;
    private readonly Dictionary<string, IImage?> _cache = new(StringComparer.OrdinalIgnoreCase);

    public FileIconService(Func<string, IImage?> extract) => _extract = extract;

    public IImage? GetIcon(string? filename)
    {
        if (string.IsNullOrWhiteSpace(filename)) return null;
        var ext = Path.GetExtension(filename);
        lock (_cache)
        {
            if (_cache.TryGetValue(ext, out var cached)) return cached;
        }
        IImage? icon = null;
        // A failed extraction is no icon, never an error in the row.
        try { icon = _extract(ext); }
        catch (Exception) { }
        lock (_cache) _cache[ext] = icon;
        return icon;
    }
}
