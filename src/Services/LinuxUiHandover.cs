namespace Alvavan.UI.Services;

/// <summary>
/// The UI's side of the update hand-over: letting go of the single-instance
/// lock for the new UI, and taking it back after a rollback.
/// </summary>
public interface ILinuxUiHandover
{
    /// <summary>Releases the single-instance lock. Returns false if it could
    /// not be released, which stops the switch.</summary>
    bool Release();

    /// <summary>
    /// Takes the lock back after a rollback. Returns false while another UI
    /// holds it.
    /// </summary>
    bool Reacquire();
}

/// <summary>
/// Holds the running UI's hand-over instance.
/// </summary>
public static class LinuxUiHandoverRegistry
{
    /// <summary>
    /// Null when no UI has registered; Apply then runs with no lock to hand over.
    /// </summary>
    public static ILinuxUiHandover? Current { get; set; }
}
