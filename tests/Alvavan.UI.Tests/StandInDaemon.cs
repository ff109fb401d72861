using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.Tests;

/// <summary>The engine stand-in (stubs/daemon) run from its build output on a pipe of its own,
/// saving into a temp folder.</summary>
public sealed class StandInDaemon : IDisposable
{
    private readonly Process _process;

    public string Pipe { get; } = "pdmd-test-" + Guid.NewGuid().ToString("N")[..12];
    public string SaveDir { get; } = Directory.CreateTempSubdirectory("pdmd-test-").FullName;

    public StandInDaemon()
    {
        // bin/<configuration>/<tfm>/ of the tests; the stand-in builds to the same shape.
        var tfmDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = tfmDir;
        while (!File.Exists(Path.Combine(root.FullName, "Alvavan.slnx")))
        {
            root = root.Parent!;
        }
        var dll = Path.Combine(root.FullName, "stubs", "daemon", "bin", tfmDir.Parent!.Name, tfmDir.Name, "pdmd.dll");
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(dll);
        start.ArgumentList.Add("--pipe");
        start.ArgumentList.Add(Pipe);
        start.Environment["PDMD_SAVE_DIR"] = SaveDir;
        _process = Process.Start(start)!;
        // The first line says it listens.
        _process.StandardOutput.ReadLine();
    }

    public DaemonClient Client() => new(Pipe);

    /// <summary>Sends what the browser extension's native host sends (capture.browser, capture.batch_links).</summary>
    public async Task<System.Text.Json.JsonElement> SendAsHostAsync(string method, object payload)
    {
        await using var pipe = await DaemonClient.ConnectAsync(Pipe, default);
        using var reader = new StreamReader(pipe, leaveOpen: true);
        return await DaemonClient.ExchangeAsync(pipe, reader, method, payload, default);
    }

    public void Kill() => _process.Kill(entireProcessTree: true);

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            Kill();
        }
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(SaveDir, recursive: true);
    }
}

/// <summary>The events of a stream, awaited one kind at a time.</summary>
sealed class EventLog
{
    private readonly Channel<EventEnvelopeDto> _events = Channel.CreateUnbounded<EventEnvelopeDto>();

    public EventLog(EventStreamClient stream) => stream.EventReceived += e => _events.Writer.TryWrite(e);

    /// <summary>The next event of <paramref name="type"/> for the download; earlier other events are passed over.</summary>
    public async Task<EventEnvelopeDto> Next(string type, ulong downloadId)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        while (true)
        {
            var e = await _events.Reader.ReadAsync(timeout.Token);
            // A created event carries the whole download, whose id is "id".
            if (e.Type == type && (e.Payload.TryGetProperty("download_id", out var id) || e.Payload.TryGetProperty("id", out id))
                && id.GetUInt64() == downloadId)
            {
                return e;
            }
        }
    }
}

/// <summary>
/// A local HTTP server for one file that honours Range requests. While <see cref="Slow"/> is set
/// it trickles the body, so a download stays in flight long enough to be paused.
/// </summary>
public sealed class FileServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public byte[] Content { get; } = new byte[512 * 1024];
    public volatile bool Slow = true;
    public List<string> Ranges { get; } = [];
    public string Url => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/data.bin";

    public FileServer()
    {
        new Random(7).NextBytes(Content);
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var requestLine = await reader.ReadLineAsync() ?? "";
        long from = 0;
        string? range = null;
        while (await reader.ReadLineAsync() is { Length: > 0 } header)
        {
            if (header.StartsWith("Range: bytes=", StringComparison.OrdinalIgnoreCase))
            {
                range = header[13..];
                from = long.Parse(range.TrimEnd('-'));
                lock (Ranges)
                {
                    Ranges.Add(range);
                }
            }
        }
        var head = range is null
            ? $"HTTP/1.1 200 OK\r\nAccept-Ranges: bytes\r\nContent-Length: {Content.Length}\r\n"
            : $"HTTP/1.1 206 Partial Content\r\nContent-Range: bytes {from}-{Content.Length - 1}/{Content.Length}\r\nContent-Length: {Content.Length - from}\r\n";
        try
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head + "Connection: close\r\n\r\n"));
            if (requestLine.StartsWith("HEAD", StringComparison.Ordinal))
            {
                return;
            }
            for (var at = (int)from; at < Content.Length; at += 8192)
            {
                await stream.WriteAsync(Content.AsMemory(at, Math.Min(8192, Content.Length - at)));
                if (Slow)
                {
                    await Task.Delay(25);
                }
            }
        }
        catch (IOException)
        {
            // The download was paused: the engine closed the connection.
        }
    }

    public void Dispose() => _listener.Stop();
}
