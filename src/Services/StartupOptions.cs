namespace Alvavan.UI.Services;

/// <summary>Parsed command-line options. Pure (no I/O, no Avalonia state) so
/// the tests drive it without starting the app.</summary>
public readonly record struct StartupOptions(
    bool Demo,
    bool Minimized,
    string? AddUrl,
    bool Capture,
    ulong? ProgressId = null,
    bool RepairBrowserIntegration = false,
    bool FirstRun = false,
    bool UnregisterBrowserIntegration = false,
    string? Language = null)
{
    public static StartupOptions Parse(string[]? args)
    {
        // Flags match case-insensitively anywhere in args, even a token meant as another option's
        // value.
        bool Flag(string flag) => args?.Contains(flag, StringComparer.OrdinalIgnoreCase) == true;
        ulong? progressId = null;
        var progressArg = ValueOf(args, "--progress");
        // Non-numeric or zero values leave ProgressId null, and negatives do not parse as ulong.
        if (progressArg is not null && ulong.TryParse(progressArg, out var progressParsed) && progressParsed > 0)
            progressId = progressParsed;
        return new StartupOptions(
            Flag("--demo"),
            Flag("--minimized"),
            ValueOf(args, "--add-url"),
            Flag("--capture"),
            progressId,
            Flag("--repair-browser-integration"),
            Flag("--first-run"),
            Flag("--unregister-browser-integration"),
            NormalizeLanguage(ValueOf(args, "--lang")));
    }

    /// <summary>Maps a --lang value to one of the UI's supported language
    /// codes (fa, en, ar, de, tr); null when the value names none of them.
    /// A region suffix after '-' is ignored.</summary>
    public static string? NormalizeLanguage(string? code)
    {
        // E.g. " EN-us " becomes "en".
        var c = code?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(c)) return null;
        var dash = c.IndexOf('-');
        // Only a dash after the first character splits, so "-en" maps to null. An underscore form
        // such as "en_US" is not split and also maps to null.
        if (dash > 0) c = c[..dash];
        return c switch
        {
            "fa" or "fas" or "per" or "persian" or "farsi" => "fa",
            "en" or "eng" or "english" => "en",
            "ar" or "ara" or "arabic" => "ar",
            "de" or "deu" or "ger" or "deutsch" or "german" => "de",
            "tr" or "tur" or "turkish" or "turkce" or "türkçe" => "tr",
            _ => null,
        };
    }

    /// <summary>The trimmed token after `flag`, or null when it is missing or
    /// blank. A next token that is another flag still counts as the value.</summary>
    private static string? ValueOf(string[]? args, string flag)
    {
        if (args == null) return null;
        // The loop stops one short of the end, so a flag as the last token has no value. The first
        // occurrence wins.
        for (var i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
            {
                var v = args[i + 1].Trim();
                return v.Length == 0 ? null : v;
            }
        return null;
    }
}
