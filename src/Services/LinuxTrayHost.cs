using Tmds.DBus.Protocol;

namespace Alvavan.UI.Services;

/// <summary>
/// Is a Linux system-tray (StatusNotifierItem) host available on the session bus?
///
/// Checks whether org.kde.StatusNotifierWatcher has an owner. Pure protocol talk:
/// no process spawn, no gdbus.
/// </summary>
public static class LinuxTrayHost
{
    public const string WatcherName = "org.kde.StatusNotifierWatcher";

    /// <summary>
    /// Upper bound for the probe; callers treat a timeout as "not available".
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// False = not confirmed available, which every caller treats as "cannot show" —
    /// bounded by <see cref="Timeout"/> so a wedged host can never hang a caller thread.
    /// </summary>
    public static bool IsAvailable(string? sessionBusAddress = null)
    {
        // An explicit address takes priority over the session bus address, which lets tests point
        // at a private bus.
        string? address = sessionBusAddress ?? Address.Session;
        if (string.IsNullOrEmpty(address)) return false;
        try
        {
            var task = Task.Run(() => HasOwnerAsync(address!, WatcherName));
            // Result is read only after Wait succeeds; connect and call errors arrive as an
            // AggregateException and turn into false.
            return task.Wait(Timeout) && task.Result;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static async Task<bool> HasOwnerAsync(string address, string name)
    {
        using var connection = new Connection(address);
        await connection.ConnectAsync().ConfigureAwait(false);
        return await connection.CallMethodAsync(
            BuildNameHasOwner(connection, name),
            static (Message reply, object? _) => reply.GetBodyReader().ReadBool()).ConfigureAwait(false);
    }

    private static MessageBuffer BuildNameHasOwner(Connection connection, string name)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: "org.freedesktop.DBus",
            path: "/org/freedesktop/DBus",
            @interface: "org.freedesktop.DBus",
            member: "NameHasOwner",
            signature: "s");
        writer.WriteString(name);
        return writer.CreateMessage();
    }
}
