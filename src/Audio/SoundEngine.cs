/*
 * Plays the program's cues through one Mixer. Every cue's clips are built once by SoundBank; the
 * first need starts that building on the thread pool, and a cue asked for before its clips exist
 * plays as soon as they do. The break's sounds share one voice group, so CancelBreak silences what
 * is left of a countdown; the interface cues and the volume preview have their own. Nothing sounds
 * while SoundEnabled is off, and the settings' Volume is the mixer's volume.
 */
using EyeRest.Core;

namespace EyeRest.Audio;

public sealed class SoundEngine : IDisposable
{
	private readonly SettingsService _settings;
	private readonly Mixer _mixer = new();
	private readonly Dictionary<Cue, Lazy<Clip[]>> _clips =
		Enum.GetValues<Cue>().ToDictionary(c => c, c => new Lazy<Clip[]>(() => SoundBank.Build(c)));
	/// <summary>The variant each cue played last, so the next one differs.</summary>
	private readonly Dictionary<Cue, int> _last = new();
	private bool _building;

	public SoundEngine(SettingsService settings)
	{
		_settings = settings;
		ApplyVolume();
		_settings.Changed += ApplyVolume;
	}

	/// <summary>True while the mixer holds the device open.</summary>
	public bool Busy => _mixer.Active;

	private bool Enabled => _settings.Current.SoundEnabled;

	private void ApplyVolume() => _mixer.Volume = (float)_settings.Current.Volume;

	/// <summary>Wakes the device and has the clips built, as a break begins.</summary>
	public void Prepare()
	{
		if (!Enabled) return;
		_mixer.Warm();
		Build();
	}

	/// <summary>Builds every cue off the UI thread, once, the break's own first.</summary>
	private void Build()
	{
		if (_building) return;
		_building = true;
		Task.Run(() => { foreach (var clips in _clips.Values) _ = clips.Value; });
	}

	public void StartBreak() => Sound(Cue.Start, VoiceGroup.Break);

	/// <summary>
	/// A tick each second, Tick and Tock alternating, the last one the Final cue, then the Chime
	/// when the seconds run out; all set against the mixer's clock from now.
	/// </summary>
	public void BeginCountdown(int seconds)
	{
		for (var i = 1; i < seconds; i++)
			Sound(i == seconds - 1 ? Cue.Final : i % 2 == 1 ? Cue.Tick : Cue.Tock, VoiceGroup.Break, i);
		Sound(Cue.Chime, VoiceGroup.Break, seconds);
	}

	/// <summary>Fades out the break's sounds and drops those not yet started.</summary>
	public void CancelBreak() => _mixer.Stop(VoiceGroup.Break, 0.25);

	public void Play(Cue cue) => Sound(cue, VoiceGroup.Interface);

	/// <summary>The volume preview; a new one fades out the last.</summary>
	public void Preview(Cue cue)
	{
		_mixer.Stop(VoiceGroup.Preview, 0.1);
		Sound(cue, VoiceGroup.Preview);
	}

	private void Sound(Cue cue, VoiceGroup group, double delaySeconds = 0)
	{
		if (!Enabled) return;
		var clips = _clips[cue];
		if (clips.IsValueCreated) _mixer.Play(Pick(cue, clips.Value), 1, group, delaySeconds);
		else
		{
			Build();
			// Waits for the build on the thread pool; Mixer.Play may be called from any thread.
			Task.Run(() => _mixer.Play(Pick(cue, clips.Value), 1, group, delaySeconds));
		}
	}

	/// <summary>A variant other than the one this cue played last, where it has several.</summary>
	private Clip Pick(Cue cue, Clip[] variants)
	{
		lock (_last)
		{
			var i = 0;
			if (variants.Length > 1)
			{
				var last = _last.GetValueOrDefault(cue, -1);
				i = Random.Shared.Next(variants.Length - (last >= 0 ? 1 : 0));
				if (last >= 0 && i >= last) i++;
			}
			_last[cue] = i;
			return variants[i];
		}
	}

	public void Dispose()
	{
		_settings.Changed -= ApplyVolume;
		_mixer.Dispose();
	}
}
