/*
 * Draws an ink circle that grows with Progress. Model.Create turns the view size, Weight and Seed
 * into fixed per-sample spine points, normals and widths, plus per-bristle strips, and runs again
 * only on a resize or a Seed or Weight change. OnProgress turns Progress into a head position
 * measured in samples. It freezes each finished 12-sample chunk into its own DrawingVisual, which
 * is never redrawn, and redraws only the unfinished tail into the head visual, which is always the
 * last child. DrawRange and Model.Edge turn each strip into a filled outline between its two
 * jittered edges.
 */
using System.Windows;
using System.Windows.Media;

namespace EyeRest.Visuals;

/// <summary>
/// A brush stroke that traces a circle, from Zen calligraphy. The path is real ink: it starts as a
/// side of the brush, and as the round progresses the tip lifts and the tail drags. Where the
/// bristles run dry, the ink does not simply end, it <i>frays</i> into a last few
/// flicked strands that reach hardest at the tail.
///
/// The two edges of every bristle take independent jitter, so the brush's two sides cannot press
/// flat together into a neat bead. The body is built as strips between a resolved spine and that
/// edge instead of one polygon of branchy outlines: the flick's ink forks out of the body at
/// different places, so no single outline containing it exists.
/// </summary>
public sealed class EnsoView : FrameworkElement
{
    /// <summary>
    /// Progress is read clamped to 0..1. Each change redraws the head and commits or drops chunks.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        nameof(Progress), typeof(double), typeof(EnsoView),
        new PropertyMetadata(0.0, (d, _) => ((EnsoView)d).OnProgress()));

    public static readonly DependencyProperty InkProperty = DependencyProperty.Register(
        nameof(Ink), typeof(Brush), typeof(EnsoView), new PropertyMetadata(Brushes.Black, (d, _) => ((EnsoView)d).Repaint()));

    /// <summary>
    /// Seed drives both random generators in Model.Create, so the same seed and size always give
    /// the same stroke.
    /// </summary>
    public static readonly DependencyProperty SeedProperty = DependencyProperty.Register(
        nameof(Seed), typeof(int), typeof(EnsoView), new PropertyMetadata(11, (d, _) => ((EnsoView)d).Rebuild()));

    /// <summary>Brush width as a fraction of half the view's smaller side. 0.33 reads as a worn sumi
    /// brush: thin enough that the flick, which fans the bristles out in a
    /// wide arc, still resolves into distinct strands instead of blurring into one blob.</summary>
    public static readonly DependencyProperty WeightProperty = DependencyProperty.Register(
        nameof(Weight), typeof(double), typeof(EnsoView), new PropertyMetadata(0.33, (d, _) => ((EnsoView)d).Rebuild()));

    /// <summary>
    /// Together these give n = 380 samples, indexed 0..379, the length of every per-sample array.
    /// </summary>
    private const int BodySamples = 340;
    private const int FlickSamples = 40;
    /// <summary>
    /// The body spreads 300° over 340 samples, about 0.885° each. The flick spreads 26° over 40
    /// samples, 0.65° each, so the flick is sampled more finely.
    /// </summary>
    private const double BodySweep = 300;
    private const double FlickSweep = 26;
    /// <summary>
    /// This is the angle in degrees where the sweep begins, taken before the horizontal mirror in
    /// Model.Create.
    /// </summary>
    private const double StartAngle = 106;
    /// <summary>
    /// There are 40 bristles across the tube plus 5 strays outside it, so every per-bristle array
    /// has 45 entries.
    /// </summary>
    private const int Bristles = 40;
    private const int Strays = 5;
    private const int Chunk = 12;

    //A stroke's end swells to nothing, like a brush lift: a swell to zero is continuous and a cut at
    //any width is not. The taper runs only along the last few samples before the seal, and is
    //floored at 30% so the end stays one continuous lobe.
    private const double TailTaper = 9.0;

    /// <summary>
    /// Holds the committed chunk visuals in order, followed by _head. OnProgress relies on _head
    /// being last when it removes at Count-2 and inserts at Count-1.
    /// </summary>
    private readonly VisualCollection _children;
    private readonly DrawingVisual _head = new();
    /// <summary>
    /// This counts committed chunks. Chunk k covers samples k*12 to (k+1)*12.
    /// </summary>
    private int _committed;
    private Model? _model;
    /// <summary>
    /// This is a frozen snapshot of Ink, used by every DrawGeometry call.
    /// </summary>
    private Brush _ink = Brushes.Black;

    public EnsoView()
    {
        _children = new VisualCollection(this) { _head };
        // Hit testing is off, so pointer input passes to whatever lies beneath.
        IsHitTestVisible = false;
    }

    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    public Brush Ink { get => (Brush)GetValue(InkProperty); set => SetValue(InkProperty, value); }
    public int Seed { get => (int)GetValue(SeedProperty); set => SetValue(SeedProperty, value); }
    public double Weight { get => (double)GetValue(WeightProperty); set => SetValue(WeightProperty, value); }

    protected override int VisualChildrenCount => _children.Count;
    protected override Visual GetVisualChild(int index) => _children[index];

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        Rebuild();
    }

    /// <summary>
    /// Maps Progress to a fractional sample index. The range is extended by MaxLag so that at
    /// Progress 1 even the most lagged bristle reaches the last sample. With MaxLag 15, Progress 1
    /// gives 379 + 15 = 394 and Progress 0.5 gives 197.
    /// </summary>
    private double HeadPosition(Model m) => Math.Clamp(Progress, 0, 1) * (BodySamples + FlickSamples - 1 + m.MaxLag);

    //Rebuilding is rare (resize, or a new seed). Rebuilding and recolouring both empty the
    //children and fill them back up from zero progress, so every committed chunk is redrawn in
    //the current ink.
    private void Rebuild()
    {
        // Before the view has a size there is no model, and OnProgress draws nothing until a
        // resize builds one.
        _model = ActualWidth > 0 && ActualHeight > 0 ? Model.Create(ActualWidth, ActualHeight, Weight, Seed) : null;
        Repaint();
    }

    private void Repaint()
    {
        // A brush that is not frozen is cloned and the clone frozen, so later edits to the
        // original brush object do not reach chunks already drawn.
        _ink = Ink.IsFrozen ? Ink : Ink.CloneCurrentValue();
        if (!_ink.IsFrozen && _ink.CanFreeze)
        {
            _ink.Freeze();
        }
        // _head is re-added after Clear so that it is the only child, and therefore the last,
        // before chunks are inserted ahead of it.
        _children.Clear();
        _children.Add(_head);
        _committed = 0;
        OnProgress();
    }

    private void OnProgress()
    {
        if (_model is not { } m)
        {
            return;
        }
        // Take MaxLag 15 and head 60. Chunk 0 commits since 12 + 15 <= 60, and chunk 1 since 24 +
        // 15 <= 60. Chunk 2 does not, since 36 + 15 > 60. So the head draws from sample 24 to 60
        // minus each bristle's lag.
        var head = HeadPosition(m);

        //A chunk is committed only once every bristle, including the most lagged one, has cleared
        //it; moving backwards drops committed chunks the head has not cleared.
        while (_committed > 0 && (_committed * Chunk + m.MaxLag > head))
        {
            // Count-2 is the newest chunk, the one just before _head.
            _children.RemoveAt(_children.Count - 2);
            _committed--;
        }

        // At Progress 1 this stops after 31 chunks, since 32 * 12 = 384 > 379, so samples 372..379
        // always stay in the head visual.
        while ((_committed + 1) * Chunk + m.MaxLag <= head)
        {
            var chunk = new DrawingVisual();
            using (var dc = chunk.RenderOpen())
            {
                // Committed chunks are drawn unlagged, up to the chunk end, because every
                // bristle's lagged end has already passed it.
                DrawRange(dc, m, _committed * Chunk, (_committed + 1) * Chunk, lagged: false);
            }
            // The new chunk is inserted before _head so that _head stays last.
            _children.Insert(_children.Count - 1, chunk);
            _committed++;
        }

        using var headContext = _head.RenderOpen();
        // Each bristle stops at head minus its own lag, so the outer bristles trail the centre.
        DrawRange(headContext, m, _committed * Chunk, head, lagged: true);
    }

    /// <summary>
    /// Adds one closed outline per strip, clipped to from..to, and fills them all with one frozen
    /// geometry. from is a whole sample index, while to may be fractional.
    /// </summary>
    private void DrawRange(DrawingContext dc, Model m, int from, double to, bool lagged)
    {
        if (to <= from)
        {
            return;
        }
        //Nonzero: where bristles cross, their ink merges into one filled area instead of
        //leaving holes where the outlines overlap.
        var geometry = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (var c = geometry.Open())
        {
            var overlapStart = from > 0 ? from - 0.75 : 0;  //overlap, so chunks meet without a gap
            foreach (var (b, j0, j1) in m.Strips)
            {
                // Clips the strip to the range. For example, from 24 gives overlapStart 23.25, and
                // a strip 10..40 with to 36 becomes a = 23.25, e = 36.
                var a = Math.Max(j0, overlapStart);
                var e = Math.Min(j1, lagged ? to - m.Lag[b] : to);
                // Pieces shorter than a twentieth of a sample are skipped, so they add no sliver
                // figures.
                if (e - a < 0.05)
                {
                    continue;
                }
                //Cut-square ends: the two bristle outlines run straight to the strip's ends,
                //so a strip that is cut mid-way does not drag a bulb with it.
                c.BeginFigure(m.Edge(b, a, -1), isFilled: true, isClosed: true);
                // Only whole samples inside the clip are visited, and Edge interpolates the
                // fractional ends. So a = 23.25, e = 36 walks 23.25, 24..36, 36 along the lower
                // edge and back along the upper.
                var first = (int)Math.Ceiling(a);
                var last = (int)Math.Floor(e);
                for (var j = first; j <= last; j++)
                {
                    c.LineTo(m.Edge(b, j, -1), isStroked: true, isSmoothJoin: false);
                }
                c.LineTo(m.Edge(b, e, -1), isStroked: true, isSmoothJoin: false);
                c.LineTo(m.Edge(b, e, 1), isStroked: true, isSmoothJoin: false);
                for (var j = last; j >= first; j--)
                {
                    c.LineTo(m.Edge(b, j, 1), isStroked: true, isSmoothJoin: false);
                }
                c.LineTo(m.Edge(b, a, 1), isStroked: true, isSmoothJoin: false);
            }
        }
        geometry.Freeze();
        dc.DrawGeometry(_ink, null, geometry);
    }

    /// <summary>
    /// This is the Hermite ease 3t² - 2t³, with t clamped to 0..1. It gives 0 at or below a, 1 at
    /// or above b, and 0.5 at the midpoint, as in SmoothStep(0, 9, 4.5) = 0.5.
    /// </summary>
    private static double SmoothStep(double a, double b, double x)
    {
        var t = Math.Clamp((x - a) / (b - a), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Marks an inclusive run of samples J0..J1 where one bristle prints ink.
    /// </summary>
    private readonly record struct Strip(int Bristle, int J0, int J1);

    /// <summary>
    /// Holds all geometry for one size, weight and seed. Create builds it once, and afterwards
    /// DrawRange and Edge only read it.
    /// </summary>
    private sealed class Model
    {
        public Point[] P = [];     //spine of the stroke
        public Vector[] N = [];    //normal of the stroke
        public double[] W = [];    //brush width
        /// <summary>
        /// This is the per-sample splay factor from Splay, which Edge uses to push off-centre
        /// bristles outward.
        /// </summary>
        public double[] Spread = [];
        public double[] Offset = [];    //bristle position across the tube, -0.5..0.5
        /// <summary>
        /// Half a bristle's band, as a fraction of the brush width. Regular bristles use 0.02125
        /// with centres 0.025 apart, so neighbouring bands overlap.
        /// </summary>
        public double[] HalfBand = [];
        public float[,] JitterLo = new float[0, 0];  //the two edges of a bristle carry independent jitters
        public float[,] JitterHi = new float[0, 0];
        /// <summary>
        /// Lag is measured in samples. MaxLag, the largest, sets both the extended progress range
        /// and the commit margin.
        /// </summary>
        public double[] Lag = [];
        public double MaxLag;
        public readonly List<Strip> Strips = [];

        /// <summary>
        /// Samples are laid out in sweep order from onset to flick, then mirrored, tapered at the
        /// flick end, and reversed. Afterwards index 0 of every finished array is the tapered flick
        /// tip, so drawing starts there and moves toward the onset. u and dry are not reversed and
        /// are not read after the reversal.
        /// </summary>
        public static Model Create(double width, double height, double weight, int seed)
        {
            var rnd = new Random(seed);
            const int n = BodySamples + FlickSamples;
            var m = new Model
            {
                P = new Point[n], N = new Vector[n], W = new double[n], Spread = new double[n],
                Offset = new double[Bristles + Strays],
                HalfBand = new double[Bristles + Strays],
                JitterLo = new float[Bristles + Strays, n],
                JitterHi = new float[Bristles + Strays, n]
            };
            // For a 400x300 view at weight 0.33: halfMinor is 150, b = 49.5 px, and inner = 150 -
            // 29.7 = 120.3. An outer bristle at full width sits about b/2 from the spine, so its
            // edge lies nominally near 145, inside the 150 half-side.
            var halfMinor = Math.Min(width, height) / 2;
            var b = halfMinor * weight;
            var inner = halfMinor - b * 0.6;  //spine radius
            var center = new Point(width / 2, height / 2);

            //Two faint undulation frequencies with per-stroke phases: strokes are never identical.
            var phaseA = rnd.NextDouble() * 6.28;
            var phaseB = rnd.NextDouble() * 6.28;
            var slowPhase = rnd.NextDouble() * 6.28;
            var fastPhase = rnd.NextDouble() * 6.28;
            // The undulations are 0.8..1.6% and 0.4..0.8% of the spine radius.
            var ampA = 0.008 + rnd.NextDouble() * 0.008;
            var ampB = 0.004 + rnd.NextDouble() * 0.004;

            var u = new double[n];
            var dry = new double[n];
            for (var i = 0; i < n; i++)
            {
                // Body samples 0..339 map linearly onto 0..300°. Flick samples 340..379 continue
                // from 300.65° to 326°.
                var sweep = i < BodySamples ? BodySweep * i / 339d : BodySweep + FlickSweep * (i - BodySamples + 1d) / FlickSamples;
                u[i] = sweep / (BodySweep + FlickSweep);  //nominal progress over the whole sweep, body and flick
                var theta = (StartAngle + sweep) * Math.PI / 180;
                // The 0.02u - 0.01 term widens the radius from 0.99 to 1.01 of inner across the
                // sweep, so the stroke's two ends do not close on one circle.
                var rho = inner * (1 + ampA * Math.Sin(2 * theta + phaseA) + ampB * Math.Sin(5 * theta + phaseB) + 0.02 * u[i] - 0.01);
                m.P[i] = new Point(center.X + rho * Math.Cos(theta), center.Y + rho * Math.Sin(theta));
                m.W[i] = b * Profile(u[i], slowPhase, fastPhase);
                m.Spread[i] = Splay(u[i]);
                dry[i] = Dryness(u[i]);
            }
            for (var i = 0; i < n; i++)
            {
                // Takes the central difference of neighbouring points, one-sided at both ends, and
                // rotates that tangent by 90° to get the normal across the tube.
                var d = m.P[Math.Min(i + 1, n - 1)] - m.P[Math.Max(i - 1, 0)];
                d.Normalize();
                m.N[i] = new Vector(-d.Y, d.X);
            }

            //Mirror the whole geometry horizontally.
            for (var i = 0; i < n; i++)
            {
                m.P[i].X = 2 * center.X - m.P[i].X;
                // Mirroring the normals with the points makes every edge point the exact mirror of
                // the unmirrored one.
                m.N[i].X = -m.N[i].X;
            }

            //Bristles are spread evenly across the tube; the strays sit just outside it on
            //either side and only print where the tip splays.
            for (var bi = 0; bi < Bristles + Strays; bi++)
            {
                var stray = bi >= Bristles;
                // Regular bristles get t = -0.4875..0.4875 in steps of 0.025. For strays,
                // (bi-40)%3 runs 0,1,2,0,1, so only bi 42 sits at +0.47..0.50 and the other four
                // sit at -0.47..-0.51.
                var t = stray ? (bi - Bristles) % 3 == 2 ? 0.47 + rnd.NextDouble() * 0.03 : -(0.47 + rnd.NextDouble() * 0.04) : -0.5 + (bi + 0.5) / Bristles;
                m.Offset[bi] = t;
                // Strays are thinner, with half-bands between 0.01375 and 0.025.
                m.HalfBand[bi] = stray ? 0.0125 * (1.1 + rnd.NextDouble() * 0.9) : 0.02125;

                //One noise table gates the strand, and one per edge jitters it, so the two
                //outlines of a bristle move independently.
                var strand = NoiseTable(rnd);
                var squeezeLo = NoiseTable(rnd);
                var squeezeHi = NoiseTable(rnd);
                // This sets how many noise cells the strand gate crosses over the sweep: 15..27
                // for bristles and 16..26 for strays.
                var texScale = stray ? 16 + rnd.NextDouble() * 10 : 15 + rnd.NextDouble() * 12;
                var tex = 0.8 + rnd.NextDouble() * 0.45;
                var at = Math.Abs(t) * 2;  //0 at center, 1 at the outermost bristle
                // This scales the gate threshold: about 0.3 at the centre and about 2.62 at the
                // outer negative bristle. Dryness runs 0 before u 0.16, about 0.68 near 0.44 and
                // about 1.01 at u 1. Once dry * clean * tex passes 1, noise in 0..1 can never pass
                // the gate, so outer negative bristles drop out first.
                var clean = 0.3 + 1.9 * Math.Pow(Math.Min(at, 1), 2.4) * (t < 0 ? 1.3 : 0.8);
                // Past this u the bristle never prints: 0.9615..0.9965 at the centre and
                // 0.8515..0.9865 at the outer edge.
                var bare = 1 - (0.01 + 0.1 * rnd.NextDouble()) * (0.35 + Math.Min(at, 1));  //bristles run dry near the tip, then stop

                var start = -1;
                for (var i = 0; i < n; i++)
                {
                    // Jitter width grows with dryness, from a quarter of the half-band when wet to
                    // over the full half-band when dry. Each edge moves by noise - 0.5 times this
                    // width.
                    var squeezed = (0.25 + 0.9 * dry[i]) * m.HalfBand[bi];
                    // u * 60 spans 60 of the table's 96 cells, so the jitter never wraps around
                    // the table.
                    m.JitterLo[bi, i] = (float)((Noise(squeezeLo, u[i] * 60) - 0.5) * squeezed);
                    m.JitterHi[bi, i] = (float)((Noise(squeezeHi, u[i] * 60) - 0.5) * squeezed);

                    //Where the gate closes, the kept section ends, so a dry gap breaks the
                    //bristle into separate strips instead of one long ribbon.
                    var grip = stray
                        ? m.Spread[i] > 0.12 && Noise(strand, u[i] * texScale) > 0.7 - m.Spread[i] * 0.35 && u[i] < bare
                        : Noise(strand, u[i] * texScale) > dry[i] * clean * tex && u[i] < bare;

                    // Strays print only where Spread exceeds 0.12, which happens near the middle
                    // and the end, and they pass the gate more easily as Spread grows.
                    if (grip && start < 0)
                    {
                        start = i;
                    }
                    // A run ends at the first closed sample (end = i - 1), or at the last sample
                    // if the run is still open (end = i). Runs shorter than three samples are
                    // dropped. Grip at 5..9, closed at 10, gives Strip(5, 9), while grip at only 5
                    // and 6 gives nothing.
                    if (!grip || i == n - 1)
                    {
                        if (start >= 0)
                        {
                            var end = grip ? i : i - 1;
                            if (end - start >= 2)
                            {
                                m.Strips.Add(new Strip(bi, start, end));
                            }
                            start = -1;
                        }
                    }
                }
            }

            //Taper the width over the last samples before the seal.
            for (var i = 0; i < n; i++)
            {
                // Only samples 371..379 are scaled. The factor is 0.3 at the last sample and about
                // 0.75 at seal 4. The formula would reach 1 at seal 9, exactly where scaling
                // stops, so the width has no step.
                var seal = n - 1 - i;
                if (seal < TailTaper)
                {
                    m.W[i] *= 0.3 + 0.7 * Math.Sqrt(SmoothStep(0, TailTaper, seal));  //floored at 30%, one continuous lobe
                }
            }

            //Traversal runs the other way: every sample array, the jitter tables and the strips
            //swap direction while the image keeps its mirrored orientation.
            m.ReverseSamples();

            //Lag across the tube: outer bristles trail the head, plus a random share per bristle.
            var rng = new Random(seed ^ 0x5EED);
            // This is the arc length of one body sample in pixels, about 1.86 px when inner is
            // 120.3.
            var bodySpeed = inner * BodySweep * Math.PI / 180 / 339;
            // This is half a brush width in samples, about 13.3 in the 400x300 example.
            var block = 0.5 * b / bodySpeed;
            m.Lag = new double[Bristles + Strays];
            for (var bi = 0; bi < Bristles + Strays; bi++)
            {
                var at = Math.Min(Math.Abs(m.Offset[bi]) * 2, 1);
                // 1 - sqrt(1 - at²) rounds the lag front: about 0 at the centre and 0.85 block at
                // the edge, plus up to 0.3 block at random. In the example, outer bristles lag
                // about 11..15 samples.
                m.Lag[bi] = block * (0.85 * (1 - Math.Sqrt(1 - at * at)) + 0.3 * rng.NextDouble());
                m.MaxLag = Math.Max(m.MaxLag, m.Lag[bi]);
            }
            return m;
        }

        //Reverses the sample order: the per-sample arrays, both jitter tables per bristle, and
        //the strip ranges, which map to (n-1-J1, n-1-J0).
        private void ReverseSamples()
        {
            var n = P.Length;
            Array.Reverse(P); Array.Reverse(N); Array.Reverse(W); Array.Reverse(Spread);
            for (var bi = 0; bi < JitterLo.GetLength(0); bi++)
            {
                // Swaps each pair from both ends toward the middle.
                for (int i = 0, j = n - 1; i < j; i++, j--)
                {
                    (JitterLo[bi, i], JitterLo[bi, j]) = (JitterLo[bi, j], JitterLo[bi, i]);
                    (JitterHi[bi, i], JitterHi[bi, j]) = (JitterHi[bi, j], JitterHi[bi, i]);
                }
            }
            for (var i = 0; i < Strips.Count; i++)
            {
                var strip = Strips[i];
                // With n = 380, Strip(5, 9) becomes Strip(370, 374).
                Strips[i] = strip with { J0 = n - 1 - strip.J1, J1 = n - 1 - strip.J0 };
            }
        }

        /// <summary>
        /// Blends point, normal, width, splay and this edge's jitter linearly between the two
        /// samples around j. It then offsets from the spine along the normal by width * (splayed
        /// offset + side * HalfBand + jitter). j is clamped, so ends outside the range repeat the
        /// end sample.
        /// </summary>
        public Point Edge(int b, double j, int side)
        {
            var n = P.Length;
            j = Math.Clamp(j, 0, n - 1);
            var i0 = (int)Math.Floor(j);
            var i1 = Math.Min(i0 + 1, n - 1);
            var f = j - i0;
            var p = P[i0] + (P[i1] - P[i0]) * f;
            var d = N[i0] + (N[i1] - N[i0]) * f;
            var w = W[i0] + (W[i1] - W[i0]) * f;
            var s = Spread[i0] + (Spread[i1] - Spread[i0]) * f;
            //side -1 = lower edge, +1 = upper edge of the bristle; along tube t = Offset, HalfBand per bristle
            var squeeze = side < 0 ? JitterLo[b, i0] + (JitterLo[b, i1] - JitterLo[b, i0]) * f : JitterHi[b, i0] + (JitterHi[b, i1] - JitterHi[b, i0]) * f;

            //Splay pushes the off-center bristles outward, more on the negative side of the
            //tube than on the positive one.
            var t = Offset[b];
            // With Spread 0.5, the outer bristle at t = -0.4875 moves to about -0.72 and its
            // positive twin to about 0.59.
            var at = Math.Min(Math.Abs(t) * 2, 1.2);
            var toward = t * (1 + s * at * at * (t < 0 ? 1 : 0.45));

            return p + d * (w * (toward + side * HalfBand[b] + squeeze));
        }

        /// <summary>
        /// This Gaussian bump is 1 at c and about 0.37 at c ± s.
        /// </summary>
        private static double Bump(double u, double c, double s) => Math.Exp(-Math.Pow((u - c) / s, 2));

        //Brush width along the round: it swells in quickly at the start, with a small lift just
        //after the onset, a dip around the middle, two faint sine wobbles, and eases off toward
        //the end.
        private static double Profile(double u, double slowPhase, double fastPhase)
        {
            // onset rises along a quarter circle over u 0..0.035 and is floored at 0.03, so the
            // first sample still has width. facet takes 38% off around u 0.45, and stall halves
            // the width by u 1.
            var range = Math.Min(u / 0.035, 1);
            var onset = Math.Sqrt(1 - (1 - range) * (1 - range));
            var lift = 0.12 * Bump(u, 0.045, 0.03);
            var facet = 1 - 0.38 * Bump(u, 0.45, 0.15) + 0.04 * Math.Sin(u * 17 + slowPhase) + 0.025 * Math.Sin(u * 41 + fastPhase);
            var stall = 1 - 0.5 * SmoothStep(0.84, 1, u);  //hand pressure easing off toward the end
            return Math.Max(0.03, onset) * (1 + lift) * facet * stall;
        }

        //How dry the brush is along the round: every bristle inks the opening, a pale band
        //builds over the middle, and toward the end the brush runs dry so only a few bristles
        //reach the seal.
        private static double Dryness(double u) =>
            u < 0.16 ? 0 : 0.06 * SmoothStep(0.16, 0.28, u) + 0.62 * Bump(u, 0.44, 0.14) + 0.95 * Math.Pow(SmoothStep(0.78, 1, u), 1.2);

        //Fan the bristles out mid-way and where the load runs out, so they fray at their ends.
        private static double Splay(double u) => 0.3 * Bump(u, 0.42, 0.12) + 0.5 * SmoothStep(0.84, 1, u);

        /// <summary>
        /// Fills the table with 96 uniform values in 0..1.
        /// </summary>
        private static double[] NoiseTable(Random rnd)
        {
            var a = new double[96];
            for (var i = 0; i < a.Length; i++)
            {
                a[i] = rnd.NextDouble();
            }
            return a;
        }

        /// <summary>
        /// This is value noise: a smooth-stepped blend of the two entries around x, with indices
        /// wrapped so any x lands in the table. For example, x = 2.5 gives the midpoint of table[2]
        /// and table[3].
        /// </summary>
        private static double Noise(double[] table, double x)
        {
            var i = (int)Math.Floor(x);
            var f = x - i;
            f = f * f * (3 - 2 * f);
            var a = table[((i % table.Length) + table.Length) % table.Length];
            var b = table[(((i + 1) % table.Length) + table.Length) % table.Length];
            return a + (b - a) * f;
        }
    }
}
