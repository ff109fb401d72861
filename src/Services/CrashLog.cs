namespace Alvavan.UI.Services;

/// <summary>
/// Writes the failures nothing else catches to the UI log: exceptions that end the process, task
/// exceptions nobody observed, and failed asynchronous commands. Only the exception's type is
/// written, as elsewhere in the log, never its message.
/// </summary>
public static class CrashLog
{
    private static IUiLogService _log = new NullUiLogService();

    /// <summary>Sends every later report to <paramref name="log"/> and hooks the process-wide
    /// unhandled-exception events. Called once, at start.</summary>
    public static void Register(IUiLogService log)
    {
        _log = log;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write("unhandled_exception", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => Write("unobserved_task_exception", e.Exception);
    }

    /// <summary>Logs <paramref name="event"/> with the innermost exception's type.</summary>
    public static void Write(string @event, Exception? error)
    {
        var inner = error;
        while (inner?.InnerException is { } next) inner = next;
        _log.Log(@event, inner?.GetType().Name);
    }
}
