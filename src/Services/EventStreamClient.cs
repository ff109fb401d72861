using System.IO;
using System.Text;
using System.Text.Json;
using Alvavan.UI.Models;

namespace Alvavan.UI.Services;

/// <summary>State of the UI's link to the download engine, as the main window shows it.</summary>
public enum ConnectionState
{
    Connecting,
    Connected,
    Disconnected,
}

/// <summary>
/// The engine's event stream: one connection to the engine's pipe, subscribed with an
/// "events.subscribe" request, on which the engine then writes one <see cref="EventEnvelopeDto"/>
/// per line. Events and the disconnect are raised on the reading thread.
/// </summary>
public sealed class EventStreamClient : IDisposable
{
    private readonly string _pipeName;
    private Stream? _pipe;

    /// <summary>A stream from the engine on <see cref="LocalEndpoints.PipeName"/>, or on another
    /// pipe when one is named.</summary>
    public EventStreamClient(string pipeName = LocalEndpoints.PipeName)
    {
        _pipeName = pipeName;
    }

    /// <summary>Receives one line per connect, disconnect and dropped event, for the UI log.</summary>
    public static Action<string>? Trace { get; set; }

    public event Action<EventEnvelopeDto>? EventReceived;

    /// <summary>Raised once when the stream ends, whatever ended it.</summary>
    public event Action? Disconnected;

    /// <summary>
    /// Connects and subscribes; returns once the engine has accepted the subscription, after
    /// which events arrive in the background. Throws <see cref="DaemonUnavailableException"/>
    /// when the engine can't be reached.
    /// </summary>
    public async Task ConnectAsync()
    {
        var pipe = await DaemonClient.ConnectAsync(_pipeName, CancellationToken.None).ConfigureAwait(false);
        var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
        try
        {
            await DaemonClient.ExchangeAsync(pipe, reader, "events.subscribe", null, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch
        {
            reader.Dispose();
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        Trace?.Invoke("event_stream_connected");
        _pipe = pipe;
        _ = Task.Run(() => ReadLoopAsync(pipe, reader));
    }

    /// <summary>Closes the connection, which ends the stream.</summary>
    public void Dispose() => _pipe?.Dispose();

    private async Task ReadLoopAsync(Stream pipe, StreamReader reader)
    {
        var reason = "closed";
        try
        {
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                EventEnvelopeDto? envelope;
                try
                {
                    envelope = JsonSerializer.Deserialize<EventEnvelopeDto>(line, Json.Options);
                }
                catch (JsonException)
                {
                    // One unreadable line is skipped; the stream itself is still good.
                    Trace?.Invoke("event_stream_bad_event");
                    continue;
                }
                if (envelope is not null)
                {
                    EventReceived?.Invoke(envelope);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            reason = ex.GetType().Name;
        }
        finally
        {
            reader.Dispose();
            await pipe.DisposeAsync().ConfigureAwait(false);
        }
        Trace?.Invoke("event_stream_disconnected " + reason);
        Disconnected?.Invoke();
    }
}
