/*
 * Saves PNG images of the tray icon, the break tile, the curtain and the app's windows, writing
 * one file per surface and theme into a directory. Run renders the tray sheet once, then makes a
 * light pass and a dark pass, switching the theme before it builds that pass's surfaces. Window
 * content is moved out of its window by Detach so that it can be laid out and drawn without the
 * window being shown. Every surface then goes through Save, which lays it out at its natural size
 * and encodes it at a chosen pixel scale.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using EyeRest.Audio;
using EyeRest.Core;
using EyeRest.Visuals;

namespace EyeRest.UI;

/// <summary>
/// Dev-only renderer. Writes PNGs of the tray icon, the break surfaces and the windows,
/// in light and dark themes, to the named directory.
/// </summary>
internal static class DevRender
{
    public static void Run(string dir)
    {
        // CreateDirectory does nothing if the directory already exists, and existing PNGs of the
        // same name are overwritten by File.Create in Save.
        Directory.CreateDirectory(dir);
        Save(Path.Combine(dir, "tray.png"), TraySheet(), 1);
        // Pass 0 is light and pass 1 is dark. The override and Apply run before any surface in the
        // pass is built, so every surface of the pass is created after the theme switch.
        for (var i = 0; i < 2; i++)
        {
            var dark = i == 1;
            ThemeManager.Override = dark;
            ThemeManager.Apply();
            var tag = dark ? "dark" : "light";
            Save(Path.Combine(dir, $"digits-{tag}.png"), Digits(), 2);
            Save(Path.Combine(dir, $"tile-{tag}.png"), TileSheet(), 2);
            var warning = new BreakTile();
            warning.BackdropImage.Source = TimerBackground.SampleGlass();
            warning.WarningLine.Text = "Your eyes will thank you.";
            warning.Warning.Visibility = Visibility.Visible;
            Save(Path.Combine(dir, $"warning-{tag}.png"), warning, 2);
            Save(Path.Combine(dir, $"curtain-{tag}.png"), Curtain(dark), 1.5);

            // The services live for one pass only and are disposed at the end of each loop
            // iteration, after every window built on them has been saved.
            using var app = new AppServices();
            Save(Path.Combine(dir, $"flyout-{tag}.png"), Detach(new TrayFlyout(app, 0), 320), 2);
            Save(Path.Combine(dir, $"settings-{tag}.png"), Detach(new SettingsWindow(app), 460), 2);
            // A fresh SettingsWindow is needed because Detach has already taken the content out of
            // the previous one.
            var backgrounds = new SettingsWindow(app);
            backgrounds.ShowBackgrounds(true);
            Save(Path.Combine(dir, $"backgrounds-{tag}.png"), Detach(backgrounds, 460), 2);
            var onboarding = new OnboardingWindow(app);
            Save(Path.Combine(dir, $"onboarding-{tag}.png"), Detach(onboarding, 520, 500), 2);
        }
    }

    /// <summary>Lift a window's content into a sized, backed host so it renders without running.</summary>
    private static FrameworkElement Detach(Window w, double width, double height = double.NaN)
    {
        // The content must be removed from the window before the Border adopts it, since a WPF
        // element can have only one logical parent.
        var content = (UIElement)w.Content!;
        w.Content = null;
        // When no height is given it stays NaN, so the host sizes to the content's height and only
        // the width is fixed.
        var host = new Border
        {
            Width = width,
            Height = height,
            Background = w.Background ?? Brushes.Transparent,
            Child = content
        };
        // The flyout alone gets a fixed solid grey backing, which replaces whatever background it
        // took from its window.
        if (w is TrayFlyout) host.Background = new SolidColorBrush(Color.FromRgb(0x7a, 0x7a, 0x7a));
        return host;
    }

    private static FrameworkElement Digits()
    {
        var panel = new StackPanel { Background = (Brush)Application.Current.Resources["Paper"] };
        // Each string is split on spaces, and each piece becomes one NumeralView. "0123456789"
        // gives a single view holding all ten digits, and "20 15 10 3 2 1" gives six views in a
        // row.
        foreach (var s in new[] { "0123456789", "20 15 10 3 2 1" })
        {
            var row = new WrapPanel { Margin = new Thickness(30, 24, 30, 12) };
            foreach (var ch in s.Split(' '))
                row.Children.Add(new NumeralView
                {
                    Text = ch, GlyphHeight = 90,
                    Fill = (Brush)Application.Current.Resources["Ink"],
                    Margin = new Thickness(0, 0, 40, 0)
                });
            panel.Children.Add(row);
        }
        foreach (var s in new[] { "EYE BREAK", "ABEIKMRTY" })
            panel.Children.Add(new WordmarkView
            {
                Text = s, GlyphHeight = 90, Tracking = 14,
                Fill = (Brush)Application.Current.Resources["Ink"],
                Margin = new Thickness(30, 24, 30, 12),
                HorizontalAlignment = HorizontalAlignment.Left
            });
        return panel;
    }

    private static FrameworkElement TraySheet()
    {
        // 16-32px glyph at actual size and magnified 5x, for both tray themes.
        var outer = new StackPanel();
        foreach (var dark in new[] { true, false })
        {
            var background = dark ? Color.FromRgb(0x0a, 0x0a, 0x0a) : Colors.White;
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Background = new SolidColorBrush(dark ? Color.FromRgb(0xee, 0xee, 0xee) : Color.FromRgb(0x20, 0x20, 0x20));
            // Each row holds 2 modes × 4 sizes = 8 cells, and the two rows differ in the
            // background colour passed to IconArt.
            foreach (var monochrome in new[] { false, true })   // colour, then monochrome
                foreach (var px in new[] { 16, 20, 24, 32 })
                {
                    var bmp = IconArt.Render(px, background, monochrome);
                    var cell = new StackPanel { Margin = new Thickness(14), VerticalAlignment = VerticalAlignment.Bottom };
                    cell.Children.Add(new Image { Source = bmp, Width = px, Height = px, Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left });
                    var big = new Image { Source = bmp, Width = px * 5, Height = px * 5 };
                    // Nearest-neighbour scaling keeps each source pixel a hard square, so a 16 px
                    // icon shows as an 80 px grid of visible pixels.
                    RenderOptions.SetBitmapScalingMode(big, BitmapScalingMode.NearestNeighbor);
                    cell.Children.Add(big);
                    row.Children.Add(cell);
                }
            outer.Children.Add(row);
        }
        return outer;
    }

    private static FrameworkElement TileSheet()
    {
        var res = Application.Current.Resources;
        var shot = new StackPanel { Orientation = Orientation.Horizontal };
        shot.Background = FakeDesktop();
        (double progress, string numeral, double height, bool hold)[] states =
            [(0.06, "20", 66, true), (0.45, "11", 66, false), (0.86, "3", 66, false), (1, "", 66, false)];
        // Every tile gets the same Seed, so the four tiles differ only in the fields of their
        // state.
        var seed = 5;
        foreach (var s in states)
        {
            var tile = new BreakTile { Margin = new Thickness(28) };
            tile.Enso.Seed = seed;
            // The last state has an empty numeral, so the third argument is false for it only.
            tile.ResetNumerals(s.numeral, s.height, s.numeral != "");
            tile.Prompt.Text = "Your eyes will thank you.";
            // The prompt is visible only in the first state, the one with hold set.
            tile.Prompt.Opacity = s.hold ? 1 : 0;
            tile.BackdropImage.Source = TimerBackground.SampleGlass();
            tile.Enso.Progress = s.progress;
            shot.Children.Add(tile);
        }
        return shot;
    }

    /// <summary>The blurred, dimmed capture the live curtain would show, with the prompt it ends on.</summary>
    private static unsafe FrameworkElement Curtain(bool dark)
    {
        const int w = 800, h = 450;
        // The buffer holds one float brightness per pixel, row-major, indexed y * w + x.
        var src = new float[w * h];
        // Something plausible to sit under the veil: application windows on a gradient field.
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                // The base field runs from about 70 at the left edge toward 160 at the right, plus
                // or minus 40 from the sine. At x = 0, y = 0 it is exactly 70.
                var v = 70.0 + 90 * x / w + 40 * Math.Sin(y * .012 + x * .004);
                if (x > 90 && x < 470 && y > 60 && y < 330)
                    v = y < 80 ? 40 : y % 14 < 4 && x < 90 + y * 7 % 300 ? 150 : 30;
                // This second window is tested after the first, so it wins where they overlap (x
                // 380–470, y 130–330).
                if (x > 380 && x < 740 && y > 130 && y < 400)
                    v = y < 150 ? 225 : y % 16 < 3 && x < 640 ? 90 : 245;
                // The taskbar strip is written last, so it overrides both windows in the bottom
                // rows.
                if (y > 428) v = dark ? 28 : 235;   // taskbar
                src[y * w + x] = (float)v;
            }
        ScreenGrab.Blur(src, w, h, 7, 3);
        var px = new byte[1920 * 1080];
        // The fixed block pins the byte array so that Compose can write through a raw pointer into
        // a 1920×1080 target.
        fixed (byte* p = px) VeilSurface.Compose(src, w, h, p, 1920, 1080, 1, dark);
        // The format is Gray8 with one byte per pixel, so the stride equals the width, 1920.
        var bmp = BitmapSource.Create(1920, 1080, 96, 96, PixelFormats.Gray8, null, px, 1920);
        bmp.Freeze();

        var grid = new Grid { Width = 1280, Height = 720 };
        // Stretch.Fill scales the 1920×1080 bitmap down to the 1280×720 grid.
        grid.Children.Add(new Image { Source = bmp, Stretch = Stretch.Fill });
        var curtain = new BreakCurtain();
        curtain.SetLine("Your eyes will thank you.");
        var message = curtain.PreviewContent(1280);
        message.HorizontalAlignment = HorizontalAlignment.Center;
        message.VerticalAlignment = VerticalAlignment.Center;
        // With centre alignment, a bottom margin of 57.6 raises the message's centre by half that,
        // 28.8 units above the middle.
        message.Margin = new Thickness(0, 0, 0, 720 * .08);
        grid.Children.Add(message);
        return grid;
    }

    private static Brush FakeDesktop()
    {
        var g = new LinearGradientBrush(Color.FromRgb(0x3a, 0x5b, 0x8c), Color.FromRgb(0xd9, 0x8f, 0x5e), 30);
        g.Freeze();
        return g;
    }

    private static void Save(string path, FrameworkElement e, double scale)
    {
        // Layout runs twice so that any sizes that change in the first pass have settled before
        // ActualWidth and ActualHeight are read.
        e.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        e.Arrange(new Rect(e.DesiredSize));
        e.UpdateLayout();
        e.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        e.Arrange(new Rect(e.DesiredSize));
        e.UpdateLayout();
        // DPI scales with the pixel size so the content fills the bitmap. A 320-wide flyout at
        // scale 2 becomes 640 px at 192 DPI, and fractional sizes are truncated by the int cast.
        var bmp = new RenderTargetBitmap((int)(e.ActualWidth * scale), (int)(e.ActualHeight * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bmp.Render(e);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        png.Save(fs);
    }
}
