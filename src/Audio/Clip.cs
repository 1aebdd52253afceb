/*
 * Wraps interleaved stereo float samples; Frames halves the array length, and Seconds divides that
 * by Mixer.Rate.
 */
namespace EyeRest.Audio;

/// <summary>A finished stereo sound: interleaved float samples at the mixer rate.</summary>
public sealed class Clip
{
	public float[] Data { get; }

	public int Frames => Data.Length / 2;

	public double Seconds => Frames / (double)Mixer.Rate;

	public Clip(float[] interleaved)
	{
		Data = interleaved;
	}
}
