using Avalonia.Controls;

namespace Alvavan.UI.Services;

/// <summary>Window chrome adjustments that only Linux gets.</summary>
public static class LinuxWindowChrome
{
    /// <summary>On Linux, takes the native minimize and maximize buttons off the window (some
    /// window managers ignore this); elsewhere the native chrome stays as it is.</summary>
    public static void Apply(Window window)
    {
        if (!OperatingSystem.IsLinux()) return;
        window.CanMinimize = false;
        window.CanMaximize = false;
    }
}
