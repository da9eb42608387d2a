/*
 * Produces a display bitmap for an executable path and remembers it per path. Get checks a
 * case-insensitive cache, then tries the jumbo entry of the shell's system image list, cropped to
 * its visible content by TrimTransparent. Next it tries the regular large shell icon, and last a
 * 256×256 placeholder that is drawn once on first use. Failed loads are cached as null, so each
 * path goes to the shell only once. Every HICON obtained from the shell is destroyed after it has
 * been turned into a frozen WPF bitmap.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MacAltTab;

/// <summary>
/// Loads jumbo (256px) icons for each executable through the shell's system image list,
/// falling back to the regular large icon when no jumbo icon is available.
/// Icons are cached per path for the lifetime of the process.
/// </summary>
public sealed class IconLoader
{
    /// <summary>
    /// A null value records a path whose load failed, so later calls return Fallback without
    /// calling the shell again. Keys ignore case, so "Foo.EXE" and "foo.exe" share one entry.
    /// </summary>
    private readonly Dictionary<string, BitmapSource?> _cache = new(StringComparer.OrdinalIgnoreCase);
    private BitmapSource? _fallback;

    public BitmapSource Get(string? exePath)
    {
        // Null, empty and whitespace paths are neither loaded nor cached.
        if (string.IsNullOrWhiteSpace(exePath)) return Fallback;
        if (_cache.TryGetValue(exePath, out var cached)) return cached ?? Fallback;
        BitmapSource? icon = null;
        // The large icon is tried only when the jumbo route returns null. An exception from either
        // route leaves icon null, and that null is still cached below.
        try { icon = LoadJumboIcon(exePath) ?? LoadLargeIcon(exePath); }
        catch { /* keep fallback */ }
        // Indexer assignment stores the result, including null, without throwing on an existing
        // key.
        _cache[exePath] = icon;
        return icon ?? Fallback;
    }

    // ---- P/Invoke -----------------------------------------------------------

    private const uint SHGFI_ICON = 0x000000100;
    /// <summary>
    /// SHGFI_LARGEICON is zero, so OR-ing it into the flags in LoadLargeIcon changes no bits.
    /// </summary>
    private const uint SHGFI_LARGEICON = 0x000000000;
    private const uint SHGFI_SYSICONINDEX = 0x000004000;
    private const int SHIL_JUMBO = 0x4;
    private const int ILD_TRANSPARENT = 0x1;

    /// <summary>
    /// The Unicode charset matches the fixed-size ByValTStr string fields of SHFILEINFO.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
        ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    /// <summary>
    /// Returns an HRESULT. LoadJumboIcon treats any non-zero value as failure.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHGetImageList(int iImageList, ref Guid riid, out IImageList ppv);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// Sequential layout with fixed 260- and 80-character strings lets Marshal.SizeOf produce the
    /// size passed as cbFileInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    /// <summary>
    /// Only GetIcon is called, but COM calls go through vtable slots by position. The methods
    /// before it must therefore stay declared in this order.
    /// </summary>
    [ComImport, Guid("46EB5926-582E-4017-9FDF-E8998DAA0950"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IImageList
    {
        [PreserveSig] int Add(IntPtr hbmImage, IntPtr hbmMask, ref int pi);
        [PreserveSig] int ReplaceIcon(int i, IntPtr hicon, ref int pi);
        [PreserveSig] int SetOverlayImage(int iImage, int iOverlay);
        [PreserveSig] int Replace(int i, IntPtr hbmImage, IntPtr hbmMask);
        [PreserveSig] int AddMasked(IntPtr hbmImage, int crMask, ref int pi);
        [PreserveSig] int Draw(IntPtr pimldp);
        [PreserveSig] int Remove(int i);
        [PreserveSig] int GetIcon(int i, int flags, ref IntPtr picon);
    }

    /// <summary>
    /// Gets only the file's index in the system image list, which creates no HICON. It then opens
    /// the jumbo image list and extracts an icon for that index. Each failed step returns null so
    /// Get can move on to LoadLargeIcon.
    /// </summary>
    private static BitmapSource? LoadJumboIcon(string path)
    {
        var info = new SHFILEINFO();
        var ok = SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(),
            SHGFI_SYSICONINDEX);
        // A zero return or a negative index means the shell has no icon index for this path.
        if (ok == IntPtr.Zero || info.iIcon < 0) return null;

        var iid = typeof(IImageList).GUID;
        if (SHGetImageList(SHIL_JUMBO, ref iid, out var list) != 0 || list is null) return null;

        // Starts at zero so the finally block can tell whether GetIcon produced a handle.
        var hIcon = IntPtr.Zero;
        try
        {
            if (list.GetIcon(info.iIcon, ILD_TRANSPARENT, ref hIcon) != 0 || hIcon == IntPtr.Zero)
                return null;
            var source = Imaging.CreateBitmapSourceFromHIcon(
                hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // The frozen source is immutable and can be shared across threads. TrimTransparent may
            // return it unchanged.
            source.Freeze();
            return TrimTransparent(source);
        }
        finally
        {
            // Runs on every exit, including the early null return and exceptions during
            // conversion.
            if (hIcon != IntPtr.Zero) DestroyIcon(hIcon);
        }
    }

    /// <summary>
    /// Asks the shell for an icon handle directly. The result is not trimmed, unlike the jumbo
    /// path.
    /// </summary>
    private static BitmapSource? LoadLargeIcon(string path)
    {
        var info = new SHFILEINFO();
        var ok = SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(),
            SHGFI_ICON | SHGFI_LARGEICON);
        if (ok == IntPtr.Zero || info.hIcon == IntPtr.Zero) return null;
        try
        {
            var source = Imaging.CreateBitmapSourceFromHIcon(
                info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        finally
        {
            // The handle from SHGetFileInfo belongs to the caller. It is released whether or not
            // conversion succeeded.
            DestroyIcon(info.hIcon);
        }
    }

    /// <summary>
    /// Finds the bounding box of pixels with alpha above 12 and crops to it with a small margin.
    /// For example, in a 256×256 icon with content spanning x and y 64..191, cw = ch = 128 and pad
    /// = max(2, (int)2.56) = 2. The crop is then 132×132 starting at (62, 62).
    /// </summary>
    private static BitmapSource TrimTransparent(BitmapSource source)
    {
        if (source.PixelWidth < 8 || source.PixelHeight < 8) return source;
        // Bgra32 gives 4 bytes per pixel with alpha at offset 3, which the scan below relies on.
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int w = converted.PixelWidth, h = converted.PixelHeight;
        int stride = w * 4;
        var pixels = new byte[stride * h];
        converted.CopyPixels(pixels, stride, 0);

        // The maxima stay at -1 when no pixel passes the alpha test.
        int minX = w, minY = h, maxX = -1, maxY = -1;
        for (int y = 0; y < h; y++)
        {
            int row = y * stride;
            for (int x = 0; x < w; x++)
            {
                // Alpha of 12 or less out of 255 counts as empty, so faint edge pixels do not
                // widen the box.
                if (pixels[row + x * 4 + 3] <= 12) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }
        // A fully transparent image is returned as is.
        if (maxX < 0 || maxY < 0) return source;
        var cw = maxX - minX + 1;
        var ch = maxY - minY + 1;
        // Content reaching within 2 pixels of both edges is left alone. For a 256-pixel side, cw
        // of 254 or more counts.
        if (cw >= w - 2 && ch >= h - 2) return source; // already tight, keep original
        // The margin is 2% of the larger content side, with a minimum of 2. For example, cw = 200
        // gives (int)4.0 = 4.
        var pad = Math.Max(2, (int)(Math.Max(cw, ch) * 0.02));
        // Clamping keeps the padded rectangle inside the bitmap.
        minX = Math.Max(0, minX - pad);
        minY = Math.Max(0, minY - pad);
        maxX = Math.Min(w - 1, maxX + pad);
        maxY = Math.Min(h - 1, maxY + pad);
        // Cropping the converted bitmap means the result is always Bgra32.
        var cropped = new CroppedBitmap(converted, new Int32Rect(
            minX, minY, maxX - minX + 1, maxY - minY + 1));
        cropped.Freeze();
        return cropped;
    }

    /// <summary>
    /// Draws at 96 DPI, so drawing units equal pixels inside the 256×256 target.
    /// </summary>
    private static BitmapSource CreateFallbackIcon()
    {
        // Two overlapping rounded cards, drawn programmatically.
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var card1 = new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x5A));
            var card2 = new SolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xEE));
            var accent = new SolidColorBrush(Color.FromRgb(0x8A, 0x5C, 0xFF));
            dc.DrawRoundedRectangle(card1, null, new Rect(44, 52, 118, 100), 22, 22);
            dc.DrawRoundedRectangle(card2, null, new Rect(94, 104, 118, 100), 22, 22);
            dc.DrawEllipse(accent, null, new Point(122, 130), 7, 7);
            dc.DrawRoundedRectangle(
                new SolidColorBrush(Color.FromRgb(0xB8, 0xB8, 0xC2)), null,
                new Rect(112, 154, 62, 8), 4, 4);
        }
        // Pbgra32 is the pixel format RenderTargetBitmap supports.
        var bitmap = new RenderTargetBitmap(256, 256, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Built on first access and reused for every later fallback.
    /// </summary>
    public BitmapSource Fallback => _fallback ??= CreateFallbackIcon();
}
