/*
 * Shows an icon in the Windows notification area, keeps it up to date and turns its clicks into
 * .NET events. The constructor registers a window class under a per-instance name and creates a
 * message-only window with OnMessage as its procedure. It then draws the Idle icon and adds it
 * with Shell_NotifyIconW. Later calls reuse the same NotifyIconData, so the shell keeps matching
 * the same window and ID. SetToolTip and SetProgress send only the field they change, and
 * SetProgress redraws only when its state or step changes. Dispose removes the icon and frees the
 * handle, window and class, after which every setter does nothing.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;

namespace Alvavan.UI.Services;

/// <summary>
/// The Windows notification-area icon, through Shell_NotifyIcon with a hidden message-only window
/// that receives its clicks. Built and used on the UI thread, whose message loop delivers the
/// clicks. The icon is drawn here: a disc in the state's colour, and for Downloading and Paused a
/// pie of the queue progress over a dimmed disc.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsTrayIcon : IDisposable
{
    private const int CallbackMessage = 0x8001; // WM_APP + 1
    private const int WmLButtonUp = 0x0202;
    private const int WmRButtonUp = 0x0205;
    /// <summary>
    /// These are the Shell_NotifyIconW commands, and the NotifyIconData flags that tell it which
    /// fields are valid.
    /// </summary>
    private const int NimAdd = 0, NimModify = 1, NimDelete = 2;
    private const int NifMessage = 0x1, NifIcon = 0x2, NifTip = 0x4;
    /// <summary>
    /// Index of the small-icon width metric passed to GetSystemMetrics.
    /// </summary>
    private const int SmCxSmIcon = 49;
    /// <summary>
    /// Used as a parent handle, -3 makes CreateWindowExW build a message-only window, which is
    /// never shown and only receives messages.
    /// </summary>
    private static readonly IntPtr HwndMessage = new(-3);
    /// <summary>
    /// Shared counter behind the class names. Each instance takes the next value, for example
    /// AlvavanTrayIcon1 and then AlvavanTrayIcon2, so a second instance never registers a name
    /// already in use. Interlocked keeps the increment atomic.
    /// </summary>
    private static int s_classCount;

    /// <summary>Held for as long as the window class is registered, which points at it.</summary>
    private readonly WndProc _wndProc;
    private readonly string _className;
    private readonly IntPtr _hInstance;
    private readonly IntPtr _hwnd;
    /// <summary>
    /// Kept for the object's lifetime and sent again by every update and by Dispose, so hWnd and
    /// uID always name the same icon.
    /// </summary>
    private NotifyIconData _data;
    /// <summary>
    /// The icon handle the shell currently shows. This instance owns it and destroys it when it is
    /// replaced or disposed.
    /// </summary>
    private IntPtr _icon;
    /// <summary>
    /// The state and step last drawn. SetProgress compares against it to skip redundant redraws.
    /// </summary>
    private (TrayIconState State, int Step)? _drawn;
    private bool _disposed;

    /// <summary>A plain left click (button released).</summary>
    public event Action? LeftClicked;

    /// <summary>A right click, with the cursor's screen position in pixels.</summary>
    public event Action<PixelPoint>? RightClicked;

    public WindowsTrayIcon(string tooltip)
    {
        // The delegate is stored in a field before the class is registered with it, which keeps it
        // reachable while native code calls it.
        _wndProc = OnMessage;
        // Null returns the process's own module handle, which registration, window creation and
        // unregistration all share.
        _hInstance = GetModuleHandleW(null);
        _className = "AlvavanTrayIcon" + Interlocked.Increment(ref s_classCount);
        var wc = new WndClassEx
        {
            cbSize = Marshal.SizeOf<WndClassEx>(),
            lpfnWndProc = _wndProc,
            hInstance = _hInstance,
            lpszClassName = _className,
        };
        RegisterClassExW(ref wc);
        // Size and style are all zero because the window only receives the notify callback.
        _hwnd = CreateWindowExW(0, _className, "", 0, 0, 0, 0, 0, HwndMessage, IntPtr.Zero, _hInstance, IntPtr.Zero);

        // The first icon is Idle at step 0 and is recorded in _drawn, so a first SetProgress(Idle,
        // 0) draws nothing.
        _icon = DrawIcon(TrayIconState.Idle, 0);
        _drawn = (TrayIconState.Idle, 0);
        // uCallbackMessage makes the shell send CallbackMessage to the hidden window for mouse
        // events on the icon. uVersion stays 0, so lParam carries the mouse message itself.
        _data = new NotifyIconData
        {
            cbSize = Marshal.SizeOf<NotifyIconData>(),
            hWnd = _hwnd,
            uID = 1,
            uFlags = NifMessage | NifIcon | NifTip,
            uCallbackMessage = CallbackMessage,
            hIcon = _icon,
            szTip = Tip(tooltip),
            szInfo = "",
            szInfoTitle = "",
        };
        // Adds the icon. The shell shows it until NimDelete in Dispose.
        Shell_NotifyIconW(NimAdd, ref _data);
    }

    public void SetToolTip(string text)
    {
        if (_disposed) return;
        _data.szTip = Tip(text);
        // Only the tooltip flag is set, so this modify leaves the icon as it is.
        _data.uFlags = NifTip;
        Shell_NotifyIconW(NimModify, ref _data);
    }

    /// <summary>Redraws the icon for a state and a 0..1 progress (negative: unknown, drawn as a
    /// full disc). Progress is drawn in 32 steps, so nothing is redrawn until a step changes.</summary>
    public void SetProgress(TrayIconState state, double progress)
    {
        if (_disposed) return;
        // Maps progress to a step. For example, 0.5 gives 16, 0.49 gives 15.68 and rounds to 16 as
        // well, 1.3 is clamped to 32, and any negative value becomes -1.
        var step = progress < 0 ? -1 : (int)Math.Round(Math.Clamp(progress, 0, 1) * 32);
        // Tuple equality against the nullable pair: the same state and step would draw identical
        // pixels.
        if (_drawn == (state, step)) return;
        var previous = _icon;
        _icon = DrawIcon(state, step);
        _drawn = (state, step);
        _data.hIcon = _icon;
        _data.uFlags = NifIcon;
        Shell_NotifyIconW(NimModify, ref _data);
        // The old handle is destroyed only after the shell has the new one, so the shell never
        // refers to a destroyed icon.
        if (previous != IntPtr.Zero) DestroyIcon(previous);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so any later SetToolTip, SetProgress or Dispose returns at once.
        _disposed = true;
        Shell_NotifyIconW(NimDelete, ref _data);
        if (_icon != IntPtr.Zero) DestroyIcon(_icon);
        DestroyWindow(_hwnd);
        // The class is unregistered last, after its only window is destroyed, because Windows
        // refuses to unregister a class while a window of it exists.
        UnregisterClassW(_className, _hInstance);
    }

    private IntPtr OnMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == CallbackMessage)
        {
            // Only the low 16 bits of lParam hold the mouse message, for example 0x0202 for a
            // released left button. Other notify messages are ignored but still return zero as
            // handled.
            switch ((int)(lParam.ToInt64() & 0xFFFF))
            {
                case WmLButtonUp:
                    LeftClicked?.Invoke();
                    break;
                case WmRButtonUp:
                    // The cursor position is read when the message is handled and is in screen
                    // pixels, the form RightClicked handlers receive.
                    GetCursorPos(out var p);
                    RightClicked?.Invoke(new PixelPoint(p.X, p.Y));
                    break;
            }
            return IntPtr.Zero;
        }
        // Every other message, including the window's creation and destruction messages, gets
        // default handling.
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    /// <summary>The tooltip holds at most 127 characters.</summary>
    private static string Tip(string text) => text.Length > 127 ? text[..127] : text;

    /// <summary>
    /// Each colour is written as 0xRRGGBB, leaving the top byte for alpha. Stored as a
    /// little-endian int, it gives the B, G, R, A byte order a 32-bit DIB uses. Idle and any
    /// unlisted state share the last colour.
    /// </summary>
    private static uint StateColor(TrayIconState state) => state switch
    {
        TrayIconState.Downloading => 0x3B6EF5,
        TrayIconState.Paused => 0xE0902A,
        TrayIconState.Complete => 0x2EAD5B,
        TrayIconState.Error => 0xE2483B,
        _ => 0x8B93AB,
    };

    /// <summary>Draws the small icon: <paramref name="step"/> of 32 is the filled share of the pie,
    /// -1 a full disc; only Downloading and Paused show a pie.</summary>
    private static IntPtr DrawIcon(TrayIconState state, int step)
    {
        // Drawn at the small-icon width the system reports, for example 24 pixels when it reports
        // 24, but never below 16.
        var size = Math.Max(16, GetSystemMetrics(SmCxSmIcon));
        var rgb = StateColor(state);
        // The part of the disc beyond the progress keeps the hue at 40 % opacity.
        var pie = step >= 0 && state is TrayIconState.Downloading or TrayIconState.Paused;
        // Zero-initialised, so every pixel the disc skips stays fully transparent.
        var pixels = new int[size * size];
        // For size 24 the centre is 12 and the radius 11.5, half a pixel inside the edge.
        double centre = size / 2.0, radius = size / 2.0 - 0.5;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Distances are measured from each pixel's centre, hence the 0.5 offsets.
                double dx = x + 0.5 - centre, dy = y + 0.5 - centre;
                // Coverage of the disc's edge, for a soft outline.
                var cover = Math.Clamp(radius - Math.Sqrt(dx * dx + dy * dy) + 0.5, 0, 1);
                // At size 24 the corner pixel (0, 0) lies about 16.3 from the centre, so its cover
                // is 0 and it stays transparent. A pixel 11.5 away gets a cover of 0.5.
                if (cover <= 0) continue;
                if (pie)
                {
                    // Clockwise from twelve o'clock, as a share of the full turn.
                    var turn = (Math.Atan2(dx, -dy) / (2 * Math.PI) + 1) % 1;
                    // atan2(dx, -dy) is 0 straight up and 0.25 to the right, because y grows
                    // downwards. Adding 1 before the modulo maps the negative left half into
                    // 0.5..1. With step 8, only pixels whose turn is below 0.25 keep full cover;
                    // step 0 dims every pixel and step 32 dims none.
                    if (turn >= step / 32.0) cover *= 0.4;
                }
                // Cover becomes the alpha byte, for example 0.4 gives 102, shifted into the top 8
                // bits over the 24-bit colour.
                pixels[y * size + x] = (int)((uint)Math.Round(cover * 255) << 24 | rgb);
            }
        }

        // A 32-bit header with top-down rows; biCompression stays 0, which means uncompressed.
        var header = new BitmapInfoHeader
        {
            biSize = Marshal.SizeOf<BitmapInfoHeader>(),
            biWidth = size,
            biHeight = -size, // top-down rows
            biPlanes = 1,
            biBitCount = 32,
        };
        // The DIB section owns its pixel memory. bits points at it and receives the whole pixel
        // array in one copy.
        var color = CreateDIBSection(IntPtr.Zero, ref header, 0, out var bits, IntPtr.Zero, 0);
        Marshal.Copy(pixels, 0, bits, pixels.Length);
        // With a 32-bit colour bitmap the alpha channel decides transparency; the mask stays empty.
        var mask = CreateBitmap(size, size, 1, 1, IntPtr.Zero);
        // fIcon true builds an icon rather than a cursor, so the hotspot fields are unused.
        var info = new IconInfo { fIcon = true, hbmMask = mask, hbmColor = color };
        var icon = CreateIconIndirect(ref info);
        // CreateIconIndirect copies the bitmaps, so both are deleted right away. Only the returned
        // icon handle must be destroyed later.
        DeleteObject(color);
        DeleteObject(mask);
        return icon;
    }

    /// <summary>
    /// The window procedure's signature. The delegate stored in WndClassEx is marshalled as a
    /// native function pointer.
    /// </summary>
    private delegate IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        public int cbSize;
        public int style;
        public WndProc lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public IntPtr hIconSm;
    }

    /// <summary>
    /// cbSize is set from this struct's marshalled size, which tells the shell which layout of the
    /// native struct it receives. The strings are fixed-length inline buffers, and the tip holds
    /// 128 characters including its terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    /// <summary>
    /// fIcon is marshalled as a 4-byte Win32 BOOL to match the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        [MarshalAs(UnmanagedType.Bool)] public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }

    /// <summary>
    /// Receives GetCursorPos's screen coordinates as two 32-bit integers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Point32
    {
        public int X;
        public int Y;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(int message, ref NotifyIconData data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassExW(ref WndClassEx wc);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool UnregisterClassW(string className, IntPtr hInstance);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowExW(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr hInstance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr DefWindowProcW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point32 point);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern IntPtr CreateIconIndirect(ref IconInfo info);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BitmapInfoHeader header, uint usage,
        out IntPtr bits, IntPtr section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateBitmap(int width, int height, uint planes, uint bitCount, IntPtr bits);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandleW(string? moduleName);
}
