using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Tmds.DBus.Protocol;

namespace Alvavan.UI.Services;

/// <summary>
/// Opens a file via the freedesktop OpenURI portal with ask=true, so the portal shows its
/// handler chooser instead of silently using the default application. Raw D-Bus protocol
/// calls only.
/// </summary>
public static class LinuxOpenWithPortal
{
    private const string Destination = "org.freedesktop.portal.Desktop";
    private const string ObjectPath = "/org/freedesktop/portal/desktop";
    private const string Interface = "org.freedesktop.portal.OpenURI";

    /// <summary>First portal version that honours ask=true.</summary>
    public const uint MinVersion = 3;

    /// <summary>Older portal versions ignore ask=true and open the default app, so the
    /// ask capability needs v3 or later.</summary>
    public static bool VersionSupportsAsk(uint? version) => version is not null && version >= MinVersion;

    // Probed once per process; the portal version is fixed for the session's lifetime.
    private static readonly Lazy<bool> Available = new(() =>
    {
        // A failed connect, a missing portal or a malformed reply all land here as "no ask
        // support", so the probe never throws out of Lazy.Value.
        try
        {
            // Own connection, bounded to 3 s.
            if (!Task.Run(ReadVersionAsync).Wait(TimeSpan.FromSeconds(3))) return false;
            // _version is written by ReadVersionAsync before the task completes; on timeout it
            // stays null and this line is not reached.
            return VersionSupportsAsk(_version);
        }
        catch (Exception)
        {
            return false;
        }
    });
    private static uint? _version;

    /// <summary>Linux with a session bus AND a portal that implements ask=true (v3+).</summary>
    public static bool IsAvailable =>
        OperatingSystem.IsLinux()
        && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS"))
        && Available.Value;

    private static async Task ReadVersionAsync()
    {
        // A private connection per probe, disposed here, so no shared bus connection is kept alive
        // by this class.
        using var connection = new Connection(Address.Session);
        await connection.ConnectAsync().ConfigureAwait(false);
        _version = await connection.CallMethodAsync(
            BuildGetVersion(connection),
            static (Message reply, object? _) =>
            {
                var reader = reply.GetBodyReader();
                // Properties.Get returns a variant; the signature "u" is read first, then the
                // uint32 it wraps.
                reader.ReadSignature("u"); // the variant opener
                return reader.ReadUInt32();
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Hands the file to the portal. False on any failure or when the call does not
    /// complete within 5 s; true means the portal accepted the request.
    /// </summary>
    public static bool TryOpenWith(string path)
    {
        // The portal receives an open file descriptor, so the file must exist and be openable now;
        // a missing path fails fast instead of timing out.
        if (!IsAvailable || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        try
        {
            var task = Task.Run(() => OpenFileAsync(path));
            // Result is read only after Wait succeeds; a late completion after the 5 s bound is
            // ignored and reported as false.
            return task.Wait(TimeSpan.FromSeconds(5)) && task.Result;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static async Task<bool> OpenFileAsync(string path)
    {
        // The handle must stay open until the call returns, because the descriptor is passed over
        // the bus; FileShare.ReadWrite lets other writers keep the file open.
        using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var connection = new Connection(Address.Session);
        await connection.ConnectAsync().ConfigureAwait(false);
        // No reply body is read: the call completing without a D-Bus error is what counts as
        // accepted.
        await connection.CallMethodAsync(BuildOpenFile(connection, file)).ConfigureAwait(false);
        return true;
    }

    private static MessageBuffer BuildGetVersion(Connection connection)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: ObjectPath,
            @interface: "org.freedesktop.DBus.Properties",
            member: "Get",
            signature: "ss");
        writer.WriteString(Interface);
        writer.WriteString("version");
        return writer.CreateMessage();
    }

    private static MessageBuffer BuildOpenFile(Connection connection, SafeFileHandle file)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: ObjectPath,
            @interface: Interface,
            member: "OpenFile",
            signature: "sha{sv}");
        // An empty parent window identifier is the portal's way of saying there is no parent
        // window.
        writer.WriteString(""); // no parent window
        writer.WriteHandle(file);
        // The options dictionary holds a single entry, ask=true, which is what makes the portal
        // show the chooser.
        var arrayStart = writer.WriteDictionaryStart();
        writer.WriteDictionaryEntryStart();
        writer.WriteString("ask");
        writer.WriteVariantBool(true);
        writer.WriteDictionaryEnd(arrayStart);
        return writer.CreateMessage();
    }
}
