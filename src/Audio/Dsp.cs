/*
 * Builds sounds by adding into a stereo Buf. Mode and Pair ring damped resonators driven by an Exc
 * excitation, and Breath adds filtered noise bursts. Room returns a new, longer Buf that holds the
 * dry signal plus reverb. Master filters, trims, fades and scales the result into a Clip. Every
 * generator sums into L and R instead of overwriting them, so calls can be layered on one buffer.
 * Master filters its input in place, so it comes last.
 */
namespace EyeRest.Audio;

// Sound-design primitives: modal resonators (the ring), filtered noise
// (the breath), and Freeverb-style reverbs (the space).

internal static class Dsp
{
	private const int Rate = Mixer.Rate;

	/// <summary>Constant-power pan: -1 hard left, 0 centre, +1 hard right.</summary>
	public static (double L, double R) Pan(double pan)
	{
		// Maps pan -1..1 to an angle of 0..π/2. The √2 factor gives (1, 1) at centre and (√2, 0)
		// hard left, and total power stays constant because cos² + sin² = 1.
		var a = (Math.Clamp(pan, -1, 1) + 1) * Math.PI / 4;
		return (Math.Cos(a) * Math.Sqrt(2), Math.Sin(a) * Math.Sqrt(2));
	}

	/// <summary>A damped resonant mode fed by an excitation: y[n] = x[n] + 2r·cosθ·y[n-1] - r²·y[n-2].</summary>
	public static void Mode(Buf o, Exc e, double freq, double amp, double tau, double pan = 0)
	{
		// 21,600 Hz is 0.45 of the 48 kHz rate, which keeps the resonator below Nyquist; a zero
		// amplitude would add nothing.
		if (freq <= 0 || freq >= 21_600 || amp == 0) return; // out of band: skip

		var w = 2 * Math.PI * freq / Rate;
		// Pole radius per sample: the ring's envelope falls by a factor of e every tau seconds.
		var r = Math.Exp(-1 / (tau * Rate));
		var c1 = 2 * r * Math.Cos(w);
		var c2 = r * r;
		// The impulse response of this resonator carries a 1/sin w factor, and scaling by sin w
		// cancels it.
		var g = amp * Math.Sin(w); // fundamental comes out at ~`amp`
		var (gl, gr) = Pan(pan);
		// Stops 11.5 time constants after the excitation's last sample, where e^-11.5 ≈ 1e-5
		// (about 100 dB down), instead of computing near-silence to the buffer end.
		var end = (int)Math.Min(o.Length, e.Last + tau * Rate * 11.5 + 1);
		double y1 = 0, y2 = 0;
		var x = e.X;

		for (var n = 0; n < end; n++)
		{
			var y = c1 * y1 - c2 * y2 + (n < x.Length ? g * x[n] : 0);
			y2 = y1;
			y1 = y;
			o.L[n] += y * gl;
			o.R[n] += y * gr;
		}
	}

	/// <summary>A slightly detuned pair reinforcing one mode (bending / beats).</summary>
	public static void Pair(Buf o, Exc e, double freq, double split, double amp, double tau, double width)
	{
		// Two modes split by `split` Hz beat at `split` Hz. The upper one is quieter, decays
		// slightly faster and sits on the opposite side.
		Mode(o, e, freq - split / 2, amp * 0.6, tau, -width);
		Mode(o, e, freq + split / 2, amp * 0.4, tau * 0.93, width);
	}

	/// <summary>A band-passed noise pulse with an exponential decay.</summary>
	public static void Breath(Buf o, double at, double ms, double amp, double lowHz, double highHz, Rng rng, double pan = 0)
	{
		var start = Buf.At(at);
		// Envelope length in frames: 0.5 ms gives 24, and the loop below then runs 72 frames.
		var n = (int)(ms * Rate / 1000);
		var hp = Biquad.HighPass(lowHz, 0.7);
		var lp = Biquad.LowPass(highHz, 0.7);
		var (gl, gr) = Pan(pan);

		// Runs three envelope lengths, so both filters can ring out on zero input after the
		// envelope ends at exp(-4) ≈ 0.018.
		for (var i = 0; i < n * 3 && start + i < o.Length; i++)
		{
			var env = i < n ? Math.Exp(-4.0 * i / n) : 0; // continuous fade into silence
			var s = lp.Process(hp.Process(amp * env * rng.Bipolar()));
			o.L[start + i] += s * gl;
			o.R[start + i] += s * gr;
		}
	}

	/// <summary>Stateful filters cannot be reused: each channel needs its own history.</summary>
	public static void Filter(Buf b, Func<Biquad> make)
	{
		make().Run(b.L);
		make().Run(b.R);
	}

	/// <summary>
	/// Schroeder all-pass on a circular delay of `length` samples: the magnitude stays flat while
	/// transients are smeared before they reach the delay lines.
	/// </summary>
	private sealed class AllPass(int length, double gain)
	{
		private readonly double _gain = gain;
		private readonly double[] _buf = new double[length];
		private int _i;

		public double Process(double x)
		{
			var w = _buf[_i];
			var y = -_gain * x + w;
			_buf[_i] = x + _gain * y;
			_i = (_i + 1) % _buf.Length;
			return y;
		}
	}

