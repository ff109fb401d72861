using Avalonia.Controls;

namespace Alvavan.UI.Services;

/// <summary>Brings a window (an existing one) to the foreground (un-minimizes, shows, with a brief topmost raise and lower so focus is taken).</summary>
public static class WindowFront
{
    public static void BringToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Show();
        // The previous Topmost value is kept so an always-on-top window stays that way after being
        // raised.
        var wasTopmost = window.Topmost;
        window.Topmost = true;
        window.Activate();
        if (!wasTopmost) window.Topmost = false;
    }
}
