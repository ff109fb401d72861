/*
 * Runs the program's App on Avalonia's headless platform and tests the main window and its view
 * model against a daemon the test owns. HeadlessApp is the builder named for the assembly, and one
 * App serves the whole run. Each test builds a view model, either bare or inside a shown
 * MainWindow, and executes its commands. It then checks both the view model and the engine's
 * snapshot with polling waits. The cases cover listing, adding by URL, and the thread of the
 * add-url preview. They also cover events from a failed connect, pause and resume, removal, queue
 * reordering and saving settings.
 */
using Alvavan.UI.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Alvavan.UI.Tests.HeadlessApp))]
// One App for the run, as the program has: a view model's connect loop that outlives its test
// still posts to the one UI dispatcher instead of one reset between tests.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace Alvavan.UI.Tests;

/// <summary>The program's App (and so App.axaml's resources) on the headless platform instead of
/// the detected one.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .LogToTrace(LogEventLevel.Warning);
}

/// <summary>The main window and its view model against the engine stand-in.</summary>
[Collection(UiCultureCollection.Name)]
public sealed class MainWindowTests : EngineViewModelTests
{
    [AvaloniaFact]
    public async Task Main_window_opens_on_the_view_model_and_lists_the_engines_download()
    {
        _server.Slow = false;
        await AddAsync(hold: false);
        var (vm, window) = OpenWindow();
        try
        {
            // Waits on VisibleDownloads as well as the connection, so the row exists before the
            // layout pass.
            await Until(() => vm.Connection == ConnectionState.Connected && vm.VisibleDownloads.Count == 1);
            window.UpdateLayout();
            // ContainerFromIndex finds the row's container only after that layout pass has
            // realized it.
            var row = window.FindControl<ItemsControl>("DownloadsList")!.ContainerFromIndex(0);
            Assert.NotNull(row);
            Assert.Contains(row.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "data.bin");
        }
        finally
        {
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task Add_url_command_adds_and_starts_the_download_in_the_engine()
    {
        var vm = await StartedAsync();
        ulong? progressFor = null;
        // The request carries the new download's id, which the engine check below matches.
        vm.ProgressWindowRequested += id => progressFor = id;

        vm.AddUrlCommand.Execute(null);
        Assert.Equal("addurl", vm.ActiveModal);
        vm.AddUrlText = _server.Url;
        // Checking CanExecute first makes a disabled command fail the test instead of silently
        // doing nothing.
        Assert.True(vm.StartAddedUrlCommand.CanExecute(null));
        vm.StartAddedUrlCommand.Execute(null);

        await Until(() => progressFor is not null);
        // Both states pass, since the download may already have finished when the snapshot is
        // read.
        await UntilEngine(s => s.Downloads is [{ Status: "downloading" or "completed" } d] && d.Id == progressFor);
        // Another modal (the smart-categories intro) may open on its own once connected.
        Assert.NotEqual("addurl", vm.ActiveModal);
    }

    [AvaloniaFact]
    public async Task Add_url_preview_line_changes_on_the_ui_thread_when_the_link_turns_invalid()
    {
        var vm = await StartedAsync();
        vm.AddUrlCommand.Execute(null);
        vm.AddUrlText = _server.Url;
        // Waits for a valid preview first, so the invalid text that follows is a real change.
        await Until(() => vm.HasAddUrlDestination);
        bool? onUiThread = null;
        // Subscribed only after the valid preview has settled, so only the change caused by the
        // invalid text is recorded.
        vm.PropertyChanged += (_, e) =>
        {
            // CheckAccess is true only on the UI thread, so the handler records which thread
            // raised the change.
            if (e.PropertyName == nameof(vm.AddUrlDestinationText)) onUiThread = Dispatcher.UIThread.CheckAccess();
        };

        vm.AddUrlText = "not a link";
        await Until(() => onUiThread is not null);
        Assert.True(onUiThread);
        Assert.False(vm.HasAddUrlDestination);
    }

    /// <summary>
    /// Never starts a daemon, so the unreachable client in the test below stays unreachable.
    /// </summary>
    private sealed class NoAutoStart : IDaemonAutoStarter
    {
        public Task<bool> TryStartAsync() => Task.FromResult(false);
    }

    [AvaloniaFact]
    public async Task Engine_events_are_not_applied_from_a_connect_attempt_whose_snapshot_failed()
    {
        // The event stream reaches the engine, but the snapshot is asked where no engine answers.
        var vm = new ViewModels.MainWindowViewModel(
            new DaemonClient("pdmd-test-nobody-" + Guid.NewGuid().ToString("N")),
            new AppStateStore(a => Dispatcher.UIThread.Post(a)), true,
            a => Dispatcher.UIThread.Post(a), new UiSettingsStore(),
            null, null, new UiLogService(null), null, null, null, null, null, null, new NoAutoStart(),
            () => new EventStreamClient(_daemon.Pipe));
        vm.Start();
        await Until(() => vm.Connection == ConnectionState.Disconnected);
        // A separate stream lets the test see the creation event on the wire, so the view model's
        // stream has had the same event to receive.
        var stream = new EventStreamClient(_daemon.Pipe);
        var events = new EventLog(stream);
        await stream.ConnectAsync();

        await events.Next("download_created", await AddAsync(hold: true));
        // The fixed delay gives a stray event time to pass through the UI dispatcher before the
        // list is checked as empty.
        await Task.Delay(300);
        Assert.Empty(vm.Downloads);
    }

    [AvaloniaFact]
    public async Task Resume_and_pause_commands_drive_the_engines_download()
    {
        await AddAsync(hold: true);
        var (vm, row) = await ConnectAsync();
        // A paused download cannot be paused, so the command starts disabled.
        Assert.False(vm.PauseSelectedCommand.CanExecute(row));

        vm.ResumeSelectedCommand.Execute(row);
        await UntilEngine(s => s.Downloads[0].Status == "downloading");
        // Pause is executed only after the view model has seen the download running and enabled
        // the command.
        await Until(() => vm.PauseSelectedCommand.CanExecute(row));
        vm.PauseSelectedCommand.Execute(row);
        await UntilEngine(s => s.Downloads[0].Status == "paused");
    }

    [AvaloniaFact]
    public async Task Remove_asks_first_and_the_confirmation_removes_the_download_from_the_engine()
    {
        await AddAsync(hold: true);
        var (vm, row) = await ConnectAsync();

        vm.RemoveSelectedCommand.Execute(row);
        // Removal first opens a confirmation, and the engine is not touched until the user
        // confirms.
        Assert.Equal("removeconfirm", vm.ActiveModal);
        vm.ConfirmRemoveCommand.Execute(null);

        await UntilEngine(s => s.Downloads.Count == 0);
        // The view model side is awaited too: its row must go and the confirmation must close.
        await Until(() => vm.Downloads.Count == 0 && vm.ActiveModal != "removeconfirm");
    }

    [AvaloniaFact]
    public async Task Queue_page_move_sends_each_renumbered_priority_to_the_engine_and_reorders()
    {
        var first = await AddAsync(hold: true);
        var second = await AddAsync(hold: true);
        var (vm, window) = OpenWindow();
        try
        {
            await Until(() => vm.Connection == ConnectionState.Connected && vm.Downloads.Count == 2);
            // Switches to the scheduler page before taking a row from its queue.
            vm.SetViewCommand.Execute("scheduler");
            // Equal priorities list by id, so the first one is on top until it moves down.
            vm.SchedQueueDownCommand.Execute(vm.SchedulerQueueRows[0]);

            // From equal priorities, moving the first download down gives the second one 2 and the
            // first one 1. With higher numbers listed first, the order becomes second, then first.
            await UntilEngine(s => s.Downloads.Single(d => d.Id == second).Priority == 2
                && s.Downloads.Single(d => d.Id == first).Priority == 1);
            Assert.Equal(new[] { second, first }, vm.SchedulerQueueRows.Select(r => r.Row.Id));
        }
        finally
        {
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task Settings_save_sends_the_changed_setting_to_the_engine_and_keeps_the_ui_ones()
    {
        var vm = await StartedAsync();

        vm.OpenSettingsCommand.Execute(null);
        // The categories, then the proxy and routing (no lists in the stand-in) load into the open form.
        await Until(() => vm.CategoryFoldersSupported && !vm.RoutingListsLoaded);
        vm.EditMaxConcurrent = 5;
        vm.EditConfirmDelete = false;
        vm.EditCategoryFoldersOn = true;
        vm.SaveCategory = "music";
        vm.SaveCategoryTypesText = "mp3, flac";
        vm.EditCapBrave = false;
        (vm.EditProxyMode, vm.EditProxyUrl, vm.EditProxyUser, vm.EditProxyPassword, vm.EditProxyBypass) =
            ("manual", "http://127.0.0.1:3128", "me", "secret", "localhost, example.com");
        vm.EditDomesticRouting = true;
        // A retry count past 10 is refused before anything reaches the engine.
        vm.EditDefaultMaxRetries = 11;
        vm.SaveSettingsCommand.Execute(null);
        await Until(() => vm.ActionError == vm.T.RetryDefaultsInvalidMsg);
        var client = _daemon.Client();
        // The form stays on settings and the engine still reports 3 concurrent downloads, so the
        // concurrency edit was not sent.
        Assert.Equal(("settings", 3u), (vm.ActiveModal, (await client.GetAppSnapshotAsync()).Settings.MaxConcurrentDownloads));
        vm.EditDefaultMaxRetries = 7;
        vm.SaveSettingsCommand.Execute(null);
        await Until(() => vm.ActiveModal == null);

        var engine = (await client.GetAppSnapshotAsync()).Settings;
        // Unchecking Brave leaves the other four browsers in the engine's capture list.
        Assert.Equal((5u, "on", "chrome edge firefox safari", true, 7L),
            (engine.MaxConcurrentDownloads, engine.CategoryFoldersMode, engine.CaptureBrowsers, engine.DomesticRoutingEnabled, engine.DefaultMaxRetries));
        // The extensions typed as "mp3, flac" are split on commas, trimmed and stored in upper
        // case.
        Assert.Equal(["MP3", "FLAC"], (await client.ListCategoriesAsync()).Categories.Single(c => c.Key == "music").Extensions);
        Assert.Equal(new ProxyChoice("manual", "http://127.0.0.1:3128", ["localhost", "example.com"], true).Signature,
            ProxyChoice.FromJson(await client.GetProxySettingsAsync()).Signature);
        // Read back from the settings file under the scratch home, so this UI setting was written
        // to disk.
        Assert.False(new UiSettingsStore(Path.Combine(_home, ".config", "alvavan", "ui-settings.json")).Load().ConfirmBeforeDelete);

        // Reopened, the form shows what was saved; a blank password keeps the stored one.
        vm.OpenSettingsCommand.Execute(null);
        // The reopened form loads what was saved, and SchedConcurrent follows the same saved
        // concurrency.
        Assert.Equal((5, 5, false), (vm.EditMaxConcurrent, vm.SchedConcurrent, vm.EditCapBrave));
        await Until(() => vm.CategoryFoldersSupported && !vm.RoutingListsLoaded);
        // The user name comes back, but the password only as a flag saying one is stored.
        Assert.Equal(("me", true, true, true), (vm.EditProxyUser, vm.ProxyHasStoredPassword, vm.EditDomesticRouting, vm.EditCategoryFoldersOn));
        vm.EditProxyBypass = "localhost";
        vm.SaveSettingsCommand.Execute(null);
        await Until(() => vm.ActiveModal == null);
        // Saving with a blank password and a changed bypass list keeps the stored proxy, and only
        // the bypass list changes.
        Assert.Equal(new ProxyChoice("manual", "http://127.0.0.1:3128", ["localhost"], true).Signature,
            ProxyChoice.FromJson(await client.GetProxySettingsAsync()).Signature);
    }
}
