/*
 * Builds a frozen, tiling paper-grain brush: a 128x128 premultiplied bitmap of random alpha in the
 * ink colour, filled the same way for the same seed.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EyeRest.Visuals;

/// <summary>
/// Paper grain: a 128px tile of random, eased alpha in the ink color, tiled at a 64px
/// viewport. At low strength the grain barely shows through, so the surface reads as
/// pulp at no resizing cost.
/// </summary>
internal static class Textures
{
    public static ImageBrush Grain(Color ink, int seed, double strength)
    {
        var rnd = new Random(seed);
        var bytes = new byte[128 * 128 * 4];
        for (var i = 0; i < 128 * 128; i++)
        {
            // Cubing a uniform value leaves most pixels near transparent, since only values above
            // 0.5 exceed an eighth of the peak. strength scales that peak, so 0.2 caps alpha near
            // 51.
            var a = (byte)(Math.Pow(rnd.NextDouble(), 3) * 255 * strength);
            // Pbgra32 wants premultiplied blue, green, red, alpha, so each colour channel is
            // scaled by alpha / 255.
            bytes[i * 4 + 0] = (byte)(ink.B * a / 255);
            bytes[i * 4 + 1] = (byte)(ink.G * a / 255);
            bytes[i * 4 + 2] = (byte)(ink.R * a / 255);
            bytes[i * 4 + 3] = a;
        }
        var source = BitmapSource.Create(128, 128, 96, 96, PixelFormats.Pbgra32, null, bytes, 128 * 4);
        source.Freeze();
        var brush = new ImageBrush(source)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 64, 64),
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None
        };
        // A frozen brush can be shared between elements and threads.
        brush.Freeze();
        return brush;
    }
}
