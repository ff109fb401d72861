using System.IO;
using System.IO.Pipes;
using System.Text.Json;

namespace Alvavan.UI.Services;

/// <summary>
/// The single-instance hand-off: the instance holding <see cref="SingleInstanceGuard"/> listens on
/// a local pipe (a socket beside the guard's lock in <see cref="LocalEndpoints.RuntimeDir"/>; a
/// per-user pipe name on Windows), and a later launch sends it one <see cref="InstanceSignal"/> as a
/// JSON line, then exits. Only the current user can connect.
/// </summary>
public sealed class InstanceChannel : IDisposable
{
    private CancellationTokenSource? _stop;
    private Task? _server;

    private static string PipeName() => OperatingSystem.IsWindows()
        ? SingleInstanceGuard.UiName + "-" + Environment.UserName
        : Path.Combine(LocalEndpoints.RuntimeDir(), SingleInstanceGuard.UiName + ".sock");

    /// <summary>Delivers one signal to the running instance; false when none answered within
    /// <paramref name="timeout"/> or the write failed.</summary>
    public static bool TrySend(InstanceSignal signal, TimeSpan timeout)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName(), PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(timeout);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(JsonSerializer.Serialize(signal));
            writer.Flush();
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Serves later launches on a pool thread, one connection at a time, handing each signal to
    /// <paramref name="onSignal"/> on that thread. A connection that breaks or sends no readable
    /// signal is dropped; if the pipe can't be created at all, the server ends.
    /// </summary>
    public void StartServer(Action<InstanceSignal> onSignal)
    {
        var stop = new CancellationTokenSource();
        _stop = stop;
        _server = Task.Run(() => ServeAsync(onSignal, stop.Token));
    }

    private static async Task ServeAsync(Action<InstanceSignal> onSignal, CancellationToken stop)
    {
        var name = PipeName();
        while (!stop.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return;
            }

            InstanceSignal? signal = null;
            using (pipe)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(stop).ConfigureAwait(false);
                    using var reader = new StreamReader(pipe);
                    var line = await reader.ReadLineAsync(stop).ConfigureAwait(false);
                    if (line is not null) signal = JsonSerializer.Deserialize<InstanceSignal>(line);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception e) when (e is IOException or JsonException)
                {
                }
            }
            if (signal is not null) onSignal(signal);
        }
    }

    /// <summary>Stops serving and waits for the server to close its pipe; false when it did not
    /// within <paramref name="timeout"/>. A channel never started counts as stopped.</summary>
    public bool StopAndWait(TimeSpan timeout)
    {
        _stop?.Cancel();
        return _server is null || _server.Wait(timeout);
    }

    public void Dispose()
    {
        StopAndWait(TimeSpan.FromSeconds(1));
        _stop?.Dispose();
    }
}
