/*
 * Finds the install root and companion executables from the UI's base directory. A base directory
 * named "ui" in any case has its parent taken as the root. ResolveCompanionExe looks in the UI
 * directory first, then the parent of a "ui" directory. It then tries target/release and
 * target/debug under the UI directory and up to seven of its ancestors, returning the first path
 * the exists callback accepts, or null.
 */
namespace Alvavan.UI.Services;

public static class ApplicationLayout
{
    /// <summary>
    /// "tool" becomes "tool.exe" on Windows and stays "tool" elsewhere.
    /// </summary>
    public static string ExeName(string baseName) =>
        OperatingSystem.IsWindows() ? $"{baseName}.exe" : baseName;

    public static string AppRoot(string uiBaseDir)
    {
        // Trailing separators are trimmed so the last segment is the folder name. "/opt/app/ui/"
        // gives "ui" and root "/opt/app". With no parent, the input is returned.
        var trimmed = uiBaseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(Path.GetFileName(trimmed), "ui", StringComparison.OrdinalIgnoreCase)
            ? Directory.GetParent(trimmed)?.FullName ?? uiBaseDir
            : uiBaseDir;
    }

    public static string? ResolveCompanionExe(string uiBaseDir, string exeName, Func<string, bool> exists)
    {
        var sibling = Path.Combine(uiBaseDir, exeName);
        if (exists(sibling))
        {
            return sibling;
        }
        var trimmed = uiBaseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(Path.GetFileName(trimmed), "ui", StringComparison.OrdinalIgnoreCase))
        {
            var appRoot = Directory.GetParent(trimmed)?.FullName;
            if (appRoot != null)
            {
                var installed = Path.Combine(appRoot, exeName);
                if (exists(installed))
                {
                    return installed;
                }
            }
        }
        var dir = new DirectoryInfo(uiBaseDir);
        // At each level, release is checked before debug, and nearer directories win over farther
        // ones.
        for (int i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
        {
            foreach (var profile in new[] { "release", "debug" })
            {
                var dev = Path.Combine(dir.FullName, "target", profile, exeName);
                if (exists(dev))
                {
                    return dev;
                }
            }
        }
        return null;
    }
}
