/*
 * Checks AppStateStore against a live daemon event stream, then checks DownloadCollection.SyncTo
 * on its own. The first test hooks the store to the stream, connects, and loads a snapshot. It
 * then takes one download through progress, pause, resume, completion and removal. At each step it
 * awaits the matching event in its own log, so a row is read only after the store has applied that
 * event. The second test checks that a reordered, shorter list is reached by moves and removals.
 */
using System.Collections.Specialized;
using Alvavan.UI.Models;
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;
using Xunit;

namespace Alvavan.UI.Tests;

public class DaemonStoreTests
{
    [Fact]
    public async Task Store_follows_a_download_from_the_snapshot_through_its_events_to_removal()
    {
        using var daemon = new StandInDaemon();
        using var server = new FileServer();
        var client = daemon.Client();
        var store = new AppStateStore();
        var stream = new EventStreamClient(daemon.Pipe);
        // The store hears each event before the test's log does.
        stream.EventReceived += store.ApplyEvent;
        var events = new EventLog(stream);
        await stream.ConnectAsync();
        // Connecting before loading the snapshot means no event raised between the two steps is
        // lost to the store.
        store.LoadSnapshot(await client.GetAppSnapshotAsync());
        Assert.True(store.IsConnected);
        Assert.Empty(store.Downloads);

        var capture = await client.AddUrlAsync(server.Url);
        var id = (await client.ConfirmDownloadAsync(capture.GetProperty("capture_id").GetUInt64()))
            .GetProperty("download_id").GetUInt64();
        await events.Next("download_progress", id);
        // This row object is kept for the rest of the test, so the store must update rows in place
        // rather than replace them.
        var row = store.RowById(id)!;
        Assert.Equal("downloading", row.Status);
        Assert.Equal((long?)server.Content.Length, row.TotalBytes);

        await client.PauseDownloadAsync(id);
        await events.Next("download_paused", id);
        Assert.Equal("paused", row.Status);
        Assert.Equal(0, row.SpeedBps);

        // The slowed server held the download in progress long enough to pause it; at full speed
        // the resume runs to completion.
        server.Slow = false;
        var completed = new TaskCompletionSource<DownloadItemViewModel>();
        // Subscribed before the resume, so a quick completion is still caught.
        store.DownloadCompleted += r => completed.TrySetResult(r);
        await client.ResumeDownloadNowAsync(id);
        // A completion that never comes fails the test after 15 seconds instead of hanging it.
        Assert.Same(row, await completed.Task.WaitAsync(TimeSpan.FromSeconds(15)));
        Assert.Equal(server.Content.Length, row.DownloadedBytes);
        // The usage report counts it from the started and completed events' times.
        var report = UsageReport.Compute([.. store.Downloads.Select(d => d.ToUsageRow())], ReportPeriod.ThisMonth, DateTime.Now, jalali: false);
        Assert.Equal(1, report.FilesCompleted);
        Assert.True(report.AvgSpeedBps > 0);

        await client.RemoveDownloadAsync(id, true, "permanent");
        await events.Next("download_removed", id);
        Assert.Null(store.RowById(id));
    }

    [Fact]
    public void SyncTo_reorders_in_place_and_drops_rows_no_longer_listed()
    {
        // The later resync keeps the rows with ids 4, 1 and 3 in that order and drops id 2.
        var rows = Enumerable.Range(1, 4).Select(i => new DownloadItemViewModel(new DownloadSummaryDto(
            (ulong)i, $"https://example.com/{i}.zip", $"{i}.zip", "/tmp", "queued", null, 0, i, null, null, 0,
            null, null, 1, false, false, false))).ToArray();
        var list = new DownloadCollection();
        list.SyncTo(rows);
        // Changes are recorded only after the first fill, so that fill's notifications are not
        // counted.
        var changes = new List<NotifyCollectionChangedAction>();
        list.CollectionChanged += (_, e) => changes.Add(e.Action);

        list.SyncTo([rows[3], rows[0], rows[2]]);

        Assert.Equal(new[] { rows[3], rows[0], rows[2] }, list);
        // No Reset means the new order was reached by single moves and removals.
        Assert.DoesNotContain(NotifyCollectionChangedAction.Reset, changes);
    }
}
