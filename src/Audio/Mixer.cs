/*
 * Mixes scheduled Clip voices into one stereo stream for a waveOut device. Callers use Play, Stop,
 * Volume and Warm under _lock. The first Play or Warm starts a background thread on Run. Each
 * MixBlock call sums the due voices into BlockFrames frames, applies the master gain ramp and soft
 * clipping, and advances _cursor. Time is counted in absolute frames: _cursor minus _queuedFrames
 * is the frame now audible, and voice starts are set against it.
 */
using System.Runtime.CompilerServices;
using static EyeRest.Interop.Native;

namespace EyeRest.Audio;

/// <summary>
/// Mixes voices into a waveOut device. Voices are mixed per-block rather than per-frame.
/// </summary>
sealed partial class Mixer : IDisposable
{
	/// <summary>
	/// One scheduled clip. Play and Stop set its fields under _lock, and MixBlock advances it.
	/// </summary>
	private sealed class Voice
	{
		public required Clip Clip;
		public long Start; // in mixer frames
		/// <summary>
		/// Frames of the clip already mixed, so the next block resumes from here.
		/// </summary>
		public int Pos;
		public float Gain;
		public VoiceGroup Group;
		public int FadeTotal;
		public int FadeLeft = -1; // -1 means not fading
	}

	public const int Rate = 48_000;
	private const int BlockFrames = 576; // 12 ms: latency when a sound starts
	private const int BlockCount = 4;    // 48 ms queued ahead
	private const int IdleCloseFrames = 192_000; // 4 s

	private readonly object _lock = new();
	private readonly List<Voice> _voices = [];
	private long _cursor;       // frame the mix loop has produced
	private int _queuedFrames;  // produced but not yet played
	private float _gain = -1;   // negative: first block takes the target gain with no ramp
	private float _targetGain = 1;
	private Thread? _thread;
	private bool _disposed;

	public float Volume { set { lock (_lock) _targetGain = value; } }
	public bool Active { get { lock (_lock) return _thread != null; } }

	/// <summary>The frame currently leaving the device; clip delays are scheduled against this.</summary>
	private long Playhead => _cursor - _queuedFrames;

	public void Play(Clip clip, float gain, VoiceGroup group, double delaySeconds = 0)
	{
		lock (_lock)
		{
			if (_disposed) return;
			EnsureRunning();
			// With _cursor at 10,000 and 2,304 frames queued, a 0.1 s delay starts at 7,696 +
			// 4,800 = 12,496. A start already behind _cursor plays from the first frame of the
			// next block.
			var start = Playhead + (long)Math.Round(delaySeconds * Rate); // relative to now, not the mix head
			_voices.Add(new Voice { Clip = clip, Start = start, Gain = gain, Group = group });
		}
	}

	/// <summary>
	/// Opens the audio device now, if it isn't open, so the first sound isn't delayed by a
	/// driver start.
	/// </summary>
	public void Warm() { lock (_lock) if (!_disposed) EnsureRunning(); }

	/// <summary>Fades a group out, silencing not-yet-started voices outright.</summary>
	public void Stop(VoiceGroup group, double fadeSeconds)
	{
		lock (_lock)
		{
			// Voices whose start frame has not been mixed yet are dropped without a fade.
			_voices.RemoveAll(v => v.Group == group && v.Start >= _cursor);
			var total = Math.Max(1, (int)(fadeSeconds * Rate));

			// A fade only ever shortens: a voice already fading with fewer frames left keeps its
			// own fade. For example, 0.25 s sets 12,000 frames.
			foreach (var v in _voices)
				if (v.Group == group && (v.FadeLeft < 0 || v.FadeLeft > total))
				{
					v.FadeLeft = total;
					v.FadeTotal = total;
				}
		}
	}

	private void EnsureRunning()
	{
		if (_thread != null) return;

		// Nothing is queued on a fresh device, so Playhead equals _cursor until blocks are handed
		// over.
		_queuedFrames = 0;
		var t = new Thread(Run) { IsBackground = true, Name = "EyeRest audio", Priority = ThreadPriority.Highest };
		_thread = t;
		t.Start(t);
	}

