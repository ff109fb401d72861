/*
 * Sends user feedback as a JSON post and reports how it ended. Callers check the message with
 * IsSendable and the reply address with IsValidReplyEmail, turn the form values into a normalized
 * submission with Build, then hand it to SendAsync. SendAsync maps the HTTP outcome to Sent,
 * Rejected or Unavailable. Calls share no state beyond the client factory.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;

namespace Alvavan.UI.Services;

public sealed class AppFeedbackService
{
    public const string Endpoint = "https://feedback.example/api/v1/app-feedback";
    public const int MaxMessageLength = 2000;
    public const int MinMessageLength = 3;
    private readonly Func<HttpClient> _clientFactory;

    public AppFeedbackService(Func<HttpClient>? clientFactory = null)
    {
        // The default client gives up after 20 seconds, and that timeout ends up as Unavailable in
        // SendAsync.
        _clientFactory = clientFactory ??
            (() => new HttpClient { Timeout = TimeSpan.FromSeconds(20) });
    }

    /// <summary>
    /// Trims the message, turns a blank reply email or blank diagnostics into null, and maps any
    /// channel other than exactly "beta" to "stable".
    /// </summary>
    public static AppFeedbackSubmission Build(
        FeedbackKind kind, string message, string? replyEmail,
        string appVersion, string channel, string uiLanguage,
        DistributionKind distribution, string? diagnostics,
        string? osVersionOverride = null) =>
        new(
            kind,
            (message ?? "").Trim(),
            string.IsNullOrWhiteSpace(replyEmail) ? null : replyEmail.Trim(),
            appVersion,
            channel == "beta" ? "beta" : "stable",
            uiLanguage,
            osVersionOverride ?? RuntimeInformation.OSDescription,
            distribution == DistributionKind.Store ? "store" : "direct",
            string.IsNullOrWhiteSpace(diagnostics) ? null : diagnostics);

    public static bool IsValidReplyEmail(string? email)
    {
        var value = (email ?? "").Trim();
        // A blank address passes, so sending without a reply address is allowed.
        if (value.Length == 0)
        {
            return true;
        }
        if (value.Contains(' ') || value.Contains('\t'))
        {
            return false;
        }
        // Requires at most 190 characters and a dotted host, so "me@localhost" fails.
        return value.Length <= 190 &&
            System.Net.Mail.MailAddress.TryCreate(value, out var address) &&
            address.Host.Contains('.');
    }

    public static bool IsSendable(string? message)
    {
        var trimmed = (message ?? "").Trim();
        // Length is checked after trimming, so "  hi  " counts as 2 characters and fails.
        return trimmed.Length >= MinMessageLength && trimmed.Length <= MaxMessageLength;
    }

    public async Task<FeedbackSendResult> SendAsync(
        AppFeedbackSubmission submission, CancellationToken ct = default)
    {
        try
        {
            // The client is disposed when the call ends, so the factory must hand over a new one
            // on each call.
            using var client = _clientFactory();
            // Only the first space-separated token goes into the user agent, so "3.5 beta" is sent
            // as "ALVAVAN/3.5".
            var baseVersion = submission.AppVersion.Split(' ')[0];
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"ALVAVAN/{baseVersion} (feedback)");
            var body = new Dictionary<string, string?>
            {
                ["kind"] = submission.KindCode,
                ["message"] = submission.Message,
                ["reply_email"] = submission.ReplyEmail,
                ["app_version"] = submission.AppVersion,
                ["channel"] = submission.Channel,
                ["ui_language"] = submission.UiLanguage,
                ["os_version"] = submission.OsVersion,
                ["distribution"] = submission.Distribution,
                ["diagnostics"] = submission.Diagnostics,
            };
            // ALVAVAN_FEEDBACK_URL points the post at another server, such as stubs/feedback here.
            var endpoint = Environment.GetEnvironmentVariable("ALVAVAN_FEEDBACK_URL") is { Length: > 0 } url
                ? url : Endpoint;
            using var response = await client
                .PostAsJsonAsync(endpoint, body, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return FeedbackSendResult.Sent;
            }
            var status = (int)response.StatusCode;
            // A 404 gives Rejected, while a 503 or any other non-success status gives Unavailable.
            return status >= 400 && status < 500
                ? FeedbackSendResult.Rejected
                : FeedbackSendResult.Unavailable;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates; a client timeout also cancels but
            // falls through to Unavailable.
            throw;
        }
        catch
        {
            // Network and other failures become Unavailable instead of throwing.
            return FeedbackSendResult.Unavailable;
        }
    }
}
