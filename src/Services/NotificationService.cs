namespace Alvavan.UI.Services;

/// <summary>
/// The user's notification preferences, snapshotted from <see cref="UiSettings"/>.
/// </summary>
public readonly record struct NotificationSettings(
    bool Enabled, bool OnCompleted, bool OnFailed, bool OnDaemonDisconnect)
{
    /// <summary>
    /// Everything on; in effect until a caller assigns Settings.
    /// </summary>
    public static NotificationSettings Default => new(true, true, true, true);

    public static NotificationSettings FromUiSettings(UiSettings s) =>
        new(s.NotificationsEnabled, s.NotifyOnCompleted, s.NotifyOnFailed, s.NotifyOnDaemonDisconnect);
}

/// <summary>
/// Localized notification strings, resolved by the caller. Placeholders:
/// <c>{0}</c> filename for completed; <c>{0}</c> filename, <c>{1}</c>
/// safe error detail for failed body.
/// </summary>
public readonly record struct NotificationStrings(
    string CompletedTitle,
    string CompletedBody,
    string FailedTitle,
    string FailedBody,
    string DisconnectTitle,
    string DisconnectBody);

/// <summary>
/// Local user notification surface. Every method is
/// fire-and-forget: never throws, never retries, never starts work,
/// never writes state. Best-effort, no delivery/action tracking.
/// </summary>
public interface INotificationService
{
    void ShowDownloadCompleted(string filename);
    void ShowDownloadFailed(string filename, string errorCode, string errorMessage);
    void ShowDaemonDisconnected();
    void ShowInfo(string title, string message);
    /// <summary>Security-critical alert. Defaults to a plain informational item.</summary>
    void ShowSecurityWarning(string title, string message) => ShowInfo(title, message);
}

/// <summary>
/// Production <see cref="INotificationService"/>. Filters
/// by <see cref="Settings"/>, applies the daemon-disconnect cooldown,
/// redacts sensitive text, and hands deliverable items to the injectable
/// <c>sink</c>.
/// </summary>
public sealed class NotificationService : INotificationService
{
    private readonly Action<NotificationItem> _sink;
    private readonly Func<DateTime> _clock;
    private readonly Func<NotificationStrings> _strings;

    /// <summary>
    /// Time of the last disconnect actually delivered; null until the first one, so the first
    /// disconnect is never held back.
    /// </summary>
    private DateTime? _lastDisconnect;

