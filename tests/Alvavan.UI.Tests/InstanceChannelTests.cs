/*
 * Tests the channel that a second launch uses to hand its command line to the instance already
 * running. Serve starts a server whose callback completes a TaskCompletionSource, so a test can
 * await the first delivered signal with a timeout. Continuations run asynchronously, so the test's
 * code does not run on the server's delivery thread. The cases cover delivering an add-url signal,
 * which switch wins, and reusing the endpoint after its owner stops.
 */
using Alvavan.UI.Services;
using Xunit;

namespace Alvavan.UI.Tests;

public class InstanceChannelTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    private static (InstanceChannel Channel, Task<InstanceSignal> Received) Serve()
    {
        var received = new TaskCompletionSource<InstanceSignal>(TaskCreationOptions.RunContinuationsAsynchronously);
        var channel = new InstanceChannel();
        channel.StartServer(s => received.TrySetResult(s));
        return (channel, received.Task);
    }

    [Fact]
    public async Task A_second_launch_hands_its_add_url_to_the_running_instance()
    {
        var (channel, received) = Serve();
        using (channel)
        {
            var signal = InstanceSignal.FromOptions(StartupOptions.Parse(["--add-url", "https://example.com/a.zip"]));
            Assert.True(InstanceChannel.TrySend(signal, Wait));
            Assert.Equal(new InstanceSignal(InstanceSignalKind.AddUrl, "https://example.com/a.zip"),
                await received.WaitAsync(Wait));
        }
    }

    /// <summary>
    /// Capture and progress both win over add-url, a blank URL falls back to Show, and a switch
    /// with no payload also gives Show.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--capture", "--add-url", "https://example.com/a" }, InstanceSignalKind.Capture)]
    [InlineData(new[] { "--progress", "7", "--add-url", "https://example.com/a" }, InstanceSignalKind.Progress)]
    [InlineData(new[] { "--add-url", " " }, InstanceSignalKind.Show)]
    [InlineData(new[] { "--minimized" }, InstanceSignalKind.Show)]
    public void Each_launch_sends_one_signal_by_switch_precedence(string[] args, InstanceSignalKind kind)
        => Assert.Equal(kind, InstanceSignal.FromOptions(StartupOptions.Parse(args)).Kind);

    [Fact]
    public async Task A_stopped_channel_frees_the_endpoint_for_the_next_owner()
    {
        var (first, _) = Serve();
        Assert.True(first.StopAndWait(Wait));
        first.Dispose();
        // With the first owner gone and no second server yet, a send returns false within the
        // short timeout.
        Assert.False(InstanceChannel.TrySend(new InstanceSignal(InstanceSignalKind.Show), TimeSpan.FromMilliseconds(300)));

        var (second, received) = Serve();
        using (second)
        {
            Assert.True(InstanceChannel.TrySend(new InstanceSignal(InstanceSignalKind.Progress, ProgressDownloadId: 42), Wait));
            Assert.Equal(42UL, (await received.WaitAsync(Wait)).ProgressDownloadId);
        }
    }
}
