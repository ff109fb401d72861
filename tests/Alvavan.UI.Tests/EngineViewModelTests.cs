using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;
using Avalonia.Threading;
using Xunit;

namespace Alvavan.UI.Tests;

/// <summary>
/// The main window and its view model built as App builds them, against the engine stand-in on a
/// pipe of its own. The view model writes its settings and log under a scratch HOME, and sets
/// UiCulture.Lang, so the tests built on it run in the non-parallel collection.
/// </summary>
public abstract class EngineViewModelTests : IDisposable
{
    protected readonly string _home = Directory.CreateTempSubdirectory("alvavan-home-").FullName;
    private readonly Dictionary<string, string?> _saved = new();
    protected readonly StandInDaemon _daemon;
    protected readonly FileServer _server = new();

    protected EngineViewModelTests()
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
    protected MainWindowViewModel NewViewModel() => new(
        _daemon.Client(),
        new AppStateStore(a => Dispatcher.UIThread.Post(a)), true,
        a => Dispatcher.UIThread.Post(a), new UiSettingsStore(),
        null, null, new UiLogService(null), null, null, null, null, null, null, null,
        () => new EventStreamClient(_daemon.Pipe));

    /// <summary>A started view model in its shown main window, as App opens them.</summary>
    protected (MainWindowViewModel Vm, MainWindow Window) OpenWindow()
    {
        var vm = NewViewModel();
        var window = new MainWindow { DataContext = vm };
        vm.AttachWindow(window);
        vm.Start();
        window.Show();
        return (vm, window);
    }

    /// <summary>Adds the served file (or <paramref name="url"/>) to the engine directly; <paramref name="hold"/> keeps it paused.</summary>
    protected async Task<ulong> AddAsync(bool hold, string? url = null)
    {
        var client = _daemon.Client();
        var capture = await client.AddUrlAsync(url ?? _server.Url);
        var confirmed = await client.ConfirmDownloadAsync(capture.GetProperty("capture_id").GetUInt64(), queuesOnly: hold);
        return confirmed.GetProperty("download_id").GetUInt64();
    }

    /// <summary>A started view model once it lists the engine's one download.</summary>
    protected async Task<(MainWindowViewModel Vm, DownloadItemViewModel Row)> ConnectAsync()
    {
        var vm = await StartedAsync(vm => vm.Downloads.Count == 1);
        return (vm, vm.Downloads[0]);
    }

    /// <summary>A started view model once it is connected and <paramref name="ready"/> holds.</summary>
    protected async Task<MainWindowViewModel> StartedAsync(Func<MainWindowViewModel, bool>? ready = null)
    {
        var vm = NewViewModel();
        vm.Start();
        await Until(() => vm.Connection == ConnectionState.Connected && (ready?.Invoke(vm) ?? true));
        return vm;
    }

    protected static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>Polls the engine until its state passes <paramref name="check"/>.</summary>
    protected async Task UntilEngine(Func<Models.AppSnapshotDto, bool> check)
    {
        var client = _daemon.Client();
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!check(await client.GetAppSnapshotAsync()))
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }
}
