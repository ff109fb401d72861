using System.Text.RegularExpressions;

namespace Alvavan.UI.Services;

/// <summary>
/// Cleans a detail before it is written to the UI log. The log is one line per entry and travels
/// in bug reports, so it must not hold line breaks, a URL's path or query (they routinely carry
/// tokens and signatures) or a file-system path (user and file names).
/// </summary>
public static partial class LogSanitizer
{
    /// <summary>
    /// "fetch https://cdn.example/f.zip?sig=1 to /home/u/f.zip\nretry" becomes
    /// "fetch https://cdn.example to &lt;path&gt; retry". Plain words and key=value pairs pass as
    /// they are.
    /// </summary>
    public static string SanitizeMessage(string message)
    {
        var text = ControlChars().Replace(message, " ");
        // A URL keeps its scheme and host only.
        text = Url().Replace(text, m => m.Groups["origin"].Value);
        return PathToken().Replace(text, "<path>");
    }

    [GeneratedRegex(@"[\r\n\t\x00-\x1f]+")]
    private static partial Regex ControlChars();

    [GeneratedRegex(@"(?<origin>\b[a-zA-Z][a-zA-Z0-9+.-]*://[^\s/?#]*)[^\s]*")]
    private static partial Regex Url();

    // A token that starts a path: "/", "~/", "\\server", or a drive such as "C:\" or "C:/".
    [GeneratedRegex(@"(?<!\S)(?:~?/|\\\\|[A-Za-z]:[\\/])\S*")]
    private static partial Regex PathToken();
}
