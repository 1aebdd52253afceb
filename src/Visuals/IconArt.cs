/*
 * The tray glyph: an ensō ring, open at the top right, drawn to read on a taskbar of the given
 * colour. Colour mode adds a small vermilion seal in the ring's opening; monochrome has none.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EyeRest.Visuals;

public static class IconArt
{
    private static readonly Color Seal = Color.FromRgb(0xd9, 0x46, 0x2b);

    public static BitmapSource Render(int px, Color background, bool monochrome)
    {
        // Light ink on a dark taskbar, dark ink on a light one (Rec.709 luma).
        var light = 0.2126 * background.R + 0.7152 * background.G + 0.0722 * background.B > 128;
        var ink = new SolidColorBrush(light ? Color.FromRgb(10, 10, 10) : Color.FromRgb(244, 244, 244));
        var centre = new Point(px / 2.0, px / 2.0);
        var radius = px * 0.34;
        var stroke = Math.Max(1.5, px * 0.13);

        // The ring sweeps 300 degrees clockwise from the top, leaving its opening at the top right.
        Point At(double degrees) => new(
            centre.X + radius * Math.Sin(degrees * Math.PI / 180),
            centre.Y - radius * Math.Cos(degrees * Math.PI / 180));
        var ring = new StreamGeometry();
        using (var g = ring.Open())
        {
            g.BeginFigure(At(75), false, false);
            g.ArcTo(At(15), new Size(radius, radius), 0, true, SweepDirection.Clockwise, true, false);
        }

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawGeometry(null, new Pen(ink, stroke) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, ring);
            if (!monochrome) dc.DrawEllipse(new SolidColorBrush(Seal), null, At(45), px * 0.09, px * 0.09);
        }
        var bitmap = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
