/*
 * Captures a rectangle of the screen as a WPF image by having GDI copy it. CaptureBitmap opens the
 * screen device context, creates a compatible memory context and a 32-bit top-down DIB section the
 * size of the region, selects the section into the memory context and copies the screen pixels
 * into it with BitBlt. After GdiFlush, the section's pixel memory is handed to
 * BitmapSource.Create, which produces a frozen Bgr32 image. The finally block undoes whichever
 * setup steps were reached, in reverse order.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dallario.Services;

/// <summary>
/// Copies a screen region, in physical pixels, from the screen device context into a frozen 96 DPI
/// Bgr32 bitmap, so one image pixel is one screen pixel.
/// </summary>
internal sealed class GdiScreenCaptureBitmapProvider : IScreenCaptureBitmapProvider
{
    /// <summary>
    /// Raster operation that copies source pixels unchanged; the BitBlt call combines it with
    /// CaptureBlt.
    /// </summary>
    private const int SrcCopy = 0x00CC0020;
    // Includes layered windows (tooltips, menus, translucent windows) in the copy.
    private const int CaptureBlt = 0x40000000;
    /// <summary>
    /// Tells CreateDIBSection that the header carries no palette indices; a 32-bit section has no
    /// color table.
    /// </summary>
    private const uint DibRgbColors = 0;
    /// <summary>
    /// Uncompressed pixels, so each row is exactly Width * 4 bytes, which the stride computed below
    /// relies on.
    /// </summary>
    private const uint BiRgb = 0;

    public BitmapSource CaptureBitmap(Int32Rect region)
    {
        // Empty or negative sizes are rejected before any handle is opened, so nothing needs
        // releasing.
        if (region.Width <= 0 || region.Height <= 0)
        {
            throw new ArgumentException("A screen region with a positive size is required.", nameof(region));
        }

        // A zero window handle gives the context of the whole screen. It is taken before the try
        // block, so the finally block only runs once it is valid.
        var screenDc = NativeMethods.GetDC(IntPtr.Zero);
        if (screenDc == IntPtr.Zero)
        {
            throw new Win32Exception("The screen device context could not be opened.");
        }

        // These start at zero so the finally block can tell which resources exist when an
        // exception stops the setup partway.
        var memoryDc = IntPtr.Zero;
        var bitmap = IntPtr.Zero;
        var previousObject = IntPtr.Zero;
        try
        {
            memoryDc = NativeMethods.CreateCompatibleDC(screenDc);
            if (memoryDc == IntPtr.Zero)
            {
                throw new Win32Exception("A memory device context could not be created.");
            }

            // A negative height makes the section top-down, so its rows are in image order.
            var header = new NativeMethods.BitmapInfoHeader
            {
                Size = (uint)Marshal.SizeOf<NativeMethods.BitmapInfoHeader>(),
                Width = region.Width,
                Height = -region.Height,
                Planes = 1,
                BitCount = 32,
                Compression = BiRgb
            };
            // The section's pixel memory is returned through bits and stays valid until
            // DeleteObject in the finally block; a missing handle or pointer both count as
            // failure.
            bitmap = NativeMethods.CreateDIBSection(screenDc, ref header, DibRgbColors, out var bits, IntPtr.Zero, 0);
            if (bitmap == IntPtr.Zero || bits == IntPtr.Zero)
            {
                throw new Win32Exception($"A {region.Width} x {region.Height} capture bitmap could not be created.");
            }

            // The object the memory context held before is kept and put back before the section is
            // deleted, so the section is no longer selected when it is freed.
            previousObject = NativeMethods.SelectObject(memoryDc, bitmap);
            // Region X and Y are the source offset in screen pixels. A 200 x 100 region at (100,
            // 50) copies screen pixels (100, 50) through (299, 149) to (0, 0) in the section.
            if (!NativeMethods.BitBlt(memoryDc, 0, 0, region.Width, region.Height, screenDc, region.X, region.Y, SrcCopy | CaptureBlt))
            {
                // GetLastWin32Error holds BitBlt's error code because its import sets
                // SetLastError.
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Copying the screen region failed.");
            }

            // Waits for GDI to finish writing the section before its memory is read directly.
            NativeMethods.GdiFlush();
            // Four bytes per pixel: a region 200 pixels wide has 800-byte rows, and the buffer
            // size passed below is 800 * Height.
            var stride = region.Width * 4;
            // BitmapSource.Create copies the pixels, so the section can be freed right after.
            var image = BitmapSource.Create(
                region.Width,
                region.Height,
                96,
                96,
                PixelFormats.Bgr32,
                null,
                bits,
                stride * region.Height,
                stride);
            // Freezing makes the image immutable, so it can be used from threads other than the
            // one that created it.
            image.Freeze();
            return image;
        }
        finally
        {
            if (previousObject != IntPtr.Zero)
            {
                NativeMethods.SelectObject(memoryDc, previousObject);
            }

            if (bitmap != IntPtr.Zero)
            {
                NativeMethods.DeleteObject(bitmap);
            }

            if (memoryDc != IntPtr.Zero)
            {
                NativeMethods.DeleteDC(memoryDc);
            }

            // screenDc is non-zero here, because a zero context threw before the try block.
            NativeMethods.ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    private static class NativeMethods
    {
        /// <summary>
        /// Sequential layout mirrors the native bitmap header; the fields after Compression stay
        /// zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BitmapInfoHeader
        {
            public uint Size;
            public int Width;
            public int Height;
            public ushort Planes;
            public ushort BitCount;
            public uint Compression;
            public uint SizeImage;
            public int XPelsPerMeter;
            public int YPelsPerMeter;
            public uint ClrUsed;
            public uint ClrImportant;
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateDIBSection(
            IntPtr hdc,
            ref BitmapInfoHeader pbmi,
            uint usage,
            out IntPtr ppvBits,
            IntPtr hSection,
            uint offset);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

        /// <summary>
        /// Only BitBlt sets the last error; the other calls are checked by their return value
        /// alone.
        /// </summary>
        [DllImport("gdi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool BitBlt(
            IntPtr hdc,
            int x,
            int y,
            int cx,
            int cy,
            IntPtr hdcSrc,
            int x1,
            int y1,
            int rop);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GdiFlush();

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteObject(IntPtr ho);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteDC(IntPtr hdc);
    }
}
