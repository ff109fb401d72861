using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;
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

/// <summary>
/// The main window and its view model built as App builds them, against the engine stand-in on a
/// pipe of its own. The view model writes its settings and log under a scratch HOME, and sets
/// UiCulture.Lang, so these tests run in the non-parallel collection.
/// </summary>
[Collection(UiCultureCollection.Name)]
public sealed class MainWindowTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("alvavan-home-").FullName;
    private readonly Dictionary<string, string?> _saved = new();
    private readonly StandInDaemon _daemon;
    private readonly FileServer _server = new();

    public MainWindowTests()
    {
        foreach (var (name, value) in new[] { ("HOME", _home), ("XDG_CONFIG_HOME", null), ("XDG_DATA_HOME", null) })
        {
            _saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }
        _daemon = new StandInDaemon();
    }

    public void Dispose()
    {
        _server.Dispose();
        _daemon.Dispose();
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        // A view model of the test may still be writing its log there.
        try { Directory.Delete(_home, recursive: true); } catch (IOException) { }
    }

    /// <summary>As MainWindowViewModel() chains to the 16-argument constructor, on the test's pipe.</summary>
    private MainWindowViewModel NewViewModel() => new(
        _daemon.Client(),
        new AppStateStore(a => Dispatcher.UIThread.Post(a)), true,
        a => Dispatcher.UIThread.Post(a), new UiSettingsStore(),
        null, null, new UiLogService(null), null, null, null, null, null, null, null,
        () => new EventStreamClient(_daemon.Pipe));

    /// <summary>A started view model in its shown main window, as App opens them.</summary>
    private (MainWindowViewModel Vm, MainWindow Window) OpenWindow()
    {
        var vm = NewViewModel();
        var window = new MainWindow { DataContext = vm };
        vm.AttachWindow(window);
        vm.Start();
        window.Show();
        return (vm, window);
    }

    /// <summary>Adds the served file to the engine directly; <paramref name="hold"/> keeps it paused.</summary>
    private async Task<ulong> AddAsync(bool hold)
    {
        var client = _daemon.Client();
        var capture = await client.AddUrlAsync(_server.Url);
        var confirmed = await client.ConfirmDownloadAsync(capture.GetProperty("capture_id").GetUInt64(), queuesOnly: hold);
        return confirmed.GetProperty("download_id").GetUInt64();
    }

    /// <summary>A started view model once it lists the engine's one download.</summary>
    private async Task<(MainWindowViewModel Vm, DownloadItemViewModel Row)> ConnectAsync()
    {
        var vm = NewViewModel();
        vm.Start();
        await Until(() => vm.Connection == ConnectionState.Connected && vm.Downloads.Count == 1);
        return (vm, vm.Downloads[0]);
    }

    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>Polls the engine until its state passes <paramref name="check"/>.</summary>
    private async Task UntilEngine(Func<Models.AppSnapshotDto, bool> check)
    {
        var client = _daemon.Client();
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!check(await client.GetAppSnapshotAsync()))
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }

    [AvaloniaFact]
    public async Task Main_window_opens_on_the_view_model_and_lists_the_engines_download()
    {
        _server.Slow = false;
        await AddAsync(hold: false);
        var (vm, window) = OpenWindow();
        try
        {
            await Until(() => vm.Connection == ConnectionState.Connected && vm.VisibleDownloads.Count == 1);
            window.UpdateLayout();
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
        var vm = NewViewModel();
        vm.Start();
        await Until(() => vm.Connection == ConnectionState.Connected);
        ulong? progressFor = null;
        vm.ProgressWindowRequested += id => progressFor = id;

        vm.AddUrlCommand.Execute(null);
        Assert.Equal("addurl", vm.ActiveModal);
        vm.AddUrlText = _server.Url;
        Assert.True(vm.StartAddedUrlCommand.CanExecute(null));
        vm.StartAddedUrlCommand.Execute(null);

        await Until(() => progressFor is not null);
        await UntilEngine(s => s.Downloads is [{ Status: "downloading" or "completed" } d] && d.Id == progressFor);
        // Another modal (the smart-categories intro) may open on its own once connected.
        Assert.NotEqual("addurl", vm.ActiveModal);
    }

    [AvaloniaFact]
    public async Task Resume_and_pause_commands_drive_the_engines_download()
    {
        await AddAsync(hold: true);
        var (vm, row) = await ConnectAsync();
        Assert.False(vm.PauseSelectedCommand.CanExecute(row));

        vm.ResumeSelectedCommand.Execute(row);
        await UntilEngine(s => s.Downloads[0].Status == "downloading");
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
        Assert.Equal("removeconfirm", vm.ActiveModal);
        vm.ConfirmRemoveCommand.Execute(null);

        await UntilEngine(s => s.Downloads.Count == 0);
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
            vm.SetViewCommand.Execute("scheduler");
            // Equal priorities list by id, so the first one is on top until it moves down.
            vm.SchedQueueDownCommand.Execute(vm.SchedulerQueueRows[0]);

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
        var vm = NewViewModel();
        vm.Start();
        await Until(() => vm.Connection == ConnectionState.Connected);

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
        vm.SaveSettingsCommand.Execute(null);
        await Until(() => vm.ActiveModal == null);

        var client = _daemon.Client();
        var engine = (await client.GetAppSnapshotAsync()).Settings;
        Assert.Equal((5u, "on", "chrome edge firefox safari", true),
            (engine.MaxConcurrentDownloads, engine.CategoryFoldersMode, engine.CaptureBrowsers, engine.DomesticRoutingEnabled));
        Assert.Equal(["MP3", "FLAC"], (await client.ListCategoriesAsync()).Categories.Single(c => c.Key == "music").Extensions);
        Assert.Equal(new ProxyChoice("manual", "http://127.0.0.1:3128", ["localhost", "example.com"], true).Signature,
            ProxyChoice.FromJson(await client.GetProxySettingsAsync()).Signature);
        Assert.False(new UiSettingsStore(Path.Combine(_home, ".config", "alvavan", "ui-settings.json")).Load().ConfirmBeforeDelete);

        // Reopened, the form shows what was saved; a blank password keeps the stored one.
        vm.OpenSettingsCommand.Execute(null);
        Assert.Equal((5, 5, false), (vm.EditMaxConcurrent, vm.SchedConcurrent, vm.EditCapBrave));
        await Until(() => vm.CategoryFoldersSupported && !vm.RoutingListsLoaded);
        Assert.Equal(("me", true, true, true), (vm.EditProxyUser, vm.ProxyHasStoredPassword, vm.EditDomesticRouting, vm.EditCategoryFoldersOn));
        vm.EditProxyBypass = "localhost";
        vm.SaveSettingsCommand.Execute(null);
        await Until(() => vm.ActiveModal == null);
        Assert.Equal(new ProxyChoice("manual", "http://127.0.0.1:3128", ["localhost"], true).Signature,
            ProxyChoice.FromJson(await client.GetProxySettingsAsync()).Signature);
    }
}
