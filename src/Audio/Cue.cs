/*
 * The sounds SoundBank builds, and the groups Mixer.Stop fades together.
 */
namespace EyeRest.Audio;

public enum Cue { Start, Tick, Tock, Final, Chime, Snooze, Click, Skip }

/// <summary>
/// Break holds the break's own sounds, so a snooze, skip or abort silences what is left of the
/// countdown; Interface holds the clicks and the snooze and skip cues, which that cancel must not
/// cut; Preview is the volume preview, so a new one fades the last.
/// </summary>
internal enum VoiceGroup { Break, Interface, Preview }
