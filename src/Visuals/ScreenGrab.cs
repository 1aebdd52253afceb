/*
 * Reads a monitor's pixels for the curtain's veil. Luma lets GDI scale the monitor down to the
 * asked width with halftone averaging and keeps only the brightness; Blur softens that in place
 * with FrostedBackdrop's box blur. Both run on any thread.
 */
using EyeRest.Interop;

namespace EyeRest.Visuals;

internal static class ScreenGrab
{
    /// <summary>The monitor's Rec.709 luma, 0-255, row-major, width columns wide.</summary>
    public static unsafe float[] Luma(Native.RECT bounds, int width, out int w, out int h)
    {
        w = width;
        // The monitor's aspect: 2560 x 1440 at 800 columns gives 450 rows.
        h = Math.Max(1, (int)Math.Round((double)width * bounds.Height / bounds.Width));

        var screen = Native.GetDC(IntPtr.Zero);
        var mem = Native.CreateCompatibleDC(screen);
        var bmi = new Native.BITMAPINFOHEADER
        {
            biSize = (uint)sizeof(Native.BITMAPINFOHEADER),
            biWidth = w,
            biHeight = -h, // top-down
            biPlanes = 1,
            biBitCount = 32
        };
        var dib = Native.CreateDIBSection(screen, ref bmi, 0, out var bits, IntPtr.Zero, 0);
        var old = Native.SelectObject(mem, dib);
        try
        {
            Native.SetStretchBltMode(mem, Native.HALFTONE);
            Native.StretchBlt(mem, 0, 0, w, h, screen, bounds.Left, bounds.Top, bounds.Width, bounds.Height, Native.SRCCOPY);
            var luma = new float[w * h];
            var p = (byte*)bits;
            for (var i = 0; i < luma.Length; i++, p += 4)
                luma[i] = 0.0722f * p[0] + 0.7152f * p[1] + 0.2126f * p[2]; // blue, green, red
            return luma;
        }
        finally
        {
            Native.SelectObject(mem, old);
            Native.DeleteObject(dib);
            Native.DeleteDC(mem);
            Native.ReleaseDC(IntPtr.Zero, screen);
        }
    }

    /// <summary>Rounds of box blur across and then down, in place.</summary>
    public static void Blur(float[] luma, int w, int h, int radius, int passes)
    {
        var across = new float[luma.Length];
        for (var pass = 0; pass < passes; pass++)
        {
            FrostedBackdrop.BoxBlur(luma, across, w, h, radius, horizontal: true);
            FrostedBackdrop.BoxBlur(across, luma, w, h, radius, horizontal: false);
        }
    }
}
