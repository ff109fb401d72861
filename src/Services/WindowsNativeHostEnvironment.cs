/*
 * Implements the self-heal environment over the current user's registry hive and a folder under
 * local application data. Every I/O exception becomes a null, false or silent no-op, so the
 * self-heal logic sees outcomes rather than exceptions. Manifest writes go through a temporary
 * file in the same folder that is then swapped into place.
 */
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;

namespace Alvavan.UI.Services;

/// <summary>HKCU + %LOCALAPPDATA% implementation of the native-messaging self-heal surface.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsNativeHostEnvironment : INativeHostEnvironment
{
    /// <summary>
    /// Resolved once when the instance is constructed.
    /// </summary>
    public string ManifestDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ALVAVAN",
        "native-host");

    public bool FileExists(string path) => File.Exists(path);

    public string? ReadFileText(string path)
    {
        try { return File.ReadAllText(path); }
        catch { return null; }
    }

    public bool WriteFileAtomic(string finalPath, string content)
    {
        string? tmp = null;
        try
        {
            var dir = Path.GetDirectoryName(finalPath)!;
            Directory.CreateDirectory(dir);
            // The temporary file sits in the target folder with a random suffix, so File.Replace
            // and File.Move stay on one volume and concurrent writers do not collide.
            tmp = Path.Combine(dir, "." + Path.GetFileName(finalPath) + ".tmp-" + Guid.NewGuid().ToString("N"));
            // Encoded as UTF-8 without a byte-order mark.
            var bytes = new UTF8Encoding(false).GetBytes(content);
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes, 0, bytes.Length);
                // Flushed to disk before the swap, so the swapped-in file already holds the full
                // content.
                fs.Flush(flushToDisk: true);
            }
            // File.Replace requires an existing destination, so File.Move is used when there is
            // none.
            if (File.Exists(finalPath))
                File.Replace(tmp, finalPath, null);
            else
                File.Move(tmp, finalPath);
            return true;
        }
        catch
        {
            // A failed swap leaves no stray temporary file behind.
            if (tmp != null) try { File.Delete(tmp); } catch { }
            return false;
        }
    }

    public void DeleteFile(string path)
    {
        try { File.Delete(path); } catch { }
    }

    public string? ReadRegistryDefault(string keyRoot, string subKey)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey($@"{keyRoot}\{subKey}");
            // A missing key and a non-string default value both return null.
            return k?.GetValue(null) as string;
        }
        catch { return null; }
    }

    public bool WriteRegistryDefault(string keyRoot, string subKey, string value)
    {
        try
        {
            // Creates any missing intermediate keys and opens the key writable.
            using var k = Registry.CurrentUser.CreateSubKey($@"{keyRoot}\{subKey}", true);
            if (k is null) return false;
            k.SetValue(null, value, RegistryValueKind.String);
            return true;
        }
        catch { return false; }
    }

    public void DeleteRegistryKey(string keyRoot, string subKey)
    {
        // A missing key is not an error here.
        try { Registry.CurrentUser.DeleteSubKey($@"{keyRoot}\{subKey}", throwOnMissingSubKey: false); }
        catch { }
    }

    public bool UserLevelHostsDisabled(string browserPolicyKey)
    {
        // The user hive is checked before the machine hive, and a DWORD 0 in either disables
        // user-level hosts. Nonzero or non-integer values are ignored, so a machine value of 1
        // with no user value returns false.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var k = hive.OpenSubKey(browserPolicyKey);
                var v = k?.GetValue("NativeMessagingUserLevelHosts");
                if (v is int i && i == 0) return true;
            }
            catch { }
        }
        return false;
    }
}
