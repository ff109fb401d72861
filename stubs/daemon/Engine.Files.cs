// Stands in for the real download engine (pdmd), which this repository does not hold.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Alvavan.Pdmd;

/// <summary>Operations on a finished download's file. The error codes are the engine's file
/// messages, which the UI translates ("file not found", "invalid filename" ...).</summary>
sealed partial class Engine
{
    /// <summary>The finished file's path; "file not found" when the download has no file on disk.</summary>
    private string ExistingFile(ulong id)
    {
        lock (_gate)
        {
            var d = Get(id);
            return d.Status == "completed" && File.Exists(d.FilePath) ? d.FilePath : throw new EngineError("file not found");
        }
    }

    /// <summary>Opens the file, or its folder, with the desktop's handler (xdg-open).</summary>
    private object OpenFile(ulong id, bool reveal)
    {
        var path = ExistingFile(id);
        var target = reveal ? Path.GetDirectoryName(path)! : path;
        try
        {
            using var opener = Process.Start(new ProcessStartInfo(OperatingSystem.IsWindows() ? "explorer.exe" : "xdg-open", target)
            {
                UseShellExecute = false,
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            throw new EngineError("file operation failed");
        }
        return new { path };
    }

    /// <summary>Scans the file with ClamAV's clamscan; "scanner_not_available" without it.</summary>
    private async Task<object?> ScanAsync(ulong id)
    {
        var path = ExistingFile(id);
        Process? scan;
        try
        {
            scan = Process.Start(new ProcessStartInfo("clamscan", ["--no-summary", path])
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            throw new EngineError("scanner_not_available");
        }
        using (scan)
        {
            var report = await scan!.StandardOutput.ReadToEndAsync();
            await scan.WaitForExitAsync();
            return scan.ExitCode switch
            {
                0 => new { clean = true, report },
                1 => new { clean = false, report },
                _ => throw new EngineError("scan_failed"),
            };
        }
    }

    private object CheckFiles(JsonElement p)
    {
        var ids = p.GetProperty("download_ids").EnumerateArray().Select(x => x.GetUInt64()).ToHashSet();
        lock (_gate)
        {
            return new
            {
                missing = _downloads.Values
                    .Where(d => ids.Contains(d.Id) && d.Status == "completed" && !File.Exists(d.FilePath))
                    .Select(d => d.Id).ToList(),
            };
        }
    }

    private async Task<object?> HashAsync(ulong id, string algorithm)
    {
        var path = ExistingFile(id);
        await using var file = File.OpenRead(path);
        byte[] digest = algorithm.ToLowerInvariant() switch
        {
            "md5" => await MD5.HashDataAsync(file),
            "sha1" => await SHA1.HashDataAsync(file),
            "sha256" => await SHA256.HashDataAsync(file),
            "sha384" => await SHA384.HashDataAsync(file),
            "sha512" => await SHA512.HashDataAsync(file),
            _ => throw new EngineError("unsupported_algorithm"),
        };
        return new { hash = Convert.ToHexStringLower(digest), algorithm = algorithm.ToLowerInvariant() };
    }

    private object? Rename(ulong id, string newName)
    {
        var path = ExistingFile(id);
        var name = newName.Trim();
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(['/', '\\', '\0']) >= 0)
        {
            throw new EngineError("invalid filename");
        }
        lock (_gate)
        {
            var d = Get(id);
            var target = Path.Combine(d.SaveDir, name);
            if (File.Exists(target) || Directory.Exists(target))
            {
                throw new EngineError("a file with that name already exists");
            }
            Relocate(() => File.Move(path, target));
            d.Filename = name;
            d.NameFixed = true;
            Emit("download_updated", new { download_id = id, filename = name });
        }
        return null;
    }

    /// <summary>Moves the file into one of the allowed folders.</summary>
    private object? Move(ulong id, string folderId)
    {
        var path = ExistingFile(id);
        lock (_gate)
        {
            var folder = AllowedFolderPaths().FirstOrDefault(f => f.Id == folderId).Path
                ?? throw new EngineError("file operation is not allowed");
            var d = Get(id);
            var target = Path.Combine(folder, d.Filename);
            if (File.Exists(target))
            {
                throw new EngineError("a file with that name already exists");
            }
            Relocate(() =>
            {
                Directory.CreateDirectory(folder);
                File.Move(path, target);
            });
            d.SaveDir = folder;
            Emit("download_updated", new
            {
                download_id = id, save_path = folder, category = d.Category, category_reason = d.CategoryReason ?? "none",
            });
        }
        return null;
    }

    private static void Relocate(Action move)
    {
        try
        {
            move();
        }
        catch (UnauthorizedAccessException)
        {
            throw new EngineError("file operation is not allowed");
        }
        catch (IOException)
        {
            throw new EngineError("file operation failed");
        }
    }

    /// <summary>Moves a file to the desktop trash (the freedesktop.org layout under
    /// $XDG_DATA_HOME/Trash), with the info file that lets it be restored.</summary>
    private static void MoveToTrash(string path)
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg
            ? xdg
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        var files = Path.Combine(data, "Trash", "files");
        var info = Path.Combine(data, "Trash", "info");
        Directory.CreateDirectory(files);
        Directory.CreateDirectory(info);
        var name = FreeNameIfTaken(files, Path.GetFileName(path));
        File.WriteAllText(Path.Combine(info, name + ".trashinfo"),
            $"[Trash Info]\nPath={Uri.EscapeDataString(path).Replace("%2F", "/")}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
        File.Move(path, Path.Combine(files, name));
    }
}
