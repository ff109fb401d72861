namespace Alvavan.UI;

/// <summary>The headless maintenance switches, which run before any window exists.</summary>
static partial class Program
{
    internal static bool TryRunMaintenanceMode(string[] args, out int exitCode)
    {
        exitCode = 0;
        var options = Services.StartupOptions.Parse(args);
        // Unregister wins when both switches are given, and always reports exit code 0.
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
            // The plug command hint is printed only inside a snap; elsewhere exit code 3 alone
            // signals the missing permission.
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
            // Outcomes other than the three listed map to 2.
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
}
