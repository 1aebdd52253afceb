/*
 * Builds every cue's Clip from Dsp calls. Each recipe fills a Buf with struck or rubbed resonators
 * and noise, places it in a room through Dsp.Room, and finishes with Dsp.Master at a fixed peak
 * and length cap. Build maps a Cue to an array of clips. Cues that repeat get several variants
 * from seeded Rng instances, and offset seeds keep each cue's variants apart from the others'.
 * Pitches are in Hz, and bowl overtones are multiples of a fundamental.
 */
namespace EyeRest.Audio;

/// <summary>
/// The synthesis recipes, assembled: struck resonators placed in a room. Repeated cues
/// come in seeded variants so consecutive plays differ slightly.
/// </summary>
internal static class SoundBank
{
	private const double E4 = 329.63, B4 = 493.88, E5 = 659.25, A5 = 880.00;

	/// <summary>Overtone ratios of the bowl, fundamental first.</summary>
	private static readonly double[] BowlRatios = [1, 2.756, 5.12, 8.07, 11.6];

	/// <summary>
	/// Seeds: Tick 1–6, Tock 51–56, Final 101–103, Click 151–155 and Skip 201–202. An unknown cue
	/// yields an empty array.
	/// </summary>
	public static Clip[] Build(Cue cue) => cue switch
	{
		Cue.Start => [Start()],
		Cue.Tick => Variants(6, s => Tick(s, tock: false)),
		Cue.Tock => Variants(6, s => Tick(s + 50, tock: true)),
		Cue.Final => Variants(3, s => Final(s + 100)),
		Cue.Chime => [Chime()],
		Cue.Snooze => [Snooze()],
		Cue.Click => Variants(5, s => Click(s + 150)),
		Cue.Skip => Variants(2, s => Skip(s + 200)),
		_ => [],
	};

	private static Clip[] Variants(int n, Func<int, Clip> make)
	{
		var v = new Clip[n];
		for (var i = 0; i < n; i++) v[i] = make(i + 1);
		return v;
	}

	// ---- spaces ---------------------------------------------------------------

	/// <summary>A short, small room.</summary>
	private static Buf Desk(Buf b) => Dsp.Room(b, 0.38, 0.16, 4, 0.5, 0.5);

	/// <summary>A long, large room.</summary>
	private static Buf Hall(Buf b, double wet = 0.3) => Dsp.Room(b, 1.7, wet, 17, 1, 0.32);

	// ---- ticks ----------------------------------------------------------------

	/// <summary>Three close strikes with a metallic ring, a wooden body and a burst of noise on the last one.</summary>
	private static void Escapement(Buf o, double at, Rng rnd, double pitch, double metal, double body)
	{
		// Strikes land at 0, about 1.7 ms and about 5.2 ms, each time jittered. Every rnd draw
		// advances the generator, so reordering these calls changes every variant.
		var first = at;
		var second = at + 0.0017 * rnd.Jitter(0.18);
		var landing = at + 0.0052 * rnd.Jitter(0.1);

		var hit = new Exc(at + 0.03)
			.Strike(first, 0.05, 0.32 * rnd.Jitter(0.15))
			.Strike(second, 0.07, 0.2 * rnd.Jitter(0.2))
			.Strike(landing, 0.05, 1)
			.Grit(landing, 0.6, 0.3, rnd);
		// One jitter shifts all the metal modes together. Each mode also gets its own smaller
		// offset and a random pan scaled by 0.2.
		var metalPitch = pitch * rnd.Jitter(0.012);

		foreach (var (freq, amp, tau) in new[] { (2950.0, 0.9, 0.009), (4660.0, 0.55, 0.006), (6815.0, 0.33, 0.0038), (9050.0, 0.14, 0.0024) })
			Dsp.Mode(o, hit, freq * metalPitch * rnd.Jitter(0.006), amp * metal, tau * rnd.Jitter(0.1), rnd.Bipolar() * 0.2);

		var thud = new Exc(at + 0.03).Strike(first, 0.25, 0.25).Strike(landing, 0.3, 1);
		// The body modes share one pitch offset, stay centred and keep fixed decay times.
		var bodyPitch = pitch * rnd.Jitter(0.008);

		foreach (var (freq, amp, tau) in new[] { (150.0, 0.16, 0.005), (418.0, 0.34, 0.014), (692.0, 0.46, 0.011), (1131.0, 0.38, 0.0078), (1718.0, 0.22, 0.0055) })
			Dsp.Mode(o, thud, freq * bodyPitch, amp * body, tau);

		// A 0.5 ms noise burst band-limited to 3.5–12 kHz at the landing, scaled with the metal
		// level.
		Dsp.Breath(o, landing, 0.5, 0.05 * metal, 3500, 12_000, rnd);
	}

