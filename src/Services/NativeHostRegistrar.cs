using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Alvavan.UI.Services;

/// <summary>
/// Resolves the native-messaging host, builds the Chrome native-host manifest, and writes it
/// for Chrome and Edge. Only per-user (HKCU) manifest paths and registry entries are written.
/// </summary>
public static class NativeHostRegistrar
{
    public const string ChromeKeyRoot = @"Software\Google\Chrome\NativeMessagingHosts";
    public const string EdgeKeyRoot = @"Software\Microsoft\Edge\NativeMessagingHosts";

    /// <summary>
    /// Resolves the native-messaging host executable as a companion of the UI base directory;
    /// null when it is not present.
    /// </summary>
    public static string? ResolveHostExe(string uiBaseDir, Func<string, bool> exists)
        => ApplicationLayout.ResolveCompanionExe(uiBaseDir, ApplicationLayout.ExeName("alvavan-native-host"), exists);

    /// <summary>Builds the Chrome native-host manifest JSON. allowed_origins are normalized to
    /// chrome-extension://&lt;id&gt;/ for each VALID id (32-char a-p); de-duplicated (ordinal).</summary>
    public static string BuildManifestJson(string hostName, string hostExePath,
        IEnumerable<string> extensionIds)
    {
        // Ids that fail IsValidExtensionId are dropped silently, so an empty or all-invalid list
        // still yields a manifest with an empty allowed_origins array. Distinct runs after the
        // origin is built, so an id repeated in the input produces one origin.
        var origins = extensionIds
            .Where(IsValidExtensionId)
            .Select(id => "chrome-extension://" + id + "/")
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var manifest = new Dictionary<string, object?>
        {
            ["name"] = hostName,
            ["description"] = "ALVAVAN native messaging host",
            ["path"] = hostExePath,
            ["type"] = "stdio",
            ["allowed_origins"] = origins,
        };
        return JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Exactly 32 characters, each in 'a'..'p'. Null, empty, uppercase or any other letter fails.
    /// </summary>
    public static bool IsValidExtensionId(string? id)
        => !string.IsNullOrEmpty(id) && id.Length == 32 && id.All(c => c is >= 'a' and <= 'p');

    /// <summary>Writes the manifest via the registration sink. Returns the number of hosts registered (0..2).</summary>
    public static int Register(NativeHostRegistration cfg, string hostExePath, IRegistrationSink sink)
    {
        // Counts completed browser steps: a throw during Edge after Chrome succeeded returns 1,
        // and a throw during Chrome returns 0. A manifest file written before its registry key
        // failed stays on disk and is not counted.
        var registered = 0;
        try
        {
            // Chrome
            var chromeManifest = BuildManifestJson(cfg.HostName, hostExePath, cfg.ChromeExtensionIds);
            var chromePath = sink.WriteManifest(cfg.HostName, chromeManifest);
            sink.WriteRegistryKey(ChromeKeyRoot, cfg.HostName, chromePath);
            registered++;
            // Edge (separate manifest file name to avoid clobbering Chrome's file)
            var edgeManifest = BuildManifestJson(cfg.HostName, hostExePath, cfg.EdgeExtensionIds);
            var edgePath = sink.WriteManifest(cfg.HostName + ".edge", edgeManifest);
            sink.WriteRegistryKey(EdgeKeyRoot, cfg.HostName, edgePath);
            registered++;
        }
        catch { /* best-effort */ }
        return registered;
    }

    /// <summary>True for every distribution except Test; Test never writes registrations.</summary>
    public static bool ShouldSelfRegister(DistributionKind distribution)
        => distribution != DistributionKind.Test;

    /// <summary>Self-registers the native-messaging manifests on Windows (best-effort).
    /// A null cfg falls back to NativeHostRegistration.Default.</summary>
    public static int SelfRegisterBestEffort(DistributionKind distribution, NativeHostRegistration? cfg, IRegistrationSink sink)
    {
        // The distribution gate comes first, so a Test build returns 0 on every OS before any file
        // or registry access.
        if (!ShouldSelfRegister(distribution))
            return 0;
        if (!OperatingSystem.IsWindows())
            return 0;

        var c = cfg ?? NativeHostRegistration.Default;
        var exe = ResolveHostExe(AppContext.BaseDirectory, File.Exists);
        // Without the companion host executable, nothing is written and 0 is returned.
        if (exe is null)
            return 0;

        return Register(c, exe, sink);
    }

    public static int SelfRegisterBestEffort(NativeHostRegistration? cfg = null)
    {
        if (!OperatingSystem.IsWindows())
            return 0;

        var c = cfg ?? NativeHostRegistration.Default;
        var exe = ResolveHostExe(AppContext.BaseDirectory, File.Exists);
        if (exe is null) return 0;

        return Register(c, exe, new WindowsRegistrationSink());
    }
}

/// <summary>
/// Windows registration sink for the native-messaging host: writes the manifest under the
/// per-user local application data folder and points the HKCU browser key at it through its
/// default (unnamed) string value.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsRegistrationSink : IRegistrationSink
{
    public string WriteManifest(string hostName, string json)
    {
        // Per-user manifest under LocalApplicationData\ALVAVAN\native-host (no machine-wide writes).
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ALVAVAN", "native-host");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, hostName + ".json");
        // UTF-8 without a byte-order mark, so the file begins directly with the JSON text. An
        // existing file of the same name is overwritten.
        File.WriteAllText(path, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        return path;
    }

    public void WriteRegistryKey(string browserKeyRoot, string hostName, string manifestPath)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser
            .CreateSubKey(browserKeyRoot + "\\" + hostName);
        // When CreateSubKey yields null, the manifest path is not recorded and no error is raised,
        // so Register still counts that browser.
        if (key is null) return;
        // SetValue(null, data) = the Default (unnamed) string value, which the browser reads as the
        // native-messaging manifest path.
        key.SetValue(null, manifestPath, Microsoft.Win32.RegistryValueKind.String);
    }
}

/// <summary>Where <see cref="NativeHostRegistrar.Register"/> writes a manifest and its registry key.</summary>
public interface IRegistrationSink
{
    /// <summary>Writes the manifest and returns its full path.</summary>
    string WriteManifest(string hostName, string json);
    void WriteRegistryKey(string browserKeyRoot, string hostName, string manifestPath);
}

/// <summary>Host name and extension ids the Chromium-family manifests are written for.</summary>
public sealed record NativeHostRegistration(
    string HostName,
    IReadOnlyList<string> ChromeExtensionIds,
    IReadOnlyList<string> EdgeExtensionIds)
{
    public static NativeHostRegistration Default { get; } = new(
        NativeMessagingConfig.Default.HostName,
        new[] { NativeMessagingConfig.Default.ChromeProductionExtensionId },
        new[] { NativeMessagingConfig.Default.EdgeProductionExtensionId });
}