    public TimeSpan DisconnectCooldown { get; init; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Read on every call, so a new value applies to the next notification without rebuilding the
    /// service.
    /// </summary>
    public NotificationSettings Settings { get; set; } = NotificationSettings.Default;

    /// <param name="sink">Called for each deliverable, redacted notification.</param>
    /// <param name="strings">Returns the localized notification strings for the current culture.</param>
    /// <param name="clock">Called once per <see cref="ShowDaemonDisconnected"/> for the cooldown check (UTC). Defaults to <see cref="DateTime.UtcNow"/>.</param>
    public NotificationService(
        Action<NotificationItem> sink,
        Func<NotificationStrings> strings,
        Func<DateTime>? clock = null)
    {
        _sink = sink;
        _strings = strings;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public void ShowDownloadCompleted(string filename)
    {
        if (!Settings.Enabled || !Settings.OnCompleted)
            return;
        var strings = _strings();
        var item = new NotificationItem(
            NotificationKind.Success,
            strings.CompletedTitle,
            Format(strings.CompletedBody, SafeFilename(filename)));
        _sink(item);
    }

    public void ShowDownloadFailed(string filename, string errorCode, string errorMessage)
    {
        if (!Settings.Enabled || !Settings.OnFailed)
            return;
        var strings = _strings();
        var detail = SafeErrorDetail(errorCode, errorMessage);
        var item = new NotificationItem(
            NotificationKind.Error,
            strings.FailedTitle,
            Format(strings.FailedBody, SafeFilename(filename), detail));
        _sink(item);
    }

    public void ShowDaemonDisconnected()
    {
        if (!Settings.Enabled || !Settings.OnDaemonDisconnect)
            return;

        // Example with the 3-minute default: delivered at 10:00, a call at 10:02 is dropped
        // without moving the window, and one at 10:03 is delivered. A clock that steps backwards
        // gives a negative gap and is dropped too.
        var now = _clock();
        if (_lastDisconnect is DateTime last && now - last < DisconnectCooldown)
            return;
        _lastDisconnect = now;

        // Strings are resolved only after both gates pass, so suppressed calls never reach the
        // provider.
        var strings = _strings();
        var item = new NotificationItem(
            NotificationKind.Warning,
            strings.DisconnectTitle,
            strings.DisconnectBody);
        _sink(item);
    }

    public void ShowInfo(string title, string message)
    {
        // Not filtered by Settings; only redaction applies.
        var item = new NotificationItem(NotificationKind.Info, Redact(title), Redact(message));
        _sink(item);
    }

    public void ShowSecurityWarning(string title, string message)
    {
        // Security warnings are not gated by the user's notification preferences.
        _sink(new NotificationItem(NotificationKind.Warning, Redact(title), Redact(message), IsSecurity: true));
    }

    private static string SafeFilename(string filename)
    {
        if (string.IsNullOrWhiteSpace(filename))
            return "";
        // Both separators are folded to '/' because Path.GetFileName treats '\' as a separator
        // only on Windows. Example: "C:\dl\a.mp4" becomes "a.mp4".
        var normalized = filename.Replace('\\', '/');
        var slash = normalized.LastIndexOf('/');
        if (slash >= 0)
            normalized = normalized[(slash + 1)..];
        // Redact still runs, so any space-separated part of the name holding '&', '=' or '?' is
        // dropped; "a=b.mp4" becomes "".
        return Redact(Path.GetFileName(normalized));
    }

    private static string SafeErrorDetail(string errorCode, string errorMessage)
    {
        var code = string.IsNullOrWhiteSpace(errorCode) ? "" : Redact(errorCode.Trim());
        var message = string.IsNullOrWhiteSpace(errorMessage) ? "" : Redact(errorMessage);
        // Examples: (" E42 ", "disk full") gives "E42 — disk full"; ("", "disk full") gives "disk
        // full"; both blank gives "".
        if (code.Length > 0 && message.Length > 0)
            return $"{code} — {message}";
        return code.Length > 0 ? code : message;
    }

    /// <summary>
    /// Drops tokens that look like a URL, a query string, a filesystem
    /// path, or a drive-qualified name. Caps the result at 160 characters.
    /// Used for all notification text.
    /// </summary>
    private static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        // Splits on spaces only, so tokens joined by tabs or newlines are judged as one. Example:
        // "see C:\temp\a.log now" becomes "see now".
        var kept = text
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(tok => !LooksUnsafe(tok));

        var result = string.Join(' ', kept).Trim();
        // The cap counts UTF-16 units and applies after unsafe tokens are dropped.
        return result.Length <= 160 ? result : result[..160];
    }

    /// <summary>
    /// The last test catches drive prefixes such as "C:", and also any other token whose second
    /// character is a colon after a letter.
    /// </summary>
    private static bool LooksUnsafe(string token) =>
        token.Contains("://", StringComparison.Ordinal)
        || token.Contains('?', StringComparison.Ordinal)
        || token.Contains('&', StringComparison.Ordinal)
        || token.Contains('=', StringComparison.Ordinal)
        || token.Contains('\\', StringComparison.Ordinal)
        || token.Contains('/', StringComparison.Ordinal)
        || (token.Length >= 2 && char.IsLetter(token[0]) && token[1] == ':');

    /// <summary>
    /// Defensive formatting: tolerates a template with an off-shape number of
    /// placeholders. Returns the template literal on <see cref="FormatException"/>
    /// rather than crashing the producing flow.
    /// </summary>
    private static string Format(string template, params object[] args)
    {
        try
        {
            // A template such as "{0} failed: {2}" given two arguments throws FormatException here
            // and is shown verbatim.
            return string.Format(template, args);
        }
        catch (FormatException)
        {
            return template;
        }
    }
}
