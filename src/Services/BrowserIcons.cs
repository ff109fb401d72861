/*
 * Finds and caches one icon per browser. The resolve function maps a browser to an executable
 * path, and the extract function reads an icon from that path. By default resolving uses
 * BrowserLauncher.ResolveBrowser. Extraction uses WindowsShellIcon.ExtractFromFile on Windows and
 * yields null elsewhere. NullBrowserIconProvider returns null for every browser.
 */
using Avalonia.Media;

namespace Alvavan.UI.Services;

public sealed class BrowserIcons : IBrowserIconProvider
{
    private readonly Func<string, IImage?> _extract;
    private readonly Func<TargetBrowser, string?> _resolve;
    /// <summary>
    /// Null results are cached too, so a browser with no icon is not looked up again.
    /// </summary>
    private readonly Dictionary<TargetBrowser, IImage?> _cache = new();

    public BrowserIcons(Func<string, IImage?>? extract = null, Func<TargetBrowser, string?>? resolve = null)
    {
        this._extract = extract ?? (OperatingSystem.IsWindows() ? WindowsShellIcon.ExtractFromFile : (_ => null));
        this._resolve = resolve ?? BrowserLauncher.ResolveBrowser;
    }

    public IImage? For(TargetBrowser browser)
    {
        if (_cache.TryGetValue(browser, out var cached))
        {
            return cached;
        }
        IImage? icon = null;
        // An exception from resolve or extract leaves the icon null, and that null is cached like
        // any other result.
        try
        {
            var path = _resolve(browser);
            if (path != null)
            {
                icon = _extract(path);
            }
        }
        catch
        {
        }
        _cache[browser] = icon;
        return icon;
    }
}

public sealed class NullBrowserIconProvider : IBrowserIconProvider
{
    public IImage? For(TargetBrowser browser) => null;
}

/// <summary>A browser the UI can open a page in; Default is the desktop's own choice.</summary>
public enum TargetBrowser
{
    Default,
    Chrome,
    Edge,
    Firefox,
    Brave,
}

/// <summary>Supplies a browser's icon, or null when there is none.</summary>
public interface IBrowserIconProvider
{
    IImage? For(TargetBrowser browser);
}
