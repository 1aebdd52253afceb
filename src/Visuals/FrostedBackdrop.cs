/*
 * Keeps a grey, blurred copy of the screen area under a region element. After Start, a
 * DispatcherTimer at Render priority calls Refresh every 140 ms. Refresh turns the region's bounds
 * into device pixels and hands them to Capture. Capture copies the screen through GDI, averages
 * 4x4 blocks into luma, blurs, and writes a Gray8 WriteableBitmap shown by the target Image.
 * Scratch arrays and the bitmap are reused until the size changes, and Stop and Dispose only halt
 * the timer.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EyeRest.Interop;

namespace EyeRest.Visuals;

/// <summary>
/// Frosted glass drawn in software: the screen pixels under the island, blurred and
/// desaturated, behind the panel content. The capture is downsampled to quarter resolution
/// and softened with two rounds of box blur, which approximates a gaussian while staying
/// cheap on a few thousand downsampled pixels.
///
/// The content behind the window is captured, softened, and painted under the content by
/// the window's own render.
/// </summary>
public sealed class FrostedBackdrop : IDisposable
{
    private readonly FrameworkElement _region;
    private readonly Image _target;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private WriteableBitmap? _bitmap;

    //EYEREST_DEBUG_BACKDROP=<path> writes the 12th snapshot of the softened field as a PNG
    //to <path>.
    private static readonly string? DebugDumpPath = Environment.GetEnvironmentVariable("EYEREST_DEBUG_BACKDROP");
    /// <summary>
    /// Captures are counted only when a dump path is set, so exactly the 12th capture is saved,
    /// once.
    /// </summary>
    private int _captures;
    private const int Downsample = 4;
    private const int BlurRadius = 3;  //2 rounds of r=3 box blur in each direction
    /// <summary>
    /// These buffers are bw * bh long. _work holds the luma and the blur result, _work2 the
    /// horizontal pass, and _gray the bytes written to the bitmap.
    /// </summary>
    private byte[] _gray = [];
    private float[] _work = [];
    private float[] _work2 = [];

    public FrostedBackdrop(FrameworkElement region, Image target)
    {
        _region = region;
        _target = target;
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(140)
        };
        _timer.Tick += (_, _) => Refresh();
    }

    public void Start()
    {
        Refresh();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    /// <summary>One capture: the island's rect as screen pixels, softened at quarter
    /// resolution. Skipped while the window is not on a live presentation source.</summary>
    public void Refresh()
    {
        // Without a presentation source PointToScreen cannot map coordinates, so capturing waits
        // until the window is shown.
        if (PresentationSource.FromVisual(_region) is null || _region.ActualWidth <= 0)
        {
            return;
        }
        try
        {
            // ActualWidth is in device-independent units, so scaling by DPI gives screen pixels:
            // 300 units at 150% is 450 pixels. PointToScreen already returns pixels.
            var dpi = VisualTreeHelper.GetDpi(_region);
            var tl = _region.PointToScreen(new Point(0, 0));
            var w = (int)Math.Round(_region.ActualWidth * dpi.DpiScaleX);
            var h = (int)Math.Round(_region.ActualHeight * dpi.DpiScaleY);
            // Below 8 pixels a side, the quarter-resolution image would be smaller than 2 pixels.
            if (w < 8 || h < 8)
            {
                return;
            }
            Capture((int)Math.Round(tl.X), (int)Math.Round(tl.Y), w, h);
        }
        catch
        {
            //PointToScreen can throw mid DPI transition; the next tick retries.
        }
    }

    private unsafe void Capture(int x, int y, int w, int h)
    {
        // For example, a 1000x600 capture becomes 250x150.
        var bw = Math.Max(2, w / Downsample);
        var bh = Math.Max(2, h / Downsample);

        var screen = Native.GetDC(IntPtr.Zero);
        var mem = Native.CreateCompatibleDC(screen);
        var bmi = new Native.BITMAPINFOHEADER
        {
            biSize = (uint)sizeof(Native.BITMAPINFOHEADER),
            biWidth = w,
            biHeight = -h,  //top-down, matching the WriteableBitmap below
            biPlanes = 1,
            biBitCount = 32
        };
        var dib = Native.CreateDIBSection(screen, ref bmi, 0, out var bits, IntPtr.Zero, 0);
        var old = Native.SelectObject(mem, dib);
        try
        {
            Native.BitBlt(mem, 0, 0, w, h, screen, x, y, Native.SRCCOPY);
            // Buffers are reallocated only when the pixel count changes, which keeps _gray the
            // same length as the bitmap written below.
            if (_work.Length != bw * bh)
            {
                _work = new float[bw * bh];
                _work2 = new float[bw * bh];
                _gray = new byte[bw * bh];
            }
            var p = (byte*)bits;
            for (var cy = 0; cy < bh; cy++)
            {
                for (var cx = 0; cx < bw; cx++)
                {
                    float sum = 0;
                    var n = 0;
                    for (var oy = 0; oy < Downsample; oy++)
                    {
                        var py = cy * Downsample + oy;
                        if (py >= h)
                        {
                            break;
                        }
                        // Rows are w * 4 bytes, since 32-bit pixels need no row padding.
                        var row = p + py * w * 4;
                        for (var ox = 0; ox < Downsample; ox++)
                        {
                            var px = cx * Downsample + ox;
                            if (px >= w)
                            {
                                break;
                            }
                            // Bytes come in blue, green, red order, so q[0] takes the blue weight.
                            var q = row + px * 4;
                            sum += 0.0722f * q[0] + 0.7152f * q[1] + 0.2126f * q[2];  //Rec.709 luma: the frosting is neutral, not the wallpaper's hue
                            n++;
                        }
                    }
                    // Dividing by the pixels actually read keeps a partial border block from
                    // darkening.
                    _work[cy * bw + cx] = sum / Math.Max(1, n);
                }
            }
        }
        finally
        {
            // The previous bitmap goes back into the memory DC before the DIB is deleted, and the
            // finally block releases both DCs even if a step above throws.
            Native.SelectObject(mem, old);
            Native.DeleteObject(dib);
            Native.DeleteDC(mem);
            Native.ReleaseDC(IntPtr.Zero, screen);
        }

        //two passes = independent box weights convolve toward a true gaussian.
        for (var pass = 0; pass < 2; pass++)
        {
            // Each round blurs rows into _work2 and columns back into _work, so the result always
            // ends in _work. With r = 3 a box spans 7 samples, which is 28 screen pixels.
            BoxBlur(_work, _work2, bw, bh, BlurRadius, horizontal: true);
            BoxBlur(_work2, _work, bw, bh, BlurRadius, horizontal: false);
        }
        for (var i = 0; i < _gray.Length; i++)
        {
            // The byte cast truncates, so 127.9 becomes 127.
            _gray[i] = (byte)Math.Clamp(_work[i], 0f, 255f);
        }
        // A new bitmap is created and assigned to the Image only when the size changes; otherwise
        // the existing one is rewritten in place.
        if (_bitmap is null || _bitmap.PixelWidth != bw || _bitmap.PixelHeight != bh)
        {
            _bitmap = new WriteableBitmap(bw, bh, 96, 96, PixelFormats.Gray8, null);
            _target.Source = _bitmap;
        }
        // The stride is bw bytes, one per Gray8 pixel.
        _bitmap.WritePixels(new Int32Rect(0, 0, bw, bh), _gray, bw, 0);

        if (DebugDumpPath is not null && ++_captures == 12)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(_bitmap.Clone()));
            using var fs = File.Create(DebugDumpPath);
            enc.Save(fs);
        }
    }

    /// <summary>One pass of a rolling-sum box blur over a line: O(n) regardless of radius,
    /// clamped at the band edges so the frost does not darken its own borders.</summary>
    internal static void BoxBlur(float[] src, float[] dst, int w, int h, int r, bool horizontal)
    {
        // Treats each row or column as a line. The window sum starts over -r..r, then slides one
        // step per pixel, adding the entering sample and dropping the leaving one. Indices clamp
        // to the border, so at i = 0 with r = 3 the first sample counts four times.
        var len = horizontal ? w : h;
        var lines = horizontal ? h : w;
        for (var line = 0; line < lines; line++)
        {
            float sum = 0;
            int Idx(int i) => horizontal ? line * w + Math.Clamp(i, 0, w - 1) : Math.Clamp(i, 0, h - 1) * w + line;
            for (var i = -r; i <= r; i++)
            {
                sum += src[Idx(i)];
            }
            for (var i = 0; i < len; i++)
            {
                // Divides by the full window of 2r + 1 samples, which is 7 here.
                dst[horizontal ? line * w + i : i * w + line] = sum / (2 * r + 1);
                sum += src[Idx(i + r + 1)] - src[Idx(i - r)];
            }
        }
    }

    public void Dispose() => _timer.Stop();
}
