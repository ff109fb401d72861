/*
 * Drives one download's windows and dialogs through the progress view model and the main window
 * view model, against a daemon the test runs. Each test adds the served file straight to the
 * engine, either held paused or left running. It then waits for a connected view model that lists
 * the download and executes commands as the interface would. Every change is then read back from
 * the engine through the daemon client. All waits poll with Until or UntilEngine, with no fixed
 * delays. OpenOnHeldRowAsync covers the set-up that the three dialog tests share.
 */
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Alvavan.UI.Tests;

/// <summary>The windows and dialogs of one download (progress window, link, site password, speed
/// limit, retries) against the engine stand-in.</summary>
[Collection(UiCultureCollection.Name)]
public sealed class DownloadPolicyTests : EngineViewModelTests
{
    [AvaloniaFact]
    public async Task Progress_window_primary_button_resumes_and_pauses_the_engines_download()
    {
        // Held, so the window opens on a paused download and its primary button first means
        // resume.
        var id = await AddAsync(hold: true);
        var (main, _) = await ConnectAsync();
        // As App.OpenProgressWindow builds it, on the test's pipe.
        var vm = new DownloadProgressViewModel(main.Store, _daemon.Client(), new UiLogService(), main.T, main.FlowDirection, id);
        var window = new DownloadProgressWindow { DataContext = vm };
        window.Show();
        try
        {
            Assert.Equal("paused", vm.Target?.Status);
            vm.PrimaryCommand.Execute(null);
            // The engine's own state is polled, so this proves the command reached it and not just
            // the view model.
            await UntilEngine(s => s.Downloads[0].Status == "downloading");
            // The second press must wait until the view model has seen the download running and
            // re-enabled the button; only then does it mean pause.
            await Until(() => vm.Target!.Status == "downloading" && vm.PrimaryCommand.CanExecute(null));
            vm.PrimaryCommand.Execute(null);
            await UntilEngine(s => s.Downloads[0].Status == "paused");
        }
        finally
        {
            // Run in finally so a failed assert still closes the window and detaches the view
            // model.
            window.Close();
            vm.Detach();
        }
    }

    [AvaloniaFact]
    public async Task Renewed_link_resumes_the_paused_download_from_the_new_address()
    {
        // Left running so some bytes arrive before the pause, leaving a partial file for the new
        // address to continue.
        var id = await AddAsync(hold: false);
        await UntilEngine(s => s.Downloads[0].DownloadedBytes > 0);
        await _daemon.Client().PauseDownloadAsync(id);
        var (vm, row) = await ConnectAsync();
        // Waits until the row allows renewal before the command is executed.
        await Until(() => row.CanRenewLink);
        // Another server with the same file, as a fresh link to it would be.
        using var mirror = new FileServer { Slow = false };

        vm.RenewLinkCommand.Execute(row);
        Assert.Equal("renewlink", vm.ActiveModal);
        vm.RenewLinkText = mirror.Url;
        vm.ConfirmRenewLinkCommand.Execute(null);

        // The list pattern requires exactly one download, so the renewal must change the same id's
        // address rather than add a second download.
        await UntilEngine(s => s.Downloads is [{ Status: "completed" } d] && d.Id == id && d.Url == mirror.Url);
        // The saved file must equal the mirror's bytes in full, so the part fetched from the first
        // server and the part from the mirror join up.
        Assert.Equal(mirror.Content, await File.ReadAllBytesAsync(Path.Combine(_daemon.SaveDir, "data.bin")));
        // The new address was asked only for the bytes the old one had not given.
        Assert.NotEqual("0-", Assert.Single(mirror.Ranges));
    }

    [AvaloniaFact]
    public async Task Site_password_is_saved_in_the_engine_and_prefills_the_dialog_again()
    {
        var (id, vm, row) = await OpenOnHeldRowAsync(vm => vm.SitePasswordCommand, "sitepass");
        // With no password saved yet the dialog offers a guess for the engine's host.
        await Until(() => vm.SitePassHost == "127.0.0.1" && vm.SitePassText != "");
        vm.SitePassText = "s3cret";
        vm.ConfirmSitePasswordCommand.Execute(null);
        await Until(() => vm.ActiveModal == null);

        // Read straight from the engine, so the check does not rely on the view model's copy.
        var saved = await _daemon.Client().GetDownloadArchivePasswordAsync(id);
        Assert.Equal("s3cret", saved.GetProperty("password").GetString());
        // Reopening the dialog on the same row must load the saved password back into the text
        // box.
        vm.SitePasswordCommand.Execute(row);
        await Until(() => vm.SitePassText == "s3cret");
    }

    [AvaloniaFact]
    public async Task Download_speed_limit_confirmed_in_the_dialog_reaches_the_engine()
    {
        var (id, vm, _) = await OpenOnHeldRowAsync(vm => vm.SetSpeedLimitCommand, "speedlimit");
        (vm.SpeedLimitUnitIsMb, vm.SpeedLimitText) = (true, "1.5");
        vm.ConfirmSpeedLimitCommand.Execute(null);
        await Until(() => vm.ActiveModal == null);

        // 1.5 in the MB unit reaches the engine as 1.5 × 1024 × 1024 = 1,572,864.
        Assert.Equal(1572864UL, await _daemon.Client().GetDownloadSpeedLimitAsync(id));
    }

    [AvaloniaFact]
    public async Task Turning_retries_off_in_the_retry_policy_dialog_reaches_the_engine()
    {
        var (id, vm, _) = await OpenOnHeldRowAsync(vm => vm.RetryPolicyCommand, "retrypolicy");
        var client = _daemon.Client();
        // Rereads the engine's policy on each call, so the before and after values are both fresh.
        async Task<bool> AutoRetry() => (await client.GetDownloadRetryPolicyAsync(id)).GetProperty("auto_retry_enabled").GetBoolean();
        // Auto retry starts enabled, so the later false shows that the dialog changed it.
        Assert.True(await AutoRetry());

        vm.DisableRetryPolicyCommand.Execute(null);
        await Until(() => vm.ActiveModal == null);
        Assert.False(await AutoRetry());
    }

    /// <summary>A held download listed by a started view model, with the row's dialog opened by
    /// <paramref name="command"/>.</summary>
    private async Task<(ulong Id, MainWindowViewModel Vm, DownloadItemViewModel Row)> OpenOnHeldRowAsync(
        Func<MainWindowViewModel, RelayCommand> command, string modal)
    {
        var id = await AddAsync(hold: true);
        var (vm, row) = await ConnectAsync();
        command(vm).Execute(row);
        // Fails at once if the command opened a different dialog or none at all.
        Assert.Equal(modal, vm.ActiveModal);
        return (id, vm, row);
    }
}
