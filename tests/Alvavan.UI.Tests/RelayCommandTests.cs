/*
 * Tests RelayCommand's execute and can-execute handling and its logging of failed async commands.
 * Also checks how log text is sanitized and how UiSettingsStore saves, reloads and falls back to
 * defaults.
 */
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;
using Xunit;

namespace Alvavan.UI.Tests;

public class RelayCommandTests
{
    /// <summary>
    /// Captures the first logged line so the test can await it.
    /// </summary>
    private sealed class RecordingLog : IUiLogService
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test from resuming inline inside the
        /// Log call.
        /// </summary>
        public readonly TaskCompletionSource<string> Logged = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// TrySetResult keeps only the first line; later calls have no effect.
        /// </summary>
        public void Log(string @event, string? detail = null) => Logged.TrySetResult(@event + " " + detail);

        public string ReadRecent() => "";
    }

    [Fact]
    public void Can_execute_reads_the_parameter_and_is_asked_again_on_request()
    {
        var ran = new List<object?>();
        // The can-execute predicate receives the command parameter, so a string is allowed and
        // null is not.
        var command = new RelayCommand(p => ran.Add(p), p => p is string);
        var asked = 0;
        command.CanExecuteChanged += (_, _) => asked++;

        Assert.True(command.CanExecute("row"));
        Assert.False(command.CanExecute(null));
        command.Execute("row");
        command.RaiseCanExecuteChanged();

        Assert.Equal(new object?[] { "row" }, ran);
        Assert.Equal(1, asked);
        // Without a predicate, the command can always execute.
        Assert.True(new RelayCommand(() => { }).CanExecute(null));
    }

    [Fact]
    public async Task A_failing_async_command_is_logged_not_thrown()
    {
        var log = new RecordingLog();
        // Registers the recording log as the crash log, where the failed command is expected to be
        // written.
        CrashLog.Register(log);
        var command = RelayCommand.FromAsync(async () =>
        {
            // Yielding first makes the exception surface after an await, on the asynchronous path.
            await Task.Yield();
            throw new InvalidOperationException("secret detail");
        }, () => false);

        Assert.False(command.CanExecute(null));
        // Execute runs the delegate even though the predicate returns false; the failure still
        // reaches the log.
        command.Execute(null);

        var line = await log.Logged.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Only the event and the exception type are logged. The message "secret detail" is left
        // out.
        Assert.Equal("command_failed InvalidOperationException", line);
    }

    [Fact]
    public void Log_details_lose_line_breaks_url_paths_and_file_paths()
        => Assert.Equal("fetch https://cdn.example to <path> retry=2 as <path>",
            LogSanitizer.SanitizeMessage("fetch https://cdn.example/f.zip?sig=1 to /home/u/f.zip\nretry=2 as C:\\Users\\u\\f.zip"));

    [Fact]
    public void Settings_store_round_trips_and_falls_back_to_defaults()
    {
        // A unique temporary folder keeps runs from sharing a settings file.
        var dir = Path.Combine(Path.GetTempPath(), "alvavan-test-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(dir, "ui-settings.json");
        try
        {
            var store = new UiSettingsStore(path);
            Assert.False(store.HasStoredSettings);
            // With no file yet, Load returns the defaults, whose language is "fa".
            Assert.Equal("fa", store.Load().Language);

            store.Save(store.Load() with { Language = "de", ReportQuotaGb = 50, ShowTrayIcon = false });
            var loaded = new UiSettingsStore(path).Load();
            Assert.True(store.HasStoredSettings);
            // NotifyOnFailed was not changed and keeps its default of true through the round trip.
            Assert.Equal(("de", 50.0, false, true), (loaded.Language, loaded.ReportQuotaGb, loaded.ShowTrayIcon, loaded.NotifyOnFailed));

            // A corrupt file makes Load fall back to the defaults instead of throwing.
            File.WriteAllText(path, "{ not json");
            Assert.Equal("fa", store.Load().Language);
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
