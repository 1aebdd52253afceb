/*
 * The veil's pixels: a top-down 32-bit GDI bitmap at the monitor's full size, composed from the
 * blurred luma and dimmed as the veil is seen. It is plain GDI, so it can be made on the thread
 * pool and shown from the UI thread. VeilWindow takes it over; Dispose frees the bitmap.
 */
using EyeRest.Interop;

namespace EyeRest.Visuals;

internal sealed class VeilSurface : IDisposable
{
    public Native.RECT Bounds { get; }
    public IntPtr Bitmap { get; private set; }

    private VeilSurface(Native.RECT bounds, IntPtr bitmap)
    {
        Bounds = bounds;
        Bitmap = bitmap;
    }

    public static unsafe VeilSurface Create(Native.RECT bounds, float[] luma, int w, int h, bool dark)
    {
        var bmi = new Native.BITMAPINFOHEADER
        {
            biSize = (uint)sizeof(Native.BITMAPINFOHEADER),
            biWidth = bounds.Width,
            biHeight = -bounds.Height, // top-down
            biPlanes = 1,
            biBitCount = 32
        };
        var bitmap = Native.CreateDIBSection(IntPtr.Zero, ref bmi, 0, out var bits, IntPtr.Zero, 0);
        if (bitmap == IntPtr.Zero) throw new InvalidOperationException("The veil's bitmap could not be made.");
        Compose(luma, w, h, (byte*)bits, bounds.Width, bounds.Height, 4, dark);
        return new VeilSurface(bounds, bitmap);
    }

    /// <summary>
    /// Scales src (w x h) up to dw x dh bilinearly and writes it dimmed: the same grey in each
    /// colour byte, and 255 in the fourth byte where a pixel has four.
    /// </summary>
    public static unsafe void Compose(float[] src, int w, int h, byte* dst, int dw, int dh, int bytesPerPixel, bool dark)
    {
        // The dark theme's veil is deeper; either leaves white text legible on the brightest screen.
        var (gain, lift) = dark ? (0.36f, 0f) : (0.5f, 34f);
        var x0 = new int[dw];
        var fx = new float[dw];
        for (var x = 0; x < dw; x++)
        {
            // Pixel centres map onto pixel centres: dst x sits at src (x + 0.5) * w / dw - 0.5.
            var sx = Math.Clamp((x + 0.5f) * w / dw - 0.5f, 0, w - 1);
            x0[x] = (int)sx;
            fx[x] = sx - x0[x];
        }
        for (var y = 0; y < dh; y++)
        {
            var sy = Math.Clamp((y + 0.5f) * h / dh - 0.5f, 0, h - 1);
            var y0 = (int)sy;
            var fy = sy - y0;
            var top = y0 * w;
            var bottom = Math.Min(y0 + 1, h - 1) * w;
            var row = dst + (long)y * dw * bytesPerPixel;
            for (var x = 0; x < dw; x++)
            {
                var a = x0[x];
                var b = Math.Min(a + 1, w - 1);
                var upper = src[top + a] + (src[top + b] - src[top + a]) * fx[x];
                var lower = src[bottom + a] + (src[bottom + b] - src[bottom + a]) * fx[x];
                var grey = (byte)Math.Clamp(lift + gain * (upper + (lower - upper) * fy), 0, 255);
                var px = row + x * bytesPerPixel;
                if (bytesPerPixel == 1) { px[0] = grey; continue; }
                px[0] = px[1] = px[2] = grey;
                if (bytesPerPixel == 4) px[3] = 255;
            }
        }
    }

    public void Dispose()
    {
        if (Bitmap == IntPtr.Zero) return;
        Native.DeleteObject(Bitmap);
        Bitmap = IntPtr.Zero;
    }
}
