/*
 * Scales a screen rectangle into a caller-supplied buffer through a cached memory DC holding a
 * 32-bit top-down DIB section. The DC and bitmap are kept between calls and rebuilt only when the
 * target size changes. Each Grab stretches the screen area into the bitmap, flushes GDI, then
 * writes the header and copies the pixels into the buffer, which must hold at least
 * BufferBytes(targetWidth, targetHeight). Dispose frees the GDI objects and can run repeatedly,
 * and a Grab after Dispose simply rebuilds them.
 */
using System.Runtime.InteropServices;

namespace Harmony.Share;

// Copies a screen rectangle, scaled with GDI halftoning, into a buffer: a 16-byte header
// (width, height, stride, reserved) followed by top-down BGRA pixels.
internal sealed class GlassBackdrop : IDisposable
{
    private nint memory, bitmap, bits, original;
    private int width, height;

    /// <summary>
    /// For example, a 320×180 target needs 16 + 320·180·4 = 230,416 bytes.
    /// </summary>
    public static int BufferBytes(int width, int height) => 16 + width * height * 4;

    public bool Grab(int x, int y, int width, int height, int targetWidth, int targetHeight, nint buffer)
    {
        // Zero or negative sizes are rejected before any device context is taken.
        if (width < 1 || height < 1 || targetWidth < 1 || targetHeight < 1) return false;
        // GetDC(0) is the whole-screen DC, and the finally block releases it on every path after
        // this check.
        var screen = GetDC(0);
        if (screen == 0) return false;
        try
        {
            // Reuse depends only on the target size, so the source rectangle can change freely
            // between calls without rebuilding.
            if (memory == 0 || targetWidth != this.width || targetHeight != this.height)
            {
                // The old bitmap and DC are released before new ones are made, so a size change
                // does not leave them behind.
                Dispose();
                memory = CreateCompatibleDC(screen);
                // Size 40 is the header's own byte size. The negative height makes the DIB
                // top-down, so row 0 is the top of the captured area as the buffer header
                // promises, and Compression 0 means uncompressed RGB.
                var header = new BitmapInfoHeader { Size = 40, Width = targetWidth, Height = -targetHeight, Planes = 1, BitCount = 32 };
                // Usage 0 means RGB colour values. The bits pointer refers to pixel memory owned
                // by the bitmap and stays valid until DeleteObject frees it.
                bitmap = CreateDIBSection(screen, ref header, 0, out bits, 0, 0);
                if (memory == 0 || bitmap == 0)
                {
                    Dispose();
                    return false;
                }
                // The previously selected object is kept so Dispose can select it back and detach
                // the bitmap before deleting the DC.
                original = SelectObject(memory, bitmap);
                SetStretchBltMode(memory, 4); // HALFTONE
                // GDI expects the brush origin to be reset after switching a DC into HALFTONE
                // mode.
                SetBrushOrgEx(memory, 0, 0, 0);
                (this.width, this.height) = (targetWidth, targetHeight);
            }
            // CAPTUREBLT also copies layered windows. On failure the buffer is left untouched, but
            // the cached bitmap is kept for the next call.
            if (!StretchBlt(memory, 0, 0, targetWidth, targetHeight, screen, x, y, width, height, 0x00CC0020 | 0x40000000)) return false; // SRCCOPY | CAPTUREBLT
            // The flush makes pending GDI drawing land in the DIB memory before CopyMemory reads
            // it directly.
            GdiFlush();
            Marshal.WriteInt32(buffer, 0, targetWidth);
            Marshal.WriteInt32(buffer, 4, targetHeight);
            // The stride is exactly width × 4 because 32-bit rows never need padding.
            Marshal.WriteInt32(buffer, 8, targetWidth * 4);
            Marshal.WriteInt32(buffer, 12, 0);
            // The cast to nint happens before the multiplication, so the byte count is computed at
            // native width.
            CopyMemory(buffer + 16, bits, (nint)targetWidth * targetHeight * 4);
            return true;
        }
        finally
        {
            ReleaseDC(0, screen);
        }
    }

    public void Dispose()
    {
        // Selecting the original object back detaches the bitmap, so DeleteObject can free it.
        if (memory != 0)
        {
            if (original != 0) SelectObject(memory, original);
            DeleteDC(memory);
        }
        if (bitmap != 0) DeleteObject(bitmap);
        // Zeroing the handles and cached size makes Dispose safe to repeat and forces the next
        // Grab to rebuild.
        memory = bitmap = bits = original = 0;
        width = height = 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [DllImport("user32.dll")] private static extern nint GetDC(nint window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint window, nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateDIBSection(nint dc, ref BitmapInfoHeader info, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint gdiObject);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint gdiObject);
    [DllImport("gdi32.dll")] private static extern int SetStretchBltMode(nint dc, int mode);
    [DllImport("gdi32.dll")] private static extern bool SetBrushOrgEx(nint dc, int x, int y, nint previous);
    [DllImport("gdi32.dll")] private static extern bool StretchBlt(nint target, int x, int y, int width, int height, nint source, int sourceX, int sourceY, int sourceWidth, int sourceHeight, uint operation);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();
    [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")] private static extern void CopyMemory(nint target, nint source, nint length);
}