	private static Clip Tick(int seed, bool tock)
	{
		var rnd = new Rng(seed);
		var b = Buf.Seconds(0.12);

		// The tock rings lower (0.885) with less metal and a full body; the tick keeps full metal
		// and a lighter body.
		if (tock) Escapement(b, 0, rnd, 0.885, 0.7, 1);
		else Escapement(b, 0, rnd, 1, 1, 0.78);

		// Desk adds about 0.437 s of tail to the 0.12 s buffer. Master keeps at most 0.6 s,
		// high-passes at 90 Hz and cuts 3 dB above 8.5 kHz.
		return Dsp.Master(Desk(b), tock ? 0.25 : 0.27, 0.6, 90, -3);
	}

	/// <summary>The last tick, with a bowl ringing on B4 under it.</summary>
	private static Clip Final(int seed)
	{
		var rnd = new Rng(seed);
		var b = Buf.Seconds(2.8);
		Escapement(b, 0, rnd, 0.78, 0.4, 1);

		// A long strike placed near the escapement's landing, so the bowl sounds under the tick.
		var ring = new Exc(0.04).Strike(0.0052, 1.1, 1);
		double[] amps = [0.8, 0.14, 0.03];
		double[] taus = [0.55, 0.22, 0.08];
		double[] splits = [0.7, 1.6, 2.8];

		for (var i = 0; i < amps.Length; i++)
			Dsp.Pair(b, ring, B4 * BowlRatios[i] * rnd.Jitter(0.0006), splits[i], amps[i], taus[i], 0.35);

		return Dsp.Master(Dsp.Room(b, 1.3, 0.24, 12, 0.9, 0.45), 0.27, 2.8, 70, -4);
	}

	// ---- bowls ----------------------------------------------------------------

	/// <summary>A struck bowl on E5 in the hall.</summary>
	private static Clip Chime()
	{
		// A fixed seed, so the chime is identical every time.
		var rnd = new Rng(7);
		var b = Buf.Seconds(6.5);
		var strike = new Exc(0.05).Strike(0, 0.55, 1).Grit(0, 1.6, 0.05, rnd);
		double[] amps = [1, 0.5, 0.2, 0.075, 0.025];
		double[] taus = [1.15, 0.62, 0.3, 0.15, 0.08];
		double[] splits = [0.9, 2.3, 3.6, 5.2, 7];
		double[] widths = [0.45, 0.35, 0.3, 0.25, 0.2];

		// The fundamental pair beats at 0.9 Hz, and the second partial sits near 659.25 × 2.756 ≈
		// 1,817 Hz.
		for (var i = 0; i < amps.Length; i++)
			Dsp.Pair(b, strike, E5 * BowlRatios[i], splits[i], amps[i], taus[i], widths[i]);

		Dsp.Breath(b, 0, 2.5, 0.04, 2500, 9000, rnd);
		return Dsp.Master(Hall(b), 0.56, 6.5, 60);
	}

	/// <summary>A rising run of five clicks, then a rubbed bowl on E4.</summary>
	private static Clip Start()
	{
		var rnd = new Rng(3);
		var clicks = Buf.Seconds(0.3);
		// The gaps shrink (58, 50, 42, 36 ms), and each click is 1.3% higher and louder, rising
		// from 0.32 to 0.60.
		double[] times = [0, 0.058, 0.108, 0.15, 0.186];

		for (var i = 0; i < times.Length; i++)
		{
			var t = times[i];
			var rise = 1 + 0.013 * i;
			var amp = 0.32 + 0.07 * i;

			var hit = new Exc(t + 0.03).Strike(t, 0.05, amp).Grit(t, 0.4, amp * 0.25, rnd);
			Dsp.Mode(clicks, hit, 3620 * rise, 0.7, 0.0032, -0.25);
			Dsp.Mode(clicks, hit, 5310 * rise, 0.4, 0.0021, 0.25);
			Dsp.Mode(clicks, hit, 7560 * rise, 0.18, 0.0015);

			var knock = new Exc(t + 0.03).Strike(t, 0.2, amp);
			Dsp.Mode(clicks, knock, 980 * rise, 0.32, 0.006);
			Dsp.Mode(clicks, knock, 1540 * rise, 0.2, 0.0045);
		}

		// The clicks get the small room before they are laid over the bowl.
		clicks = Desk(clicks);

		var bowl = Buf.Seconds(4.6);
		// The rub starts at 0.24 s, so the bowl enters after the last click at 0.186 s.
		var rub = new Exc(2).Strike(0.24, 3.2, 1).Rub(0.24, 0.42, 1.1, 1, rnd);
		double[] amps = [1, 0.38, 0.1, 0.025];
		double[] taus = [1, 0.5, 0.22, 0.1];
		double[] splits = [0.7, 1.7, 2.9, 4.2];

		for (var i = 0; i < amps.Length; i++)
			Dsp.Pair(bowl, rub, E4 * BowlRatios[i], splits[i], amps[i] * 2.2, taus[i], 0.4);

		// The hall output (about 6.6 s) is longer than the clicks buffer (about 0.74 s), so the
		// loop over the clicks stays in range.
		var mix = Hall(bowl, 0.34);
		for (var n = 0; n < clicks.Length; n++)
		{
			mix.L[n] += clicks.L[n] * 1.3;
			mix.R[n] += clicks.R[n] * 1.3;
		}

		return Dsp.Master(mix, 0.48, 4.6, 55);
	}

