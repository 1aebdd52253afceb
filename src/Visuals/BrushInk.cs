/*
 * The glyph types DigitGlyphs builds, and BrushInk, which loads a brush-drawn key. No brush art
 * ships, so BrushInk takes each key's shape from the typeface the set names (WPF falls back to
 * its default face where no such face is installed), outlines it, and fits the outline into the
 * key's measured ink box. Everything returned is frozen, so it can be cached and shared.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace EyeRest.Visuals;

/// <summary>One key of the countdown: its outline, or, for a brush-drawn key, its brush ink.</summary>
public sealed record DigitGlyph(Geometry Geometry, double Advance, BrushGlyph? Brush = null);

/// <summary>One brush-drawn key: its ink, placed in a glyph cell as wide as Advance.</summary>
public sealed record BrushGlyph(Geometry Ink, double Advance);

internal static class BrushInk
{
    /// <summary>
    /// body is the key's ink box as fractions of a glyph cell emHeight tall; the cell's width is
    /// what the ink, at that height and its own aspect, takes at body's share of it.
    /// </summary>
    public static BrushGlyph Load(string set, string key, Rect body, double emHeight)
    {
        var text = new FormattedText(key, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(set), emHeight, Brushes.Black, 1.0);
        var outline = text.BuildGeometry(new Point(0, 0));
        var ink = outline.Bounds;
        if (ink.IsEmpty || ink.Height <= 0) return Frozen(new BrushGlyph(Geometry.Empty, emHeight / 2));

        // E.g. body 0.0265..0.9755 of 95 high gives a scale that makes the ink 90.2 tall.
        var scale = body.Height * emHeight / ink.Height;
        var advance = ink.Width * scale / body.Width;
        var fit = new Matrix();
        fit.Translate(-ink.X, -ink.Y);
        fit.Scale(scale, scale);
        fit.Translate(body.X * advance, body.Y * emHeight);
        outline.Transform = new MatrixTransform(fit);
        return Frozen(new BrushGlyph(PathGeometry.CreateFromGeometry(outline), advance));
    }

    private static BrushGlyph Frozen(BrushGlyph glyph)
    {
        glyph.Ink.Freeze();
        return glyph;
    }
}
