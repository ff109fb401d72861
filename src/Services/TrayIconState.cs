namespace Alvavan.UI.Services;

/// <summary>What the tray icon shows: the queue's overall state, with a progress ring while
/// downloading or paused.</summary>
public enum TrayIconState
{
    Idle,
    Downloading,
    Paused,
    Complete,
    Error,
}
