namespace Alvavan.UI.Services;

/// <summary>
/// Explicit opt-out no-op: never attempts delivery, so
/// <see cref="NotificationService"/> remains safe in tests, headless
/// contexts, and test-constructed <see cref="AppState"/> instances.
/// Returns false — in-app is the only surface.
/// </summary>
public sealed class NullOsToastService : IOsToastService
{
    /// <summary>
    /// Same answer for every input, so callers always fall back to in-app notifications.
    /// </summary>
    public bool TryShow(string title, string message) => false;
}

/// <summary>Shows a notification through the operating system; false when it could not.</summary>
public interface IOsToastService
{
    static IOsToastService NoOp { get; } = new NullOsToastService();

    bool TryShow(string title, string message);
}
