/*
 * Turns a Windows shell icon into an Avalonia bitmap. Extract and ExtractFromFile both call Get.
 * Get asks SHGetFileInfo for a small icon handle, hands it to ToBitmap and destroys the handle
 * whatever ToBitmap returns. ToBitmap reads the icon's colour bitmap as 32-bit top-down pixels,
 * makes icons without alpha opaque and builds a Bitmap from the pixel buffer, releasing each
 * handle it obtains in finally blocks. A failed native call yields null.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Alvavan.UI.Services;

/// <summary>
/// Small shell icons as Avalonia images (SHGetFileInfo): by file type from an extension alone,
/// or the icon of a given file such as a browser's executable. Windows only; null on failure.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsShellIcon
{
    /// <summary>
    /// These flags go to SHGetFileInfo. ICON asks for an icon handle and SMALLICON for the small
    /// size. USEFILEATTRIBUTES makes the shell go by the given name and attributes instead of
    /// reading a file, and FILE_ATTRIBUTE_NORMAL is the attribute passed with it.
    /// </summary>
    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_SMALLICON = 0x1;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

    /// <summary>The icon the shell shows for files with this extension (".pdf"; "" for none);
    /// no file needs to exist.</summary>
    public static IImage? Extract(string extension)
        => Get("file" + extension, FILE_ATTRIBUTE_NORMAL, SHGFI_USEFILEATTRIBUTES);

    /// <summary>The icon of an existing file, such as an executable's own icon.</summary>
    public static IImage? ExtractFromFile(string path)
        => File.Exists(path) ? Get(path, 0, 0) : null;

    /// <summary>
    /// Extract passes a made-up name such as "file.pdf" with USEFILEATTRIBUTES. ExtractFromFile
    /// passes a real path with no extra attributes or flags, so the shell reads that file's own
    /// icon.
    /// </summary>
    private static IImage? Get(string path, uint attributes, uint flags)
    {
        var info = new SHFILEINFO();
        // The struct's marshalled size tells the shell how much it may fill. SHGFI_ICON and
        // SHGFI_SMALLICON are always added to the caller's flags.
        var ok = SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(),
            SHGFI_ICON | SHGFI_SMALLICON | flags);
        // A zero return means the call failed. A success without an icon handle is treated the
        // same way, so callers get null in both cases.
        if (ok == IntPtr.Zero || info.hIcon == IntPtr.Zero) return null;
        try
        {
            return ToBitmap(info.hIcon);
        }
        finally
        {
            // The handle from SHGFI_ICON belongs to the caller. Destroying it in finally frees it
            // on success, on a null from ToBitmap and on an exception alike.
            DestroyIcon(info.hIcon);
        }
    }

    /// <summary>Copies the icon's colour bitmap out as top-down BGRA.</summary>
    private static Bitmap? ToBitmap(IntPtr icon)
    {
        // GetIconInfo returns the icon's mask and colour bitmaps as new handles, which the outer
        // finally deletes.
        if (!GetIconInfo(icon, out var ii)) return null;
        try
        {
            // A monochrome icon has no colour bitmap and yields null instead of being converted.
            if (ii.hbmColor == IntPtr.Zero) return null;
            var bm = new BITMAP();
            // GetObject fills BITMAP only to learn the width and height. A zero return means it
            // failed.
            if (GetObject(ii.hbmColor, Marshal.SizeOf<BITMAP>(), ref bm) == 0) return null;
            int w = bm.bmWidth, h = bm.bmHeight;
            // A negative height asks for rows from the top down.
            var header = new BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = w, biHeight = -h,
                biPlanes = 1, biBitCount = 32,
            };
            // Each pixel takes four bytes to match the 32-bit header; a 16 × 16 icon needs 1024
            // bytes.
            var pixels = new byte[w * h * 4];
            // GetDIBits needs a device context, so the screen DC is borrowed and released in
            // finally, even when the copy fails.
            var dc = GetDC(IntPtr.Zero);
            try
            {
                // Usage 0 asks for plain RGB values, so with 32 bits and no compression each pixel
                // arrives as B, G, R, A bytes. Zero copied scan lines means failure.
                if (GetDIBits(dc, ii.hbmColor, 0, (uint)h, pixels, ref header, 0) == 0) return null;
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, dc);
            }
            // Icons without an alpha channel come back fully transparent: show them opaque.
            var hasAlpha = false;
            // Every fourth byte from index 3 is an alpha value. The scan stops at the first
            // non-zero one, so only an all-zero alpha channel triggers the fix below.
            for (var i = 3; i < pixels.Length && !hasAlpha; i += 4) hasAlpha = pixels[i] != 0;
            if (!hasAlpha)
                for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
            var pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                // The stride is w * 4 bytes, for example 64 for a 16-pixel row. At 96 dpi one icon
                // pixel maps to one device-independent pixel. The buffer is pinned so its address
                // stays fixed while the Bitmap is built.
                return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Unpremul, pinned.AddrOfPinnedObject(),
                    new PixelSize(w, h), new Vector(96, 96), w * 4);
            }
            finally
            {
                // The pin is released once the constructor returns, whether it succeeded or threw.
                pinned.Free();
            }
        }
        finally
        {
            // Both bitmaps from a successful GetIconInfo are deleted here on every path, including
            // the early null returns.
            if (ii.hbmColor != IntPtr.Zero) DeleteObject(ii.hbmColor);
            if (ii.hbmMask != IntPtr.Zero) DeleteObject(ii.hbmMask);
        }
    }

    /// <summary>
    /// Mirrors the native shell file-info struct. The two strings are fixed-length inline character
    /// buffers, and Unicode marshalling makes them two bytes per character, matching the wide
    /// SHGetFileInfo the import binds to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }

    /// <summary>
    /// bmBits is pointer-sized, so the struct matches the native layout in both 32-bit and 64-bit
    /// processes. Only the width and height are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public IntPtr bmBits;
    }

    /// <summary>
    /// Laid out like the native header. Fields left at zero include biCompression, which then means
    /// uncompressed RGB.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi,
        uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("gdi32.dll")]
    private static extern int GetObject(IntPtr h, int c, ref BITMAP pv);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(IntPtr hdc, IntPtr hbm, uint start, uint cLines, byte[] lpvBits,
        ref BITMAPINFOHEADER lpbmi, uint usage);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr ho);
}
