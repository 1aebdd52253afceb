/*
 * Buf holds a stereo pair of double sample arrays at 48 kHz. Exc is one shared excitation array
 * that Strike, Grit and Rub add into, each returning the same instance for chaining. Writes past
 * the array end are dropped, and Last tracks the furthest sample touched.
 */
namespace EyeRest.Audio;

internal sealed class Buf
{
    public const int Rate = 48_000;
    public readonly double[] L, R;

    public Buf(int frames) { L = new double[frames]; R = new double[frames]; }

    /// <summary>
    /// Truncates while At rounds. Example: Seconds(0.5) gives 24000 frames.
    /// </summary>
    public static Buf Seconds(double s) => new((int)(s * Rate));
    public int Length => L.Length;

    public static int At(double seconds) => (int)Math.Round(seconds * Rate);
}

internal sealed class Exc // one excitation layer (both channels share it)
{
    public readonly double[] X;
    /// <summary>
    /// Index of the furthest sample any call reached, capped at X.Length - 1; it never moves
    /// backward.
    /// </summary>
    public int Last { get; private set; }

    public Exc(double seconds) => X = new double[(int)(seconds * Buf.Rate)];

    /// <summary>One raised cosine strike: the shape of a bowl rim or a finger.</summary>
    public Exc Strike(double at, double widthMs, double amp)
    {
        var start = Buf.At(at);
        // Example: 2 ms gives 96 samples. Each raised cosine term is divided by n, so the samples
        // sum to amp whatever the width, and a single sample gets amp directly.
        var n = Math.Max(1, (int)Math.Round(widthMs * Buf.Rate / 1000));
        for (var i = 0; i < n && start + i < X.Length; i++)
            X[start + i] += amp * (n == 1 ? 1 : (1 - Math.Cos(2 * Math.PI * (i + 0.5) / n)) / n);
        Last = Math.Max(Last, Math.Min(X.Length - 1, start + n));
        return this;
    }

    /// <summary>Sliding grit: the sound of fingers on a bowl rim.</summary>
    public Exc Grit(double at, double ms, double amp, Rng rng)
    {
        var start = Buf.At(at);
        var n = (int)(ms * Buf.Rate / 1000);
        for (var i = 0; i < n && start + i < X.Length; i++)
            X[start + i] += amp * rng.Bipolar() * Math.Exp(-4.0 * i / n) / n * 4;
        Last = Math.Max(Last, Math.Min(X.Length - 1, start + n));
        return this;
    }

    /// <summary>Slow swelling rub: smoothed noise under a rise and fall envelope.</summary>
    public Exc Rub(double at, double rise, double fall, double amp, Rng rng)
    {
        var start = Buf.At(at);
        var n = Buf.At(rise + fall);
        double filt = 0;
        for (var i = 0; i < n && start + i < X.Length; i++)
        {
            var t = i / (double)Buf.Rate;
            // A quarter sine rises from 0 to 1 over rise seconds, then a quarter cosine falls back
            // to 0 over fall; squaring the envelope softens both ends.
            var env = t < rise ? Math.Sin(Math.PI / 2 * t / rise) : Math.Cos(Math.PI / 2 * (t - rise) / fall);
            // A one-pole low-pass with coefficient 0.08 smooths the white noise into a slower
            // rumble.
            filt += 0.08 * (rng.Bipolar() - filt);
            X[start + i] += amp * env * env * filt * 0.02;
        }
        Last = Math.Max(Last, Math.Min(X.Length - 1, start + n));
        return this;
    }
}
