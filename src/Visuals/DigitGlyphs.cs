/*
 * Turns countdown text into one glyph per key and caches each glyph for reuse. Shape scans the
 * text for the multi-character keys first and otherwise takes single characters, and Get builds
 * each key's glyph once under a lock. A key with a measured brush body is loaded through BrushInk.
 * The colon is two rectangles. Any other digit is traced as a Skeleton of lines and curves,
 * widened with a flat-capped pen, scaled horizontally by Contrast and frozen. Any other character
 * becomes an empty glyph.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace EyeRest.Visuals;

// The countdown's numerals, built once per key. A key with a measured brush body is
// drawn from the brush ink; any other digit is a centreline skeleton outlined with
// a pen and then scaled horizontally by Contrast. The colon is two drawn bars.
public static class DigitGlyphs
{
    /// <summary>
    /// Pen width in skeleton units. It also sets the colon's bar height, and, multiplied by
    /// Contrast, the colon's advance and the padding added to an outlined digit's advance.
    /// </summary>
    public const double Stroke = 19;
    const double K = 0.66;

    // Horizontal factor applied to the outlined figure.
    public const double Contrast = 1.17;

    // Cap height of the skeleton, in skeleton units.
    public const double SkeletonHeight = 76;
    public const double Tracking = 10;

    // Em height the brush glyphs are loaded at.
    public static double EmHeight => 95;

    /// <summary>
    /// Shared by every Shape call and guarded only by the lock in Get; entries are never removed,
    /// so it holds one glyph per distinct key seen.
    /// </summary>
    static readonly Dictionary<string, DigitGlyph> Cache = new();

    // Measured ink boxes of the brush-drawn numerals, as fractions of the glyph.
    // "10" and "20" are drawn as single units.
    static readonly Dictionary<string, Rect> BrushBodies = new()
    {
        ["0"]  = new Rect(new Point(0.0041, 0.0271), new Point(0.9904, 0.9612)),
        ["1"]  = new Rect(new Point(0.3024, 0.0426), new Point(0.9647, 0.9942)),
        ["2"]  = new Rect(new Point(0.0392, 0.0508), new Point(0.9925, 0.9726)),
        ["3"]  = new Rect(new Point(0.0265, 0.0117), new Point(0.9759, 0.9755)),
        ["4"]  = new Rect(new Point(0.1589, 0.0727), new Point(0.9360, 0.9861)),
        ["5"]  = new Rect(new Point(0.0106, 0.0315), new Point(0.9634, 0.9915)),
        ["6"]  = new Rect(new Point(0.0338, 0.0216), new Point(0.9590, 0.9958)),
        ["7"]  = new Rect(new Point(0.1304, 0.0252), new Point(0.9799, 0.9852)),
        ["8"]  = new Rect(new Point(0.0309, 0.0321), new Point(0.9665, 0.9770)),
        ["9"]  = new Rect(new Point(0.0424, 0.0248), new Point(0.9661, 0.9942)),
        ["10"] = new Rect(new Point(0.1117, 0.0349), new Point(0.9939, 0.9842)),
        ["20"] = new Rect(new Point(0.0292, 0.0904), new Point(0.9948, 0.9677)),
    };

    // Multi-character keys, longest first so Shape takes the longest match.
    static readonly string[] Ligatures = BrushBodies.Keys
        .Where(k => k.Length > 1).OrderByDescending(k => k.Length).ToArray();

    // One glyph per key. A ligature string is matched as a unit, a single
    // character otherwise; the colon is drawn.
    public static List<DigitGlyph> Shape(string text)
    {
        // Each key uses at least one character, so text.Length is an upper bound on the count.
        var glyphs = new List<DigitGlyph>(text.Length);
        for (var i = 0; i < text.Length;)
        {
            // Defaults to one character; a ligature match replaces it. For "120", position 0 gives
            // "1" because "12" is not "10", then position 1 matches "20", giving keys "1" and
            // "20".
            var key = text[i].ToString();
            foreach (var l in Ligatures)
                if (string.CompareOrdinal(text, i, l, 0, l.Length) == 0) { key = l; break; }
            glyphs.Add(Get(key));
            // Advancing by the matched key's length guarantees progress and keeps a ligature's
            // second character from being shaped again.
            i += key.Length;
        }
        return glyphs;
    }

    static DigitGlyph Get(string key)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var cached)) return cached;
            // Every multi-character key comes from BrushBodies, so any key that reaches Build is a
            // single character and key[0] is all of it.
            var glyph = BrushBodies.TryGetValue(key, out var body)
                ? FromBrush(BrushInk.Load("Digits", key, body, EmHeight))
                : Build(key[0]);
            Cache[key] = glyph;
            return glyph;
        }
    }

    static DigitGlyph Build(char c)
    {
        if (c == ':') return Colon();
        // Characters other than digits and the colon get no ink, only a fixed advance of 40.
        if (c is < '0' or > '9') return new DigitGlyph(Geometry.Empty, 40);

        const double sx = 1 / Contrast;
        var sk = new Skeleton(sx);
        // Matches the 96-unit skeleton width; only '1' narrows it.
        var advance = 96.0;

        switch (c)
        {
            case '0':
                // A closed loop starting at the top midpoint, with each corner rounded by a
                // quadratic.
                sk.M(48, 0, closed: true).L(56, 0).Q(96, 0, 96, 38).Q(96, SkeletonHeight, 56, SkeletonHeight).L(40, SkeletonHeight).Q(0, SkeletonHeight, 0, 38).Q(0, 0, 40, 0);
                break;
            case '1':
                advance = 46;
                sk.M(0, 21, false).L(46, 0).L(46, SkeletonHeight);
                break;
            case '2':
                sk.M(0, 27, false)
                  .Q(0, 0, 40, 0).L(56, 0).Q(96, 0, 96, 24).C(96, 39, 85, 45, 64, 49).L(30, 55)
                  .C(10, 59, 0, 66, 0, SkeletonHeight).L(96, SkeletonHeight);
                break;
            case '3':
                // Two open strokes that meet at (34,34), the inner end of the upper bowl.
                sk.M(3, 0, false).L(60, 0).Q(92, 0, 92, 17).Q(92, 34, 60, 34).L(34, 34);
                sk.M(34, 34, false).L(62, 34).Q(96, 34, 96, 55).Q(96, SkeletonHeight, 62, SkeletonHeight).L(36, SkeletonHeight).Q(0, SkeletonHeight, 0, 58);
                break;
            case '4':
                sk.M(66, SkeletonHeight, false).L(66, 0).L(0, 53).L(96, 53);
                break;
            case '5':
                sk.M(93, 0, false).L(8, 0).L(4, 37)
                  .C(15, 31, 30, 30, 48, 30).L(60, 30).Q(96, 30, 96, 53).Q(96, SkeletonHeight, 60, SkeletonHeight)
                  .L(34, SkeletonHeight).Q(0, SkeletonHeight, 0, 59);
                break;
            case '6':
                Six(sk);
                break;
            case '7':
                sk.M(0, 0, false).L(96, 0).C(70, 22, 50, 47, 42, SkeletonHeight);
                break;
            case '8':
                sk.M(48, 0, closed: true).L(56, 0).Q(90, 0, 90, 17).Q(90, 34, 56, 34).L(40, 34).Q(6, 34, 6, 17).Q(6, 0, 40, 0);
                sk.M(48, 34, closed: true).L(58, 34).Q(96, 34, 96, 55).Q(96, SkeletonHeight, 58, SkeletonHeight).L(38, SkeletonHeight).Q(0, SkeletonHeight, 0, 55).Q(0, 34, 38, 34);
                break;
            case '9':
                // The six mirrored through both axes of the box it occupies.
                sk.Rotate180(96, SkeletonHeight);
                Six(sk);
                break;
        }

        // The figure is the skeleton outlined with the digit pen, scaled horizontally
        // by Contrast and shifted so the pen's half-width lies inside the origin.
        var pen = new Pen(Brushes.Black, Stroke)
        {
            StartLineCap = PenLineCap.Flat,
            EndLineCap = PenLineCap.Flat,
            LineJoin = PenLineJoin.Miter,
            MiterLimit = 2.0,
        };
        // Widening gives the pen's area. The Nonzero rule merges self-overlaps, where strokes
        // cross or figures touch, and outlining then reduces that area to a single boundary.
        var filled = sk.ToGeometry()
                        .GetWidenedPathGeometry(pen, 0.02, ToleranceType.Absolute);
        filled.FillRule = FillRule.Nonzero;
        var outlined = filled.GetOutlinedPathGeometry(0.02, ToleranceType.Absolute);
        // The pen reaches 9.5 past the skeleton on each side; after scaling, the left edge sits at
        // −9.5×1.17 = −11.115. Translating by inset and half moves the ink's top-left to the
        // origin. The advance becomes, for example, 96 + 19×1.17 = 118.23.
        const double half = Stroke / 2, inset = half * Contrast;
        var transform = new TransformGroup();
        transform.Children.Add(new ScaleTransform(Contrast, 1));
        transform.Children.Add(new TranslateTransform(inset, half));
        outlined.Transform = transform;
        // The cache holds this frozen PathGeometry, so one instance is shared by every caller.
        var frozen = PathGeometry.CreateFromGeometry(outlined);
        frozen.Freeze();
        return new DigitGlyph(frozen, advance + Stroke * Contrast);
    }

    /// <summary>
    /// The ink is carried by the BrushGlyph; the geometry is empty and the advance is the brush
    /// glyph's own.
    /// </summary>
    static DigitGlyph FromBrush(BrushGlyph b) => new(Geometry.Empty, b.Advance, b);

    static void Six(Skeleton s)
    {
        // Lower bowl as a closed loop from y=30 to the baseline, then an open stem rising from
        // (0,56) over the top to the upper right.
        s.M(48, 30, closed: true).L(56, 30).Q(96, 30, 96, 53).Q(96, SkeletonHeight, 56, SkeletonHeight).L(40, SkeletonHeight).Q(0, SkeletonHeight, 0, 53).Q(0, 30, 40, 30);
        s.M(0, 56, false).L(0, 38).Q(0, 0, 42, 0).L(54, 0).C(72, 0, 86, 3, 94, 13);
    }

    static DigitGlyph Colon()
    {
        // The advance is 19×1.17 = 22.23, the same as an outlined digit's pen padding. Each bar
        // spans the full advance and is 19 tall, at y=22 and y=62.
        var advance = Stroke * Contrast;
        var g = new GeometryGroup();
        g.Children.Add(new RectangleGeometry(new Rect(0, 22, advance, Stroke)));
        g.Children.Add(new RectangleGeometry(new Rect(0, 62, advance, Stroke)));
        g.Freeze();
        return new DigitGlyph(g, advance);
    }

    // Path builder in skeleton units; points are mapped through the horizontal
    // scale and, once requested, a half-turn about the centre of the given box.
    sealed class Skeleton
    {
        private readonly double _sx;
        readonly List<Figure> _figures = new();
        private Figure? _current;
        private Point _last;
        private bool _rotate;
        private double _rw, _rh;

        private sealed class Figure
        {
            public Point Start;
            public bool Closed;
            public readonly List<(bool cubic, Point a, Point b, Point end)> Segments = new();
        }

        public Skeleton(double sx) => _sx = sx;

        /// <summary>
        /// This affects only points added afterward; earlier figures keep their original placement.
        /// </summary>
        public void Rotate180(double w, double h) { _rotate = true; _rw = w; _rh = h; }

        private Point Map(Point p)
        {
            // The flip happens before the horizontal scale, so w and h are in unscaled skeleton
            // units.
            if (_rotate) p = new Point(_rw - p.X, _rh - p.Y);
            return new Point(p.X * _sx, p.Y);
        }

        public Skeleton M(double x, double y, bool closed = false)
        {
            // _last stays unmapped so Q can compute its control points in skeleton space. M must
            // come before L, Q or C, since they dereference _current.
            _last = new Point(x, y);
            _current = new Figure { Start = Map(_last), Closed = closed };
            _figures.Add(_current);
            return this;
        }

        public Skeleton L(double x, double y)
        {
            _last = new Point(x, y);
            _current!.Segments.Add((false, Map(_last), default, default));
            return this;
        }

        // Quadratic, drawn as a cubic whose control points lie K of the way toward
        // the quadratic's control point.
        public Skeleton Q(double cx, double cy, double x, double y)
        {
            var p0 = _last;
            var p1 = new Point(cx, cy);
            var p2 = new Point(x, y);
            // From '2': p0=(0,27), p1=(0,0), p2=(40,0), giving c1=(0,27−17.82)=(0,9.18) and
            // c2=(40−26.4,0)=(13.6,0).
            var c1 = p0 + (p1 - p0) * K;
            var c2 = p2 + (p1 - p2) * K;
            _current!.Segments.Add((true, Map(c1), Map(c2), Map(p2)));
            _last = p2;
            return this;
        }

        public Skeleton C(double x1, double y1, double x2, double y2, double x, double y)
        {
            _last = new Point(x, y);
            _current!.Segments.Add((true, Map(new Point(x1, y1)), Map(new Point(x2, y2)), Map(_last)));
            return this;
        }

        public Geometry ToGeometry()
        {
            var g = new StreamGeometry();
            using (var d = g.Open())
            {
                foreach (var fig in _figures)
                {
                    // Figures are unfilled because the result is only ever widened by a pen;
                    // Closed comes from M's flag.
                    d.BeginFigure(fig.Start, false, fig.Closed);
                    foreach (var s in fig.Segments)
                    {
                        // Curve segments are marked smooth-joined and line segments are not, which
                        // affects how the pen joins them when widening.
                        if (s.cubic) d.BezierTo(s.a, s.b, s.end, true, true);
                        else d.LineTo(s.a, true, false);
                    }
                }
            }
            // Freezing makes the stream read-only before it is widened in Build.
            g.Freeze();
            return g;
        }
    }
}
