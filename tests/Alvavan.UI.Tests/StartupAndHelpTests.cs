using System.Diagnostics;
using Alvavan.UI.Services;
using Xunit;

namespace Alvavan.UI.Tests;

public class StartupAndHelpTests
{
    [Fact]
    public async Task Version_switch_prints_the_version_line_and_exits_zero()
    {
        // On other systems the test returns early and counts as passed.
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
        // A single 15-second limit covers both reading the output and waiting for exit.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            var output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            // The output must be exactly the version line plus a newline, with exit code 0.
            Assert.Equal((0, AppVersion.Canonical + "\n"), (process.ExitCode, output));
        }
        finally
        {
            // If the timeout or an assertion ended the wait early, the process is killed along
            // with its children.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
    }
}

/// <summary>The about and help links; the PATH they are opened through changes only in this non-parallel collection.</summary>
[Collection(UiCultureCollection.Name)]
public sealed class HelpLinkTests : EngineViewModelTests
{
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task Website_telegram_and_help_commands_open_their_addresses_in_the_ui_language()
    {
        if (!OperatingSystem.IsLinux()) return;
        // The help address depends on the UI language, so "fa" is saved before the view model is
        // created.
        var store = new UiSettingsStore();
        store.Save(store.Load() with { Language = "fa" });
        // .NET opens an address with the first xdg-open on PATH; this one writes down what it was given.
        var bin = Directory.CreateDirectory(Path.Combine(_home, "bin")).FullName;
        var opened = Path.Combine(_home, "opened");
        // The script appends its arguments as one line to the "opened" file.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$@\" >> '{opened}'\n");
        // The script needs the execute bit to be found and run through PATH.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var vm = NewViewModel();
            vm.OpenWebsiteCommand.Execute(null);
            vm.OpenTelegramCommand.Execute(null);
            vm.OpenHelpTopicsCommand.Execute(null);
            // One line is written per open; the test polls because the launches finish
            // asynchronously.
            await Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 3);
            // Both lists are sorted, so the order in which the three launches finished does not
            // matter.
            Assert.Equal(
                new[] { vm.WebsiteUrl, vm.TelegramChannelUrl, BrowserStoreLinks.HelpInstallFor("fa") }.Order(),
                File.ReadAllLines(opened).Order());
        }
        finally
        {
            // Restores PATH so later tests in the collection see the original value.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
