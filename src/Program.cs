using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;

namespace Alvavan.UI;

static partial class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The updater's version query is answered before any other parsing or UI start, so it
        // prints only the version line.
        if (OperatingSystem.IsLinux() &&
            Services.LinuxUpdateHandoff.IsVersionRequest(args))
        {
            Console.Out.WriteLine("3.5");
            // Flush before Environment.Exit so the reading process receives the output.
            Console.Out.Flush();
            Environment.Exit(0);
            return;
        }

        // Maintenance switches run headless and exit with a status code; the window is never
        // created.
        if (TryRunMaintenanceMode(args, out var exitCode))
        {
            Environment.Exit(exitCode);
            return;
        }

        Services.CrashLog.Register(new Services.UiLogService(null));
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new Win32PlatformOptions { OverlayPopups = true })
            .LogToTrace(LogEventLevel.Warning);
}