	/// <summary>Freeverb-style reverb: parallel combs into series all-passes, T60 set directly.</summary>
	public static Buf Room(Buf dry, double rt60, double wet, double predelayMs, double size, double damp)
	{
		// The output is extended by 1.15 × rt60 so the tail fits. The dry signal is copied in and
		// the wet signal is added on top.
		var o = new Buf(dry.Length + (int)(rt60 * 1.15 * Rate));
		Array.Copy(dry.L, o.L, dry.Length);
		Array.Copy(dry.R, o.R, dry.Length);

		var bases = new[] { 29.7, 37.1, 41.1, 43.7, 53.9, 59.3, 67.9, 73.1 };
		var buffers = new double[8][];
		var idx = new int[8];
		var gain = new double[8];
		var lp = new double[8];

		for (var k = 0; k < 8; k++)
		{
			// Delay lengths scale with size: Desk's size of 0.5 turns 29.7 ms into 712 frames.
			var len = Math.Max(8, (int)(bases[k] * size * Rate / 1000));
			buffers[k] = new double[len];
			// Loss per pass through the line: for 712 frames at an rt60 of 0.38 s,
			// 10^(-3·712/18240) ≈ 0.76.
			gain[k] = Math.Pow(10, -3 * len / (rt60 * Rate)); // 60 dB decay in rt60 seconds
		}

		// At least one frame, so the modulo below never divides by zero.
		var preLen = Math.Max(1, (int)(predelayMs * Rate / 1000));
		var pre = new double[preLen];
		var preI = 0;
		var ap1 = new AllPass((int)(4.7 * size * Rate / 1000) + 1, 0.6);
		var ap2 = new AllPass((int)(7.3 * size * Rate / 1000) + 1, 0.55);
		var sum = new double[8];
		var verbGain = wet / Math.Sqrt(8) * 0.9;

		for (var n = 0; n < o.Length; n++)
		{
			// The reverb is fed mono. Once the dry signal ends, the input is zero and only the
			// tail continues.
			var input = n < dry.Length ? 0.5 * (dry.L[n] + dry.R[n]) : 0;
			// Reading before writing delays the input by preLen frames.
			var x = pre[preI];
			pre[preI] = input;
			preI = (preI + 1) % preLen;
			x = ap2.Process(ap1.Process(x));

			double mono = 0;
			for (var k = 0; k < 8; k++)
			{
				var d = buffers[k][idx[k]];
				lp[k] = d * (1 - damp) + lp[k] * damp; // damped feedback: highs die first
				sum[k] = lp[k] * gain[k];
				mono += sum[k];
			}

			// Subtracting a quarter of the sum applies I − (2/8)·J, a Householder reflection. It
			// mixes every line into every other without adding energy, so gain[k] and damping
			// alone set the decay.
			var mix = mono * 0.25;
			double wl = 0, wr = 0;
			for (var k = 0; k < 8; k++)
			{
				var d = buffers[k][idx[k]];
				// The input enters the lines with alternating sign.
				buffers[k][idx[k]] = sum[k] - mix + x * ((k & 1) == 0 ? 1 : -1);
				idx[k] = (idx[k] + 1) % buffers[k].Length;
				if ((k & 1) == 0) wl += (k & 2) == 0 ? d : -d; else wr += (k & 2) == 0 ? d : -d;
			}

			o.L[n] += wl * verbGain;
			o.R[n] += wr * verbGain;
		}

		return o;
	}

	/// <summary>
	/// Finalise: per-channel DC-safety HPF, an optional gentle desk/air shelf, trim where the
	/// decay falls 68 dB below the peak, cap the length, fade the tail out and normalise to the peak.
	/// </summary>
	public static Clip Master(Buf b, double peak, double maxSeconds, double highPassHz = 45, double shelfDb = 0, double shelfHz = 8500)
	{
		Filter(b, () => Biquad.HighPass(highPassHz));
		if (shelfDb != 0) Filter(b, () => Biquad.HighShelf(shelfHz, shelfDb));

		// Starting at 1e-12 keeps k finite on a silent buffer.
		var max = 1e-12;
		for (var i = 0; i < b.Length; i++) max = Math.Max(max, Math.Max(Math.Abs(b.L[i]), Math.Abs(b.R[i])));
		var floor = max * Math.Pow(10, -3.4); // 68 dB below the peak

		var last = 0;
		// Scans back for the last frame above the floor. If none is found, last stays 0 and only
		// the 20 ms tail is kept.
		for (var i = b.Length - 1; i >= 0; i--)
			if (Math.Abs(b.L[i]) > floor || Math.Abs(b.R[i]) > floor) { last = i; break; }

		var n = Math.Min(b.Length, Math.Min(last + Buf.At(0.02), Buf.At(maxSeconds)));
		// The fade covers the last fifth of the clip and is never shorter than 4 ms: with n =
		// 10,000 it spans the final 2,000 frames.
		var fadeStart = Math.Max(Buf.At(0.004), (int)(n * 0.2));
		// Scales the loudest sample, measured before trimming and fading, to `peak`.
		var k = peak / max;
		var data = new float[n * 2];

		for (var i = 0; i < n; i++)
		{
			var fade = 1.0;
			var rem = n - 1 - i;

			if (rem < fadeStart) fade = 0.5 - 0.5 * Math.Cos(Math.PI * rem / fadeStart); // raised cosine out: never clicks at the trim
			data[2 * i] = (float)(b.L[i] * k * fade);
			data[2 * i + 1] = (float)(b.R[i] * k * fade);
		}

		return new Clip(data);
	}
}
