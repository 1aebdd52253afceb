/*
 * Second-order IIR filters using RBJ cookbook formulas at a fixed 48 kHz, equal to Mixer.Rate. The
 * factories compute the coefficients and the constructor divides them by a0. Process keeps two
 * state values, so one instance filters exactly one continuous signal; Run filters an array in
 * place.
 */
namespace EyeRest.Audio;

/// <summary>A second-order filter (RBJ cookbook).</summary>
sealed class Biquad
{
	private readonly double _b0, _b1, _b2, _a1, _a2;
	private double _z1, _z2;

	private Biquad(double b0, double b1, double b2, double a0, double a1, double a2)
	{
		_b0 = b0 / a0; _b1 = b1 / a0; _b2 = b2 / a0; _a1 = a1 / a0; _a2 = a2 / a0;
	}

	private static (double C, double Alpha) Prep(double f, double q)
	{
		// Clamps the frequency to 0.49 × 48,000 = 23,520 Hz so that w stays below π.
		var w = 2 * Math.PI * Math.Min(f, 0.49 * Mixer.Rate) / Mixer.Rate;
		return (Math.Cos(w), Math.Sin(w) / (2 * q));
	}

	public static Biquad LowPass(double f, double q = 0.7071)
	{
		var (c, a) = Prep(f, q);
		return new((1 - c) / 2, 1 - c, (1 - c) / 2, 1 + a, -2 * c, 1 - a);
	}

	public static Biquad HighPass(double f, double q = 0.7071)
	{
		var (c, a) = Prep(f, q);
		return new((1 + c) / 2, -(1 + c), (1 + c) / 2, 1 + a, -2 * c, 1 - a);
	}

	/// <summary>Above <paramref name="f"/> the signal is scaled by <paramref name="db"/> dB: a gentle desk/air EQ move.</summary>
	public static Biquad HighShelf(double f, double db)
	{
		var a = Math.Pow(10, db / 40);
		var w = 2 * Math.PI * f / Mixer.Rate;
		var c = Math.Cos(w);
		// Alpha for a shelf slope of 1, where the cookbook square root reduces to √2. For -3 dB, A
		// = 10^(-0.075) ≈ 0.84.
		var al = Math.Sin(w) / 2 * Math.Sqrt(2);
		var b = 2 * Math.Sqrt(a) * al;
		return new(
			a * (a + 1 + (a - 1) * c + b),
			-2 * a * (a - 1 + (a + 1) * c),
			a * (a + 1 + (a - 1) * c - b),
			a + 1 - (a - 1) * c + b,
			2 * (a - 1 - (a + 1) * c),
			a + 1 - (a - 1) * c - b);
	}

	public double Process(double x)
	{
		// Transposed direct form II: _z1 and _z2 carry the state from one sample to the next.
		var y = _b0 * x + _z1;
		_z1 = _b1 * x - _a1 * y + _z2;
		_z2 = _b2 * x - _a2 * y;
		return y;
	}

	public void Run(double[] buf)
	{
		for (var i = 0; i < buf.Length; i++) buf[i] = Process(buf[i]);
	}
}
