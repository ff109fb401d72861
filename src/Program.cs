/*
 * Entry point that picks one of three startup paths before any window exists. On Linux, a version
 * request prints the canonical version and exits. Maintenance flags run browser-integration repair
 * or unregistration headlessly and exit with a status code. Otherwise crash logging is registered
 * and the Avalonia desktop app starts.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;

namespace Alvavan.UI;

static class Program
{
    /// <summary>
    /// Marks the main thread as a single-threaded apartment, which Windows UI and COM-based dialogs
    /// need.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        if (OperatingSystem.IsLinux() &&
            Services.LinuxUpdateHandoff.IsVersionRequest(args))
        {
            Console.Out.WriteLine(Services.AppVersion.Canonical);
            Console.Out.Flush();
            Environment.Exit(0);
            return;
        }

        if (TryRunMaintenanceMode(args, out var exitCode))
        {
            Environment.Exit(exitCode);
            return;
        }

        // The crash log is registered before the app is built, so it is in place during startup.
        Services.CrashLog.Register(new Services.UiLogService(null));
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    internal static bool TryRunMaintenanceMode(string[] args, out int exitCode)
    {
        exitCode = 0;
        var options = Services.StartupOptions.Parse(args);
        // Unregistering is checked first, so it wins when both flags are given, and it always
        // exits with 0.
        if (options.UnregisterBrowserIntegration)
        {
            Services.NativeHostRepairService.Unregister(Services.DistributionDetector.Detect(), null, null);
            return true;
        }
        if (options.RepairBrowserIntegration)
        {
            var report = Services.NativeHostRepairService.Repair(
                Services.DistributionDetector.Detect(),
                AppContext.BaseDirectory, null, null, null);
            // The permission hint is printed to stderr only inside a snap; elsewhere the exit code
            // 3 is the only signal.
            if (report.Outcome == Services.RepairOutcome.PermissionMissing)
            {
                var snap = Services.LinuxSnap.Detect(Environment.GetEnvironmentVariable);
                if (snap is not null)
                {
                    Console.Error.WriteLine(
                        "Browser integration needs a permission first. Run: " +
                        snap.ConnectBrowserPlugCommand);
                }
            }
            // For example, Succeeded maps to 0 and PermissionMissing maps to 3, while any outcome
            // not listed maps to 2.
            exitCode = report.Outcome switch
            {
                Services.RepairOutcome.Succeeded => 0,
                Services.RepairOutcome.Failed => 1,
                Services.RepairOutcome.PermissionMissing => 3,
                _ => 2,
            };
            return true;
        }
        return false;
    }

    /// <summary>
    /// OverlayPopups draws popups inside the main window on Windows, and only warnings and worse
    /// are logged to trace.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new Win32PlatformOptions { OverlayPopups = true })
            .LogToTrace(LogEventLevel.Warning);
}
