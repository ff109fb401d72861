using Avalonia.Threading;

namespace Alvavan.UI.Services;

/// <summary>
/// Posts the second instance's shutdown to the UI dispatcher instead of
/// running it synchronously.
/// </summary>
public static class SecondInstanceExit
{
    /// <summary>
    /// Post queues the shutdown behind current dispatcher work and returns at once, from any
    /// thread.
    /// </summary>
    public static void Schedule(Action shutdown) => Dispatcher.UIThread.Post(shutdown);
}
