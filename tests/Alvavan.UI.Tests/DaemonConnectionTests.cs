/*
 * Tests the client side of the engine's pipe protocol against an engine process and a local file
 * server. The first test follows one download's whole lifecycle through request replies and the
 * event stream. The second checks that an engine error code and a missing engine each surface as
 * their own exception. The third checks that the stream notices when the engine exits. Events are
 * awaited for one download id in the order the engine emits them.
 */
using Alvavan.UI.Services;
using Xunit;

namespace Alvavan.UI.Tests;

public class DaemonConnectionTests
{
    [Fact]
    public async Task Download_is_added_paused_resumed_by_range_completed_and_removed_with_its_file()
    {
        using var daemon = new StandInDaemon();
        using var server = new FileServer();
        var client = daemon.Client();
        // The event stream uses its own connection, separate from the request client. The log is
        // attached before connecting, so events are collected from the start.
        var stream = new EventStreamClient(daemon.Pipe);
        var events = new EventLog(stream);
        await stream.ConnectAsync();

        var capture = await client.AddUrlAsync(server.Url);
        // Confirming the capture turns it into a download with its own id.
        var confirmed = await client.ConfirmDownloadAsync(capture.GetProperty("capture_id").GetUInt64());
        var id = confirmed.GetProperty("download_id").GetUInt64();
        // Turning retries off sends no count, a JSON null, which keeps the download's own.
        await client.SetDownloadRetryPolicyAsync(id, false, null);
        var policy = await client.GetDownloadRetryPolicyAsync(id);
        Assert.False(policy.GetProperty("auto_retry_enabled").GetBoolean());
        // max_retries keeps its earlier value of 3 because null was sent.
        Assert.Equal(3, policy.GetProperty("max_retries").GetInt64());
        await events.Next("download_created", id);
        await events.Next("download_started", id);
        var progress = await events.Next("download_progress", id);
        // The progress event already carries the full size of the served file.
        Assert.Equal(server.Content.Length, progress.Payload.GetProperty("total_size").GetInt64());

        await client.PauseDownloadAsync(id);
        await events.Next("download_paused", id);
        server.Slow = false;
        // Slow was turned off first, so the remaining bytes arrive quickly after the resume.
        await client.ResumeDownloadNowAsync(id);
        await events.Next("download_resumed", id);
        var done = await events.Next("download_completed", id);

        var file = Path.Combine(daemon.SaveDir, "data.bin");
        Assert.Equal(server.Content.Length, done.Payload.GetProperty("bytes_written").GetInt64());
        Assert.Equal(server.Content, await File.ReadAllBytesAsync(file));
        // The resume asked only for the bytes it did not have.
        Assert.Single(server.Ranges);
        // The one Range request does not start at byte 0.
        Assert.NotEqual("0-", server.Ranges[0]);
        Assert.Equal(file, (await client.ResolveDownloadFileAsync(id)).GetProperty("path").GetString());

        // This removal also deletes the downloaded file, as the asserts that follow show.
        await client.RemoveDownloadAsync(id, true, "permanent");
        await events.Next("download_removed", id);
        Assert.False(File.Exists(file));
        Assert.Empty((await client.GetAppSnapshotAsync()).Downloads);
    }

    [Fact]
    public async Task Engine_refusals_carry_its_code_and_a_missing_engine_is_unavailable()
    {
        using var daemon = new StandInDaemon();
        var error = await Assert.ThrowsAsync<DaemonErrorException>(() => daemon.Client().PauseDownloadAsync(4242));
        // The engine's error code becomes the exception message.
        Assert.Equal("download_not_found", error.Message);

        // A random pipe name that no engine listens on.
        var missing = new DaemonClient("pdmd-test-nobody-" + Guid.NewGuid().ToString("N"));
        var unavailable = await Assert.ThrowsAsync<DaemonUnavailableException>(() => missing.GetAppSnapshotAsync());
        Assert.False(string.IsNullOrWhiteSpace(unavailable.Message));
    }

    [Fact]
    public async Task Event_stream_reports_the_engine_going_away()
    {
        using var daemon = new StandInDaemon();
        var stream = new EventStreamClient(daemon.Pipe);
        var gone = new TaskCompletionSource();
        stream.Disconnected += () => gone.TrySetResult();
        await stream.ConnectAsync();
        Assert.False(gone.Task.IsCompleted);

        // Killing the engine closes its pipe, and Disconnected must fire within ten seconds.
        daemon.Kill();
        await gone.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
