/*
 * Describes the choices for the break tile's background: frosted glass, six embedded images and an
 * optional personal photo. The static members hold the catalogue and the current photo, and Find
 * turns a saved id back into one of them. An instance then produces decoded, optionally grey
 * artwork for the tile or a small brush for the settings. Embedded images load per theme, so
 * results depend on ThemeManager.IsDark at the time of each call.
 */
namespace EyeRest.UI;

using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// As a record it compares by value, so two instances with equal fields, Photo included, count as
/// the same background.
/// </summary>
internal sealed record TimerBackground(string Id, string Name, string Description)
{
    /// <summary>Frosted glass over the desktop instead of an image.</summary>
    public static readonly TimerBackground Glass = new(
        Id: "glass",
        Name: "Glass",
        Description: "Frosted glass over the desktop.");

    /// <summary>Saved in the settings in place of an embedded background.</summary>
    private const string CustomId = "custom";

    /// <summary>Set only when a photo is loaded; the built-ins decode per theme at size.</summary>
    private BitmapSource? Photo { get; init; }

    /// <summary>The embedded images, each in a dark and a light variant.</summary>
    public static readonly TimerBackground[] All =
    [
        new (
            Id: "M01_Atelier",
            Name: "Paper",
            Description: "Warm cream with pale ink."),

        new (
            Id: "M02_Grounds",
            Name: "Terrace",
            Description: "Sand beneath cypress and sky."),

        new (
            Id: "M03_Structures",
            Name: "Angular",
            Description: "Hard-edged weatherboard planes."),

        new (
            Id: "M04_Artifacts",
            Name: "Tessera",
            Description: "Soft tiles of remembered colour."),

        new (
            Id: "M05_Objects",
            Name: "Spoons",
            Description: "One spoon radiating into a fan."),

        new (
            Id: "M06_Lines",
            Name: "Trace",
            Description: "Hairline drawings on white."),
    ];

    /// <summary>What the settings call the person's own photo.</summary>
    public static TimerBackground? Custom { get; private set; } = CustomImage.Load() is { } photo ? FromPhoto(photo) : null;

    private static TimerBackground FromPhoto(BitmapSource image) => new(
        Id: CustomId,
        Name: "Your image",
        Description: "A square crop of your picture, saved on this device.")
    {
        Photo = image,
    };

    /// <summary>Replaces the photo from a finished crop, written to the data folder.</summary>
    public static TimerBackground ReplacePhoto(byte[] png)
    {
        // Each replacement makes a new instance, so a caller holding the previous Custom keeps the
        // old photo.
        var background = FromPhoto(CustomImage.Save(png));
        Custom = background;
        return background;
    }

    public static void RemovePhoto()
    {
        CustomImage.Remove();
        Custom = null;
    }

    /// <summary>
    /// Resolves a saved id. Falls back to the default rather than failing, so an
    /// embedded image that has been withdrawn cannot leave the break without a wallpaper.
    /// </summary>
    public static TimerBackground Find(string id)
    {
        if (id == CustomId)
        {
            // A saved custom id with no photo loaded, for instance after RemovePhoto, resolves to
            // Glass.
            return Custom ?? Glass;
        }
        return Array.Find(All, b => b.Id == id) ?? Glass;
    }

    /// <summary>
    /// The image to fill the tile with, decoded to size.
    /// </summary>
    /// <remarks>
    /// Monochrome keeps the image and lets only the hue go.
    /// </remarks>
    public BitmapSource Artwork(bool monochrome, int width = 720)
    {
        // A photo is rendered through CustomImage, and an embedded image is decoded from resources
        // in the current theme.
        var image = Photo is { } photo ? CustomImage.Render(photo, width) : EmbeddedImage(width);

        if (!monochrome)
        {
            return image;
        }

        // Gray8 keeps only luminance at one byte per pixel. Freezing makes the grey result
        // immutable, matching the colour path.
        var grey = new FormatConvertedBitmap(image, PixelFormats.Gray8, null, 0);
        grey.Freeze();
        return grey;
    }

    private BitmapSource EmbeddedImage(int width)
    {
        var theme = ThemeManager.IsDark ? "dark" : "light";
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // For example, Id M02_Grounds in dark mode loads Assets/Backgrounds/M02_Grounds-dark.jpg.
        bitmap.UriSource = new Uri($"pack://application:,,,/Assets/Backgrounds/{Id}-{theme}.jpg");
        // Only the width is set, so the height follows the aspect ratio. OnLoad reads the whole
        // image at EndInit, so nothing stays open afterwards.
        bitmap.DecodePixelWidth = width;
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>A miniature of the background for the settings, decoded small.</summary>
    public Brush Swatch(bool monochrome)
    {
        // Glass has no image, so its swatch is a grey gradient at 45 degrees, running from 22 to
        // 90 in dark mode and from 160 to 245 in light mode.
        if (this == Glass)
        {
            byte low = ThemeManager.IsDark ? (byte)22 : (byte)160;
            byte high = ThemeManager.IsDark ? (byte)90 : (byte)245;
            return new LinearGradientBrush(Color.FromRgb(low, low, low), Color.FromRgb(high, high, high), 45);
        }
        return new ImageBrush(Artwork(monochrome, width: 180));
    }

    /// <summary>
    /// Stand-in for the captured frost so the layout can be judged without a wallpaper behind it.
    /// </summary>
    public static BitmapSource SampleGlass()
    {
        const int size = 60;
        var pixels = new byte[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // v spans 120 ± 110, which is 10 to 230, so the clamp only guards the byte cast.
                // At x 0, y 0 it is 120 + 70·sin 1 ≈ 178.9, stored as 178.
                double v = 120
                         + 70 * Math.Sin(x * 0.09 + 1) * Math.Cos(y * 0.07)
                         + 40 * Math.Sin((x + y) * 0.05);
                pixels[y * size + x] = (byte)Math.Clamp(v, 0, 255);
            }
        }
        // Gray8 uses one byte per pixel, so the stride equals the width of 60.
        var source = BitmapSource.Create(size, size, 96, 96, PixelFormats.Gray8, null, pixels, size);
        source.Freeze();
        return source;
    }
}