	private static WAVEFORMATEX Format(bool isFloat)
	{
		// Float matches our math exactly; PCM is the fallback for the rare driver without it.
		var bits = (ushort)(isFloat ? 32 : 16);
		// Bytes per frame: 8 for stereo float and 4 for 16-bit, so the float rate is 48,000 × 8 =
		// 384,000 bytes per second.
		var block = (ushort)(2 * bits / 8);

		return new WAVEFORMATEX
		{
			wFormatTag = isFloat ? (ushort)3 : (ushort)1, // WAVE_FORMAT_IEEE_FLOAT : WAVE_FORMAT_PCM
			nChannels = 2,
			nSamplesPerSec = Rate,
			nAvgBytesPerSec = (uint)Rate * block,
			nBlockAlign = block,
			wBitsPerSample = bits,
			cbSize = 0,
		};
	}

	/// <returns>True if the block is pure silence.</returns>
	private bool MixBlock(float[] mix)
	{
		Array.Clear(mix);
		var start = _cursor;
		var end = _cursor + BlockFrames;
		var any = false;

		// Walks backwards so that RemoveAt does not skip the next voice.
		for (var vi = _voices.Count - 1; vi >= 0; vi--)
		{
			var v = _voices[vi];
			if (v.Start >= end) continue;

			// Offset into this block for a voice that starts mid-block; it is 0 for a voice
			// already playing.
			var dst = (int)Math.Max(0, v.Start - start);
			var data = v.Clip.Data;
			// Limited by both the room left in the block and the frames left in the clip.
			var count = Math.Min(BlockFrames - dst, v.Clip.Frames - v.Pos);

			for (var i = 0; i < count; i++)
			{
				var g = v.Gain;

				if (v.FadeLeft >= 0)
				{
					// The gain falls as (FadeLeft/FadeTotal)² and reaches 0 at the end. There the
					// loop stops, and the voice is removed below.
					var t = (float)v.FadeLeft / v.FadeTotal;
					g *= t * t;
					if (v.FadeLeft == 0) { count = i; break; }
					v.FadeLeft--;
				}

				var s = (v.Pos + i) * 2;
				var d = (dst + i) * 2;
				mix[d] += data[s] * g;
				mix[d + 1] += data[s + 1] * g;
			}

			v.Pos += count;
			// Any voice touched marks the block as non-silent, even if its samples are zero.
			any = true;
			if (v.Pos >= v.Clip.Frames || v.FadeLeft == 0) _voices.RemoveAt(vi);
		}

		if (_gain < 0) _gain = _targetGain;
		// A linear ramp from the previous gain to the target across one block, so volume changes
		// don't click. Going from 1 to 0.5 moves the gain by -0.5/576 per frame.
		float gain = _gain, step = (_targetGain - _gain) / BlockFrames; // one ramp per block

		for (var i = 0; i < BlockFrames; i++)
		{
			var g = gain + step * i;
			mix[2 * i] = SoftClip(mix[2 * i] * g);
			mix[2 * i + 1] = SoftClip(mix[2 * i + 1] * g);
		}

		_gain = _targetGain;
		_cursor = end;
		return !any;
	}

	/// <summary>Transparent below 0.75 FS; everything above is limited by tanh so the output never exceeds full scale.</summary>
	public static float SoftClip(float x)
	{
		var a = Math.Abs(x);
		if (a <= 0.75f) return x;

		// Continuous with slope 1 at 0.75 and approaching 1 for large inputs: an input of 1.0
		// gives 0.75 + 0.25·tanh(1) ≈ 0.94.
		var y = 0.75f + 0.25f * MathF.Tanh((a - 0.75f) / 0.25f);
		return x < 0 ? -y : y;
	}

	/// <summary>TPDF dither: converting to integer flattens the decay into steps, which is what reads as zipper. Only 16-bit devices need it.</summary>
	private static unsafe void ToPcm16(float[] mix, short* dst, ref uint rng)
	{
		// rng is passed by ref so that the generator state carries over from one block to the
		// next.
		for (var i = 0; i < mix.Length; i++)
		{
			// xorshift32
			rng ^= rng << 13;
			rng ^= rng >> 17;
			rng ^= rng << 5;
			// The low and high 16 bits give two uniform values, and their difference is triangular
			// on (−1, 1) LSB.
			var a = (rng & 0xFFFF) / 65536f;
			var b = (rng >> 16) / 65536f;
			var v = mix[i] * 32767 + (a - b); // triangular, ±1 LSB

			dst[i] = (short)Math.Clamp(MathF.Round(v), -32768, 32767);
		}
	}

	public void Dispose()
	{
		Thread? t;

		lock (_lock)
		{
			_disposed = true;
			_voices.Clear();
			t = _thread;
		}

		// Waits at most 500 ms for the thread, after releasing _lock, so the thread is not left
		// waiting on it.
		t?.Join(500);
	}
}
