/*
 * A popup menu shown at the tray cursor closes itself on Escape, on a menu item click, or when a
 * mouse button is pressed outside its bounds. ShowAt places the window above and to the left of
 * the cursor, kept inside the screen's working area. It then installs a global low-level mouse
 * hook and starts a 50 ms polling timer. Both compare the press position with the window's
 * physical-pixel rectangle and close the window when the press is outside. The timer ignores
 * presses until it has seen every button released, so the click that opened the menu does not
 * dismiss it. Closing stops the timer and removes the hook.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI;

public partial class TrayMenuWindow : Window
{
    private const int MenuWidth = 244;
    private const int MenuHeight = 317;
    private const int LowLevelMouseHook = 14;
    private const int LeftButtonDown = 0x201;
    private const int RightButtonDown = 0x204;
    private const int MiddleButtonDown = 0x207;

    private readonly DispatcherTimer _clickAwayTimer;
    /// <summary>
    /// Held in a field so the delegate handed to native code stays reachable while the hook is
    /// installed.
    /// </summary>
    private readonly MouseHookProc _mouseHookProc;
    /// <summary>
    /// Stays false until a timer tick sees no button down, and ShowAt resets it on each show.
    /// </summary>
    private bool _buttonsReleased;
    /// <summary>
    /// Zero means no hook is installed, which RemoveMouseHook relies on.
    /// </summary>
    private nint _mouseHook;

    public TrayMenuWindow()
    {
        InitializeComponent();
        _mouseHookProc = OnMouseHook;
        _clickAwayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _clickAwayTimer.Tick += OnClickAwayTick;
        Closed += OnClosed;
        KeyDown += OnKeyDown;
    }

    public void ShowAt(PixelPoint cursor, MainWindowViewModel viewModel)
    {
        DataContext = viewModel;
        var screen = Screens.ScreenFromPoint(cursor) ?? Screens.Primary;
        var area = screen?.WorkingArea ?? new PixelRect(0, 0, 1920, 1080);
        var scale = screen?.Scaling ?? 1;
        var width = (int)Math.Ceiling(MenuWidth * scale);
        var height = (int)Math.Ceiling(MenuHeight * scale);
        // Example: scale 1.5 gives 366 by 476 pixels. With the cursor at (1900,1050) and a working
        // area of 0,0–1920,1040, x = clamp(1534, 0, 1554) = 1534 and y = clamp(574, 0, 564) = 564.
        var x = Math.Clamp(cursor.X - width, area.X, area.Right - width);
        var y = Math.Clamp(cursor.Y - height, area.Y, area.Bottom - height);
        Position = new PixelPoint(x, y);
        Show();
        InstallMouseHook();
        _buttonsReleased = false;
        _clickAwayTimer.Start();
    }

    private void MenuItemClicked(object? sender, RoutedEventArgs e)
    {
        // Posted at Background priority so the close runs after the current click handling.
        Dispatcher.UIThread.Post(Close, DispatcherPriority.Background);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _clickAwayTimer.Stop();
        RemoveMouseHook();
    }

    private void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Escape)
        {
            Close();
        }
    }

    private void OnClickAwayTick(object? sender, EventArgs e)
    {
        // Virtual keys 1, 2 and 4 are the left, right and middle mouse buttons.
        var pressed = IsButtonDown(1) || IsButtonDown(2) || IsButtonDown(4);
        if (!_buttonsReleased)
        {
            _buttonsReleased = !pressed;
            return;
        }

        if (!pressed || !OperatingSystem.IsWindows())
        {
            return;
        }

        if (!GetCursorPos(out var point))
        {
            return;
        }

        // ClientSize is in device-independent units, so it is multiplied by RenderScaling to match
        // the screen-pixel cursor and Position.
        var width = (int)Math.Ceiling(ClientSize.Width * RenderScaling);
        var height = (int)Math.Ceiling(ClientSize.Height * RenderScaling);
        var inside = point.X >= Position.X && point.X < Position.X + width &&
                     point.Y >= Position.Y && point.Y < Position.Y + height;
        if (!inside)
        {
            Close();
        }
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookId, MouseHookProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);

    /// <summary>
    /// Bit 0x8000 means the key is down now, and bit 0x0001 means it was pressed since the previous
    /// query.
    /// </summary>
    private static bool IsButtonDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8001) != 0;

    private void InstallMouseHook()
    {
        using var process = Process.GetCurrentProcess();
        using var module = process.MainModule;
        var moduleHandle = GetModuleHandle(module?.ModuleName);
        // A thread id of 0 makes the low-level hook global across the desktop.
        _mouseHook = SetWindowsHookEx(LowLevelMouseHook, _mouseHookProc, moduleHandle, 0);
        // On failure only a log entry is written, and the polling timer still handles click-away.
        if (_mouseHook == IntPtr.Zero)
        {
            new UiLogService().Log(
                "tray_click_away_hook_failed",
                Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture));
        }
    }

    private void RemoveMouseHook()
    {
        if (_mouseHook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_mouseHook);
            _mouseHook = IntPtr.Zero;
        }
    }

    private nint OnMouseHook(int code, nint wParam, nint lParam)
    {
        // A negative code must be passed on without processing.
        if (code >= 0 && (wParam == LeftButtonDown || wParam == RightButtonDown || wParam == MiddleButtonDown))
        {
            var data = Marshal.PtrToStructure<LowLevelMouseData>(lParam);
            var width = (int)Math.Ceiling(ClientSize.Width * RenderScaling);
            var height = (int)Math.Ceiling(ClientSize.Height * RenderScaling);
            var inside = data.Point.X >= Position.X && data.Point.X < Position.X + width &&
                         data.Point.Y >= Position.Y && data.Point.Y < Position.Y + height;
            if (!inside)
            {
                // Close is posted to the UI thread rather than called inside the hook callback.
                Dispatcher.UIThread.Post(Close);
            }
        }

        // Every event is forwarded, so other hooks and the clicked application still receive it.
        return CallNextHookEx(_mouseHook, code, wParam, lParam);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LowLevelMouseData
    {
        public NativePoint Point;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    private delegate nint MouseHookProc(int code, nint wParam, nint lParam);
}