	/// <summary>A double click, then two short bowl notes, A5 and E5.</summary>
	private static Clip Snooze()
	{
		var rnd = new Rng(11);
		var b = Buf.Seconds(1.6);

		// Two clicks 21 ms apart, the second one louder.
		foreach (var (t, level) in new[] { (0.0, 0.6), (0.021, 1.0) })
		{
			var hit = new Exc(t + 0.03).Strike(t, 0.07, level).Grit(t, 0.4, 0.2 * level, rnd);
			Dsp.Mode(b, hit, 2430, 0.6, 0.005, -0.15);
			Dsp.Mode(b, hit, 3870, 0.32, 0.0032, 0.15);

			var knock = new Exc(t + 0.03).Strike(t, 0.3, level);
			Dsp.Mode(b, knock, 520, 0.4, 0.012);
			Dsp.Mode(b, knock, 884, 0.35, 0.008);
		}

		// Bowl notes at 70 and 190 ms; the A5 is slightly quieter than the E5.
		foreach (var (t, freq, level) in new[] { (0.07, A5, 0.85), (0.19, E5, 1.0) })
		{
			var strike = new Exc(t + 0.03).Strike(t, 1.3, 1);
			double[] amps = [level, level * 0.24, level * 0.06];
			double[] taus = [0.34, 0.12, 0.05];
			double[] splits = [1.4, 2.6, 4];

			for (var i = 0; i < amps.Length; i++)
				Dsp.Pair(b, strike, freq * BowlRatios[i], splits[i], amps[i] * 1.6, taus[i], 0.3);
		}

		return Dsp.Master(Dsp.Room(b, 0.8, 0.2, 8, 0.75, 0.4), 0.4, 1.6, 70);
	}

	// ---- interface ------------------------------------------------------------

	private static Clip Click(int seed)
	{
		var rnd = new Rng(seed);
		var b = Buf.Seconds(0.06);
		// The second strike falls about 0.9 ms after the first. One pitch jitter is shared by all
		// five modes.
		var second = 0.0009 * rnd.Jitter(0.25);
		var hit = new Exc(0.03).Strike(0, 0.04, 0.55).Strike(second, 0.04, 1).Grit(second, 0.3, 0.2, rnd);
		var pitch = rnd.Jitter(0.02);

		Dsp.Mode(b, hit, 3380 * pitch, 0.7, 0.0022, -0.1);
		Dsp.Mode(b, hit, 5140 * pitch, 0.4, 0.0015, 0.1);
		Dsp.Mode(b, hit, 7430 * pitch, 0.18, 0.001);

		var knock = new Exc(0.03).Strike(second, 0.2, 1);
		Dsp.Mode(b, knock, 1450 * pitch, 0.42, 0.004);
		Dsp.Mode(b, knock, 640 * pitch, 0.3, 0.006);

		// A very small room. Master caps the clip at 0.25 s and high-passes at 150 Hz.
		return Dsp.Master(Dsp.Room(b, 0.22, 0.08, 2, 0.35, 0.5), 0.38, 0.25, 150, -3);
	}

	private static Clip Skip(int seed)
	{
		var rnd = new Rng(seed);
		var b = Buf.Seconds(0.2);
		// The strikes are about 9 ms apart, over a lower body (212–905 Hz) than Click's.
		var second = 0.009 * rnd.Jitter(0.1);
		var hit = new Exc(0.05).Strike(0, 0.08, 0.45).Strike(second, 0.08, 1).Grit(second, 0.6, 0.25, rnd);

		Dsp.Mode(b, hit, 2120, 0.7, 0.008, -0.15);
		Dsp.Mode(b, hit, 3390, 0.4, 0.005, 0.15);
		Dsp.Mode(b, hit, 5080, 0.18, 0.003);

		var knock = new Exc(0.05).Strike(0, 0.4, 0.4).Strike(second, 0.45, 1);
		Dsp.Mode(b, knock, 212, 0.45, 0.022);
		Dsp.Mode(b, knock, 468, 0.55, 0.016);
		Dsp.Mode(b, knock, 905, 0.42, 0.01);

		return Dsp.Master(Desk(b), 0.36, 0.6, 70, -2);
	}
}
