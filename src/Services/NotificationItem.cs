namespace Alvavan.UI.Services;

/// <summary>
/// What the notification sink is asked to surface.
/// </summary>
public enum NotificationKind
{
    /// <summary>A download finished.</summary>
    Success,

    /// <summary>A download failed.</summary>
    Error,

    /// <summary>Something needs attention: the daemon disconnected, a security warning.</summary>
    Warning,

    /// <summary>Plain information.</summary>
    Info,

    /// <summary>Capture arrived while the main window was hidden.</summary>
    ServicedInBackground,
}

/// <summary>
/// One notification, with both the short form an in-window banner wants and the longer
/// form an OS notification wants.
/// </summary>
/// <param name="Kind">What happened.</param>
/// <param name="Title">Short headline.</param>
/// <param name="Message">Longer body, filename included where there is one.</param>
/// <param name="AlwaysOs">
/// Show an OS notification even when the window is in front — true for
/// <see cref="NotificationKind.ServicedInBackground"/> only, since "serviced in
/// background" is meaningless if it never happens where the user can see it.
/// </param>
/// <param name="IsSecurity">A security warning, delivered whatever the user's notification
/// preferences.</param>
public readonly record struct NotificationItem(
    NotificationKind Kind,
    string Title,
    string Message,
    bool AlwaysOs = false,
    bool IsSecurity = false);
