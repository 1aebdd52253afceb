/*
 * Produces a repeatable pseudo-random sequence from an integer seed using shift-and-xor state
 * updates with a multiplied output.
 */
namespace EyeRest.Audio;

/// <summary>Deterministic white noise source, so a render is reproducible.</summary>
internal sealed class Rng
{
    private ulong _s;
    public Rng(int seed)
    {
        _s = unchecked((uint)seed) * 0x9E3779B97F4A7C15UL ^ 0xD1B54A32D192ED03UL;
        // An all-zero state would stay zero under the xor-shifts forever, so it is forced to 1.
        if (_s == 0) _s = 1;
        Next();
    }

    private ulong Next()
    {
        _s ^= _s >> 12;
        _s ^= _s << 25;
        _s ^= _s >> 27;
        return _s * 0x2545F4914F6CDD1DUL;
    }

    /// <summary>
    /// Takes the top 53 bits, which yields a double in [0, 1); Bipolar maps that to [-1, 1).
    /// </summary>
    public double Uniform() => (Next() >> 11) * (1.0 / (1UL << 53));
    public double Bipolar() => Uniform() * 2 - 1;

    /// <summary>Multiplier around 1: jitter(0.2) is anywhere in 0.8..1.2.</summary>
    public double Jitter(double amount) => 1 + Bipolar() * amount;
}
