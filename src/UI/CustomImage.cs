/*
 * Holds the user's timer picture as a square PNG of Size pixels in the app's data folder and draws
 * it onto the theme's ground colour. Prepare turns a chosen JPEG, PNG or BMP into those PNG bytes
 * by centre-cropping, scaling and applying the JPEG orientation tag. Save decodes the bytes before
 * writing them through a temporary file. Load and Decode always read the whole image into memory
 * and close the stream, and Render composites the result with a radial veil for the current theme.
 */
using System.Runtime.InteropServices;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EyeRest.Core;

namespace EyeRest.UI;

/// <summary>
/// The timer's own image: the one the user chose, read on open so no handle is held, and
/// drawn tinted by the current theme's colours. The PNG that exists on disk is exactly
/// what is drawn.
/// </summary>
internal static class CustomImage
{
    private const int Size = 720;                   // the finest detail the clock ever draws at
    private static string SavedPath => Path.Combine(AppPaths.DataDir, "timer-image.png");

    /// <summary>The chosen image, or null when there is none or it cannot be read.</summary>
    public static BitmapSource? Load()
    {
        if (!File.Exists(SavedPath)) return null;
        // The exception filter returns null only for image and file errors; anything else
        // propagates.
        try { using var stream = File.OpenRead(SavedPath); return Decode(stream); }
        catch (Exception e) when (IsImageError(e)) { return null; }
    }

    /// <summary>Everything an image can fail with - unreadable, corrupt, too big or an unknown format.</summary>
    public static bool IsImageError(Exception e) => e is IOException or InvalidDataException or UnauthorizedAccessException
        or NotSupportedException or FormatException or ArgumentException or InvalidOperationException or COMException;

    /// <summary>
    /// Crops the chosen picture to a square, scales it to <see cref="Size"/> and
    /// encodes it as exactly what will be drawn (PNG). It cannot become a handle
    /// to the original file.
    /// </summary>
    public static byte[] Prepare(string path)
    {
        // The stream stays open for the whole method because BitmapCacheOption.None decodes frames
        // lazily.
        using var stream = File.OpenRead(path);

        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
        if (decoder is not (JpegBitmapDecoder or PngBitmapDecoder or BmpBitmapDecoder))
            throw new NotSupportedException(); // another decoder may invoke unsafe codecs; reject before inspecting its frames.

        var frame = decoder.Frames[0];
        var (width, height) = (frame.PixelWidth, frame.PixelHeight);
        var edge = Math.Min(width, height);
        // The long product avoids int overflow: 50000 × 50000 is 2.5 billion, beyond int's range.
        if ((long)width * height > 100_000_000) throw new InvalidDataException("Image exceeds 100 megapixels.");

        // Centre crop: a 1920×1080 frame gives edge 1080 and an offset of (420, 0).
        BitmapSource source = new CroppedBitmap(frame, new Int32Rect((width - edge) / 2, (height - edge) / 2, edge, edge));

        // For edge 1080 the factor is 720/1080 ≈ 0.667; smaller images are scaled up.
        var factor = (double)Size / edge;
        source = new TransformedBitmap(source, new ScaleTransform(factor, factor));

        // A JPEG may be stored sideways; honour its orientation tag so
        // the timer image matches what the user sees elsewhere.
        if (decoder is JpegBitmapDecoder && frame.Metadata is BitmapMetadata meta
            && meta.GetQuery("/app1/ifd/{ushort=274}") is ushort orientation)
        {
            // Orientations 2, 4, 5 and 7 are the mirrored ones, so the horizontal flip is applied
            // before the rotation.
            if (orientation is 2 or 4 or 5 or 7)
                source = new TransformedBitmap(source, new ScaleTransform(-1, 1));

            var angle = orientation switch
            {
                3 or 4 => 180, 5 or 8 => 270, 6 or 7 => 90, _ => 0,
            };
            if (angle != 0) source = new TransformedBitmap(source, new RotateTransform(angle));
        }

        // Four bytes per Bgra32 pixel; the row stride is Size × 4 = 2880 bytes.
        var pixels = new byte[Size * Size * 4];
        new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, Size * 4, 0);
        var image = BitmapSource.Create(Size, Size, 96, 96, PixelFormats.Bgra32, null, pixels, Size * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));

        using var memory = new MemoryStream();
        encoder.Save(memory);
        return memory.ToArray();
    }

    private static BitmapSource Decode(Stream stream)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes everything during EndInit, so the caller may dispose the stream straight
        // after.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        // Setting both dimensions forces a Size by Size result whatever the stored image's size.
        image.DecodePixelWidth = Size;
        image.DecodePixelHeight = Size;
        image.EndInit();
        // Freezing makes the bitmap immutable and usable from any thread.
        image.Freeze();
        return image;
    }

    /// <summary>Validates and decodes therefore no later theme switch can re-open a user-controlled file.</summary>
    public static BitmapSource Save(byte[] png)
    {
        using var memory = new MemoryStream(png);
        // Decoding first means bytes that fail to decode throw before anything is written to disk.
        var decoded = Decode(memory);
        Directory.CreateDirectory(AppPaths.DataDir);
        var temp = SavedPath + ".tmp";
        try
        {
            File.WriteAllBytes(temp, png);
            // Replacing the file by a move leaves either the old image or the complete new one,
            // never a partly written file.
            File.Move(temp, SavedPath, overwrite: true);
        }
        finally { File.Delete(temp); }
        return decoded;
    }

    /// <summary>
    /// File.Delete does not throw when the file is absent, so removing twice is harmless.
    /// </summary>
    public static void Remove() => File.Delete(SavedPath);

    /// <summary>
    /// The picture laid on the theme's ground colour - black for a dark clock, white for a
    /// light one - with a radial veil of that colour that thickens towards the edges.
    /// </summary>
    public static BitmapSource Render(BitmapSource image, int width)
    {
        var dark = ThemeManager.IsDark;
        var tint = dark ? Colors.Black : Colors.White;
        var area = new Rect(0, 0, width, width);

        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(tint), null, area);
            // The image is stretched to the square area; the ground colour shows through any
            // transparent pixels.
            dc.DrawImage(image, area);

            var fade = new RadialGradientBrush();                          // the thinner margin dissolves
            // Stop offsets are relative to the brush radius: alpha holds at 156 (dark) or 137
            // (light) out to half the radius, falls to 108 at 0.88 and continues towards 25 beyond
            // the rim, which the square's corners at about 1.41 reach.
            fade.GradientStops.Add(new GradientStop(tint with { A = dark ? (byte)156 : (byte)137 }, 0.50));
            fade.GradientStops.Add(new GradientStop(tint with { A = 108 }, 0.88));
            fade.GradientStops.Add(new GradientStop(tint with { A = 25 }, 1.35));
            dc.DrawRectangle(fade, null, area);
        }

        // RenderTargetBitmap needs premultiplied Pbgra32, and freezing lets the result be shared.
        var rendered = new RenderTargetBitmap(width, width, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(visual);
        rendered.Freeze();
        return rendered;
    }
}
