using System.Runtime.InteropServices;

namespace Alvavan.UI.Services;

/// <summary>
/// Windows only lets the foreground process bring a new window to the front. Before another
/// process (the daemon revealing a file in Explorer) opens a window, the UI grants it that right.
/// Elsewhere there is no such rule and this does nothing.
/// </summary>
public static class ForegroundGrant
{
    // ASFW_ANY: any process may set the foreground window next.
    private const int AnyProcess = -1;

    public static void AllowNextWindowToComeForward()
    {
        if (!OperatingSystem.IsWindows()) return;
        AllowSetForegroundWindow(AnyProcess);
    }

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
}
