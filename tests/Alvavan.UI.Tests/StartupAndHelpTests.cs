using System.Diagnostics;
using Alvavan.UI.Services;
using Xunit;

namespace Alvavan.UI.Tests;

public class StartupAndHelpTests
{
    [Fact]
    public async Task Version_switch_prints_the_version_line_and_exits_zero()
    {
        if (!OperatingSystem.IsLinux()) return;
        // The program as built beside the tests, started as the updater and the host start it.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "alvavan-ui.dll"));
        start.ArgumentList.Add("--version");
        using var process = Process.Start(start)!;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            var output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            Assert.Equal((0, AppVersion.Canonical + "\n"), (process.ExitCode, output));
        }
        finally
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
    }
}
