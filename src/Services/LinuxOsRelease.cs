namespace Alvavan.UI.Services;

/// <summary>
/// The Linux distribution's display name from /etc/os-release (falling back to
/// /usr/lib/os-release), e.g. "Ubuntu 24.04".
/// Pure: content in, name out.
/// </summary>
public static class LinuxOsRelease
{
    public static readonly string[] Paths = ["/etc/os-release", "/usr/lib/os-release"];

    /// <summary>
    /// PRETTY_NAME (trimmed, unquoted). When PRETTY_NAME is empty, NAME plus VERSION_ID
    /// is used instead. Null when neither is present. The name is bounded to 64 chars
    /// and control chars are replaced by spaces.
    /// </summary>
    public static string? PrettyName(string? content)
    {
        if (string.IsNullOrWhiteSpace(content)) return null;
        string? pretty = null, name = null, version = null;
        // Splitting on '\n' alone still handles CRLF files, because Trim below drops the trailing
        // '\r'.
        foreach (var raw in content.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var eq = line.IndexOf('=');
            // eq == 0 means an empty key, and -1 means no '='; both lines are skipped.
            if (eq <= 0) continue;
            var key = line[..eq];
            var value = Unquote(line[(eq + 1)..]);
            switch (key)
            {
                // A later assignment of the same key overwrites an earlier one, so the last
                // occurrence wins.
                case "PRETTY_NAME": pretty = value; break;
                case "NAME": name = value; break;
                case "VERSION_ID": version = value; break;
            }
        }
        if (!string.IsNullOrWhiteSpace(pretty)) return Clean(pretty);
        if (!string.IsNullOrWhiteSpace(name))
            return Clean(string.IsNullOrWhiteSpace(version) ? name : name + " " + version);
        return null;
    }

    public static string? Read(Func<string, string?>? readFile = null)
    {
        readFile ??= p =>
        {
            try { return File.Exists(p) ? File.ReadAllText(p) : null; }
            catch (Exception) { return null; }
        };
        foreach (var path in Paths)
        {
            var name = PrettyName(readFile(path));
            // The fallback file is read only when the first yields no name, including when it
            // exists but is empty.
            if (name != null) return name;
        }
        return null;
    }

    // POSIX unquoting with os-release's extra escape set \" \$ \` \\ (unknown escapes
    // kept as-is).
    private static string Unquote(string v)
    {
        v = v.Trim();
        if (v.Length >= 2 && ((v[0] == '"' && v[^1] == '"') || (v[0] == '\'' && v[^1] == '\'')))
            v = v[1..^1];
        // "\\\\" is replaced last, so an escaped backslash followed by a quote is not collapsed
        // twice.
        return v.Replace("\\\"", "\"").Replace("\\$", "$").Replace("\\`", "`").Replace("\\\\", "\\");
    }

    private static string Clean(string s)
    {
        var chars = s.Trim().ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            if (char.IsControl(chars[i])) chars[i] = ' ';
        var cleaned = new string(chars).Trim();
        // The name is cut to 64 characters after trimming, so the cut can leave a trailing space.
        return cleaned.Length > 64 ? cleaned[..64] : cleaned;
    }
}
