using Tmds.DBus.Protocol;

namespace Alvavan.UI.Services;

/// <summary>
/// Shows a file in the desktop's file manager with the file selected (the freedesktop
/// <c>org.freedesktop.FileManager1.ShowItems</c> call on the session bus); where no file manager
/// answers, the containing folder is opened with <c>xdg-open</c>. Blocking: call it off the UI thread.
/// </summary>
public static class LinuxFileReveal
{
    /// <summary>True when the file manager took the request or the folder was handed to xdg-open.</summary>
    public static bool Reveal(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var shown = Task.Run(() => ShowItemsAsync(path));
            // A late answer after the 5 s bound is ignored, and the folder is opened instead.
            if (shown.Wait(TimeSpan.FromSeconds(5))) return true;
        }
        catch (Exception)
        {
            // No session bus or no file manager service: fall back below.
        }
        var folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(folder)) return false;
        return new FallbackFileLauncher().TryOpen(folder);
    }

    private static async Task ShowItemsAsync(string path)
    {
        using var connection = new Connection(Address.Session);
        await connection.ConnectAsync().ConfigureAwait(false);
        await connection.CallMethodAsync(BuildShowItems(connection, new Uri(Path.GetFullPath(path)).AbsoluteUri))
            .ConfigureAwait(false);
    }

    private static MessageBuffer BuildShowItems(Connection connection, string uri)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: "org.freedesktop.FileManager1",
            path: "/org/freedesktop/FileManager1",
            @interface: "org.freedesktop.FileManager1",
            member: "ShowItems",
            signature: "ass");
        var items = writer.WriteArrayStart(DBusType.String);
        writer.WriteString(uri);
        writer.WriteArrayEnd(items);
        // No startup-notification id.
        writer.WriteString("");
        return writer.CreateMessage();
    }
}
