using System.Runtime.Versioning;
using System.Text;

namespace Alvavan.UI.Services;

/// <summary>What a registration attempt did, in words shown to the user as they are.</summary>
public sealed record BrowserRegistrationOutcome(bool Success, string Message);

/// <summary>Registers the native host for one extension id, per user or for the whole machine.</summary>
public interface IBrowserRegistrar
{
    Task<BrowserRegistrationOutcome> RegisterForUserAsync(string extensionId);
    Task<BrowserRegistrationOutcome> RegisterMachineWideAsync(string extensionId);
}

/// <summary>
/// Writes the native-messaging registration that lets <c>extensionId</c> (besides the
/// configured ids) start the host beside this app. Per user: through
/// <see cref="NativeHostRegistrar"/> (HKCU) on Windows and <see cref="LinuxNativeHost"/> (the
/// user's manifest folders) on Linux. Machine-wide: HKLM and a manifest under ProgramData on
/// Windows, the browsers' system manifest folders on Linux; both need administrator rights,
/// and a refusal is reported, not raised.
/// </summary>
public sealed class BrowserRegistrar : IBrowserRegistrar
{
    public Task<BrowserRegistrationOutcome> RegisterForUserAsync(string extensionId)
        => Task.Run(() => Register(extensionId, machineWide: false));

    public Task<BrowserRegistrationOutcome> RegisterMachineWideAsync(string extensionId)
        => Task.Run(() => Register(extensionId, machineWide: true));

    private static BrowserRegistrationOutcome Register(string extensionId, bool machineWide)
    {
        // The id goes into the Chrome-type manifests only, so it must be one they accept.
        if (!NativeMessagingConfig.IsValidExtensionId(extensionId))
            return new(false, "The extension id is not well formed: 32 letters from a to p.");
        var uiBaseDir = LinuxInstallLayout.UiBaseDirForRegistration();
        if (OperatingSystem.IsWindows())
        {
            var exe = NativeHostRegistrar.ResolveHostExe(uiBaseDir, File.Exists);
            if (exe is null) return HostMissing;
            // Register counts the browsers done (Chrome, Edge) and swallows a refused write.
            var done = NativeHostRegistrar.Register(ForExtension(extensionId), exe,
                machineWide ? new MachineRegistrationSink() : new WindowsRegistrationSink());
            return done == 2
                ? new(true, machineWide ? "Registered for all users: Chrome, Edge." : "Registered for this user: Chrome, Edge.")
                : new(false, machineWide
                    ? "Machine-wide registration needs administrator rights."
                    : "Registration failed; Chrome and Edge were not both written.");
        }
        if (!OperatingSystem.IsLinux())
            return new(false, "Browser registration is available on Windows and Linux only.");

        var cfg = NativeMessagingConfig.Default with
        {
            DevelopmentExtensionIds = [.. NativeMessagingConfig.Default.DevelopmentExtensionIds, extensionId],
        };
        Func<string, string?> env = Environment.GetEnvironmentVariable;
        var fs = new RealLinuxHostFs();
        var hostPath = LinuxSnap.ManifestHostPath(NativeHostRegistrar.ResolveHostExe(uiBaseDir, fs.FileExists), env);
        if (hostPath is null) return HostMissing;
        var rows = machineWide
            ? WriteSystemManifests(cfg, hostPath, env, fs)
            : LinuxNativeHost.RepairPerBrowser(cfg, hostPath, includeDev: true, env, fs);
        if (rows.Count == 0) return new(false, "No browser was found to register with.");
        var failed = rows.Where(r => r.Result == NativeHostSelfHealResult.FailedSafely).Select(r => r.Browser).ToList();
        var scope = machineWide ? "for all users" : "for this user";
        return failed.Count == 0
            ? new(true, $"Registered {scope}: {string.Join(", ", rows.Select(r => r.Browser))}.")
            : new(false, $"Could not register {scope}: {string.Join(", ", failed)}"
                         + (machineWide ? " (administrator rights needed)." : "."));
    }

    private static readonly BrowserRegistrationOutcome HostMissing =
        new(false, "The native host program was not found beside the app.");

    /// <summary>The configured Chromium ids plus the one asked for; ill-formed ids are dropped
    /// when the manifest is built.</summary>
    private static NativeHostRegistration ForExtension(string extensionId) => NativeHostRegistration.Default with
    {
        ChromeExtensionIds = [.. NativeHostRegistration.Default.ChromeExtensionIds, extensionId],
        EdgeExtensionIds = [.. NativeHostRegistration.Default.EdgeExtensionIds, extensionId],
    };

    /// <summary>One manifest per present browser in its first system folder (browsers without
    /// one are left out).</summary>
    private static IReadOnlyList<(string Browser, NativeHostSelfHealResult Result)> WriteSystemManifests(
        NativeMessagingConfig cfg, string hostPath, Func<string, string?> env, ILinuxHostFs fs)
    {
        var file = LinuxNativeHost.ManifestFileName(cfg);
        return LinuxNativeHost.Targets(cfg, includeDev: true, env)
            .Where(t => t.SystemManifestDirs.Count > 0 && LinuxNativeHost.IsPresent(t, fs))
            .Select(t => (t.Browser, fs.WriteFileAtomic(t.SystemManifestDirs[0] + "/" + file,
                    NativeHostSelfHeal.BuildManifest(cfg.HostName, hostPath, t.AllowedValues, t.Kind))
                ? NativeHostSelfHealResult.WrittenFresh
                : NativeHostSelfHealResult.FailedSafely))
            .ToList();
    }
}

/// <summary>
/// Machine-wide counterpart of <see cref="WindowsRegistrationSink"/>: the manifest under
/// ProgramData and the HKLM browser key pointing at it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MachineRegistrationSink : IRegistrationSink
{
    public string WriteManifest(string hostName, string json)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ALVAVAN", "native-host");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, hostName + ".json");
        File.WriteAllText(path, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        return path;
    }

    public void WriteRegistryKey(string browserKeyRoot, string hostName, string manifestPath)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(browserKeyRoot + "\\" + hostName);
        key?.SetValue(null, manifestPath, Microsoft.Win32.RegistryValueKind.String);
    }
}
