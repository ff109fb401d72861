namespace Alvavan.UI.Services;

public enum FeedbackKind { Bug, Idea }

/// <summary>
/// What the feedback form submits.
/// </summary>
public sealed record AppFeedbackSubmission(
    FeedbackKind Kind,
    string? Message,
    string? ReplyEmail,
    string AppVersion,
    string Channel,
    string UiLanguage,
    string OsVersion,
    string Distribution,
    string Diagnostics)
{
    /// <summary>
    /// Every kind other than Bug maps to "idea".
    /// </summary>
    public string KindCode => Kind == FeedbackKind.Bug ? "bug" : "idea";

}

/// <summary>How a feedback submission ended.</summary>
public enum FeedbackSendResult
{
    Sent,
    Rejected,
    Unavailable,
}
