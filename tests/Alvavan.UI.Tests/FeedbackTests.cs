/*
 * Tests AppFeedbackService's input checks and its sending. The validation tests call the static
 * helpers directly. The sending tests give the service a client factory whose handler rewrites
 * each request's scheme, host and port but keeps its path. The endpoint constant is therefore
 * exercised against a local HttpListener. LocalServer answers every request with one fixed status
 * and records the path, user agent and body it received. That lets a test map HTTP statuses to
 * FeedbackSendResult values and inspect the JSON that was sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Alvavan.UI.Services;
using Xunit;

namespace Alvavan.UI.Tests;

public class FeedbackTests
{
    /// <summary>
    /// Blank passes because a reply address is optional, and surrounding spaces are accepted. An
    /// address with no dot after the @, or with a space inside, is refused.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("  me@example.org ", true)]
    [InlineData("me@localhost", false)]
    [InlineData("me @example.org", false)]
    [InlineData("not-an-address", false)]
    public void Reply_email_is_optional_but_must_be_a_dotted_address(string email, bool valid)
        => Assert.Equal(valid, AppFeedbackService.IsValidReplyEmail(email));

    [Fact]
    public void Message_length_is_checked_after_trimming()
    {
        // "  hi  " trims to two characters and is refused, while "hey" with three passes, so the
        // lower limit is applied to the trimmed text.
        Assert.False(AppFeedbackService.IsSendable("  hi  "));
        Assert.True(AppFeedbackService.IsSendable("hey"));
        // One character past MaxMessageLength is refused.
        Assert.False(AppFeedbackService.IsSendable(new string('x', AppFeedbackService.MaxMessageLength + 1)));
    }

    [Fact]
    public async Task Feedback_reaches_the_endpoint_and_reads_as_sent()
    {
        using var server = new LocalServer(HttpStatusCode.OK);
        var service = new AppFeedbackService(server.ClientFactory);
        // The message is padded with spaces so the body can show that Build trims it.
        var submission = AppFeedbackService.Build(FeedbackKind.Idea, "  a clear idea  ", "me@example.org",
            "3.5 beta", "beta", "en", DistributionKind.Direct, null, "Linux test");

        Assert.Equal(FeedbackSendResult.Sent, await service.SendAsync(submission));

        // Single fails if the service sent nothing or sent more than once.
        var (path, userAgent, body) = server.Requests.Single();
        // Only the path is compared, because the handler has replaced the endpoint's host.
        Assert.Equal(new Uri(AppFeedbackService.Endpoint).AbsolutePath, path);
        // From the version "3.5 beta", only "3.5" follows the slash in the user agent.
        Assert.StartsWith("ALVAVAN/3.5", userAgent);
        using var doc = JsonDocument.Parse(body);
        Assert.Equal("idea", doc.RootElement.GetProperty("kind").GetString());
        Assert.Equal("a clear idea", doc.RootElement.GetProperty("message").GetString());
        Assert.Equal(JsonValueKind.Null, doc.RootElement.GetProperty("diagnostics").ValueKind);
    }

    /// <summary>
    /// 422 maps to Rejected and 503 to Unavailable, so a caller can tell a refused submission from
    /// a server that is down.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.UnprocessableEntity, FeedbackSendResult.Rejected)]
    [InlineData(HttpStatusCode.ServiceUnavailable, FeedbackSendResult.Unavailable)]
    public async Task Server_refusals_and_outages_are_told_apart(HttpStatusCode status, FeedbackSendResult expected)
    {
        using var server = new LocalServer(status);
        var service = new AppFeedbackService(server.ClientFactory);
        var submission = AppFeedbackService.Build(FeedbackKind.Bug, "it broke", null, "3.5", "stable", "en",
            DistributionKind.Direct, null);
        Assert.Equal(expected, await service.SendAsync(submission));
    }

    [Fact]
    public async Task No_server_listening_reads_as_unavailable()
    {
        // FreePort releases its probe, so nothing listens on this port. The refused connection
        // comes back as Unavailable instead of an exception.
        var port = LocalServer.FreePort();
        var service = new AppFeedbackService(() => new HttpClient(new ToLocalHost(port)));
        var submission = AppFeedbackService.Build(FeedbackKind.Bug, "it broke", null, "3.5", "stable", "en",
            DistributionKind.Direct, null);
        Assert.Equal(FeedbackSendResult.Unavailable, await service.SendAsync(submission));
    }

    /// <summary>Sends every request to this machine's port, keeping the endpoint's path: the
    /// endpoint stays the service's constant, only the host changes.</summary>
    private sealed class ToLocalHost(int port) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // UriBuilder keeps the original path and query and replaces only the scheme, host and
            // port.
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>An HTTP server on a free local port that answers every request with one status
    /// and records what it received.</summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly int _port = FreePort();

        public LocalServer(HttpStatusCode status)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            // The accept loop runs on the thread pool until the listener stops; once Close is
            // called, GetContextAsync throws and the loop returns.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }
                    // The request is recorded before the response is closed, so it is already in
                    // Requests when the client's SendAsync returns.
                    using var reader = new StreamReader(context.Request.InputStream);
                    Requests.Add((context.Request.Url!.AbsolutePath, context.Request.UserAgent ?? "", await reader.ReadToEndAsync()));
                    context.Response.StatusCode = (int)status;
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// A concurrent bag, because the accept loop adds entries while the test thread reads them.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentBag<(string Path, string UserAgent, string Body)> Requests { get; } = new();

        public Func<HttpClient> ClientFactory => () => new HttpClient(new ToLocalHost(_port));

        /// <summary>
        /// Binding to port 0 makes the operating system pick a free port, which is read and then
        /// released.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Closing the listener ends the pending accept, which lets the background loop exit.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
