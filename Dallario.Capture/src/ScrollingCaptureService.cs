using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Captures the active window as one tall picture: it scrolls the window down with the mouse wheel,
/// grabs a frame after each step, and appends the rows each step revealed. Rows that stay put
/// between frames at the top and bottom (toolbars, status bars) are kept once.
/// </summary>
internal sealed class ScrollingCaptureService
{
    private const int MaxSteps = 40;
    private const int MaxStitchedHeight = 20000;
    private const int MinimumOverlapRows = 8;
    /// <summary>
    /// Three wheel notches (WHEEL_DELTA 120 each) per step, scrolling down.
    /// </summary>
    private const int WheelDeltaPerStep = -360;
    private const uint MouseEventWheel = 0x0800;
    private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(250);

    private readonly IScreenCaptureBitmapProvider _bitmapProvider;
    private readonly IScreenCaptureActiveWindowSource _activeWindowSource;
    private readonly CaptureContextMetadataService _contextMetadataService;

    public ScrollingCaptureService()
    {
        _bitmapProvider = new GdiScreenCaptureBitmapProvider();
        _activeWindowSource = new NativeScreenCaptureActiveWindowSource();
        _contextMetadataService = new CaptureContextMetadataService(activeWindowSource: _activeWindowSource);
    }

    /// <summary>
    /// Stops when a step changes nothing (the end is reached), when the new frame cannot be matched
    /// to the previous one, or at the step and height limits. The mouse cursor is put back where it
    /// was.
    /// </summary>
    public async Task<CaptureSnapshot> CaptureActiveWindowAsync(nint excludedWindowHandle)
    {
        var windowHandle = ScreenCaptureService.ResolveActiveWindow(_activeWindowSource, excludedWindowHandle);
        var bounds = _activeWindowSource.GetWindowBounds(windowHandle);
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            throw new InvalidOperationException("The active window has no area to capture.");
        }

        var capturedAt = DateTimeOffset.Now;
        var first = ReadFrame(bounds);
        var previous = first;
        var appendedRows = new List<byte[]>();
        var footerRows = 0;
        GetCursorPos(out var originalCursor);
        try
        {
            // The wheel goes to the window under the cursor, so the cursor is held at the window's
            // centre while scrolling.
            SetCursorPos(bounds.X + (bounds.Width / 2), bounds.Y + (bounds.Height / 2));
            for (var step = 0; step < MaxSteps && first.Height + appendedRows.Count < MaxStitchedHeight; step++)
            {
                mouse_event(MouseEventWheel, 0, 0, unchecked((uint)WheelDeltaPerStep), UIntPtr.Zero);
                await Task.Delay(SettleDelay);
                var current = ReadFrame(bounds);
                if (!TryFindRevealedRows(previous, current, out var revealedStart, out var revealedCount, out var staticBottom))
                {
                    break;
                }

                for (var row = revealedStart; row < revealedStart + revealedCount; row++)
                {
                    appendedRows.Add(current.GetRow(row));
                }

                footerRows = staticBottom;
                previous = current;
            }
        }
        finally
        {
            SetCursorPos(originalCursor.X, originalCursor.Y);
        }

        var image = Stitch(first, appendedRows, previous, footerRows);
        var context = _contextMetadataService.CreateActiveWindowContext(windowHandle, bounds);
        return new CaptureSnapshot(image, CaptureMode.Scrolling, bounds, capturedAt, context);
    }

    /// <summary>
    /// Between the rows that match at the same place at the top and the bottom lies the scrolled
    /// band. The smallest shift for which the new band's rows equal the old band's rows further
    /// down is the scroll distance; the last that many rows of the new band are new content.
    /// </summary>
    private static bool TryFindRevealedRows(Frame previous, Frame current, out int revealedStart, out int revealedCount, out int staticBottom)
    {
        revealedStart = revealedCount = staticBottom = 0;
        var height = current.Height;
        var staticTop = 0;
        while (staticTop < height && previous.RowHashes[staticTop] == current.RowHashes[staticTop])
        {
            staticTop++;
        }

        if (staticTop == height)
        {
            // Nothing moved: the end of the content is reached.
            return false;
        }

        while (staticBottom < height - staticTop && previous.RowHashes[height - 1 - staticBottom] == current.RowHashes[height - 1 - staticBottom])
        {
            staticBottom++;
        }

        var bandHeight = height - staticTop - staticBottom;
        for (var shift = 1; shift <= bandHeight - MinimumOverlapRows; shift++)
        {
            var matches = true;
            for (var row = 0; row < bandHeight - shift; row++)
            {
                if (current.RowHashes[staticTop + row] != previous.RowHashes[staticTop + row + shift])
                {
                    matches = false;
                    break;
                }
            }

            if (matches)
            {
                revealedStart = staticTop + bandHeight - shift;
                revealedCount = shift;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The first frame down to its footer, then every revealed row, then the footer of the last
    /// frame.
    /// </summary>
    private static BitmapSource Stitch(Frame first, IReadOnlyList<byte[]> appendedRows, Frame last, int footerRows)
    {
        var stride = first.Stride;
        var height = first.Height + appendedRows.Count;
        var pixels = new byte[(long)stride * height];
        var bodyRows = first.Height - footerRows;
        Buffer.BlockCopy(first.Pixels, 0, pixels, 0, bodyRows * stride);
        var offset = bodyRows * stride;
        foreach (var row in appendedRows)
        {
            Buffer.BlockCopy(row, 0, pixels, offset, stride);
            offset += stride;
        }

        Buffer.BlockCopy(last.Pixels, bodyRows * stride, pixels, offset, footerRows * stride);
        var image = BitmapSource.Create(first.Width, height, first.DpiX, first.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        image.Freeze();
        return image;
    }

    private Frame ReadFrame(Int32Rect bounds)
    {
        BitmapSource bitmap = _bitmapProvider.CaptureBitmap(bounds);
        if (bitmap.Format != PixelFormats.Bgra32)
        {
            bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        }

        var stride = bitmap.PixelWidth * 4;
        var pixels = new byte[stride * bitmap.PixelHeight];
        bitmap.CopyPixels(pixels, stride, 0);
        return new Frame(pixels, stride, bitmap.PixelWidth, bitmap.PixelHeight, bitmap.DpiX, bitmap.DpiY);
    }

    private sealed class Frame
    {
        public Frame(byte[] pixels, int stride, int width, int height, double dpiX, double dpiY)
        {
            Pixels = pixels;
            Stride = stride;
            Width = width;
            Height = height;
            DpiX = dpiX;
            DpiY = dpiY;
            RowHashes = new ulong[height];
            for (var row = 0; row < height; row++)
            {
                // FNV-1a over the row's bytes.
                var hash = 14695981039346656037UL;
                var start = row * stride;
                for (var i = start; i < start + stride; i++)
                {
                    hash = (hash ^ pixels[i]) * 1099511628211UL;
                }

                RowHashes[row] = hash;
            }
        }

        public byte[] Pixels { get; }
        public int Stride { get; }
        public int Width { get; }
        public int Height { get; }
        public double DpiX { get; }
        public double DpiY { get; }
        public ulong[] RowHashes { get; }

        public byte[] GetRow(int row)
        {
            var bytes = new byte[Stride];
            Buffer.BlockCopy(Pixels, row * Stride, bytes, 0, Stride);
            return bytes;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, uint data, UIntPtr extraInfo);
}
