/*
 * Tests the synthesised cues, the mixer's soft clipper, the engine's silent mode and the sizes of
 * the native structs. The Cues table gives the expected shape of each cue. The two SoundBank tests
 * walk that table and build every cue's clips, checking their count, peak, length, repeatability
 * and that the variants differ. The engine test turns sound off in its own settings file, which is
 * why this class shares the settings collection with SettingsTests.
 */
using System.Runtime.InteropServices;
using EyeRest.Audio;
using EyeRest.Core;
using static EyeRest.Interop.Native;

namespace EyeRest.Tests;

[Collection("settings file")]
public sealed class SoundTests
{
    // Variants, Master peak and length cap of each cue, as SoundBank builds it.
    private static readonly (Cue Cue, int Variants, float Peak, double Cap)[] Cues =
    [
        (Cue.Start, 1, 0.48f, 4.6), (Cue.Tick, 6, 0.27f, 0.6), (Cue.Tock, 6, 0.25f, 0.6),
        (Cue.Final, 3, 0.27f, 2.8), (Cue.Chime, 1, 0.56f, 6.5), (Cue.Snooze, 1, 0.4f, 1.6),
        (Cue.Click, 5, 0.38f, 0.25), (Cue.Skip, 2, 0.36f, 0.6),
    ];

    [Fact]
    public void Each_cue_builds_its_variants_at_its_peak_within_its_cap()
    {
        foreach (var (cue, variants, peak, cap) in Cues)
        {
            var clips = SoundBank.Build(cue);
            Assert.Equal(variants, clips.Length);
            foreach (var clip in clips)
            {
                // The peak is compared to three decimal places, so every clip must be scaled to
                // its listed level. For example, each Tick clip peaks at 0.27.
                Assert.Equal(peak, clip.Data.Max(MathF.Abs), 3);
                // The lower bound of 0.01 seconds rules out empty clips.
                Assert.InRange(clip.Seconds, 0.01, cap);
            }
        }
    }

    [Fact]
    public void A_cue_built_twice_is_the_same_and_its_variants_differ()
    {
        foreach (var (cue, _, _, _) in Cues)
        {
            var first = SoundBank.Build(cue);
            var second = SoundBank.Build(cue);
            for (var i = 0; i < first.Length; i++)
            {
                // A second build must give identical samples, so synthesis cannot depend on timing
                // or unseeded randomness.
                Assert.Equal(first[i].Data, second[i].Data);
                // Clip i is compared with every earlier clip, so all variants of a cue are
                // pairwise distinct.
                for (var j = 0; j < i; j++) Assert.NotEqual(first[i].Data, first[j].Data);
            }
        }
    }

    [Fact]
    public void SoftClip_passes_up_to_075_and_keeps_larger_values_under_full_scale()
    {
        // Values up to ±0.75 pass through unchanged.
        foreach (var x in new[] { 0f, 0.3f, -0.5f, 0.75f, -0.75f }) Assert.Equal(x, Mixer.SoftClip(x));
        foreach (var x in new[] { 0.76f, 1f, 4f, 1000f })
        {
            Assert.InRange(Mixer.SoftClip(x), 0.75f, 1f);
            // Larger inputs stay within 0.75 to 1, and the curve is odd-symmetric about zero.
            Assert.Equal(-Mixer.SoftClip(x), Mixer.SoftClip(-x));
        }
        // The output still rises between 0.76 and 1, and 1.0 maps below 0.95, so loud samples are
        // compressed rather than flattened.
        Assert.True(Mixer.SoftClip(0.76f) < Mixer.SoftClip(1f) && Mixer.SoftClip(1f) < 0.95f);
    }

    [Fact]
    public void Nothing_sounds_while_sound_is_off()
    {
        File.Delete(AppPaths.SettingsFile);
        var settings = SettingsService.Load();
        settings.Update(s => s.SoundEnabled = false);
        using var sound = new SoundEngine(settings);

        // With sound on these would open the device; off, the mixer never starts.
        sound.Prepare();
        sound.StartBreak();
        sound.BeginCountdown(20);
        sound.Play(Cue.Click);
        sound.Preview(Cue.Chime);

        // Busy is still false after every call, so none of them started playback.
        Assert.False(sound.Busy);
    }

    [Fact]
    public void The_device_and_shell_structs_have_the_windows_layout()
    {
        // Marshal.SizeOf gives the unmanaged size, which must match the layout Windows expects.
        // For example, WAVEFORMATEX is 18 bytes with no trailing padding.
        Assert.Equal(18, Marshal.SizeOf<WAVEFORMATEX>());
        Assert.Equal(40, Marshal.SizeOf<MONITORINFO>());
        Assert.Equal(40, Marshal.SizeOf<BITMAPINFOHEADER>());
        Assert.Equal(8, Marshal.SizeOf<LASTINPUTINFO>());
        Assert.Equal(4, Marshal.SizeOf<BLENDFUNCTION>());
        // These three structs hold handles or pointers, so the expected sizes apply only to a
        // 64-bit process.
        if (IntPtr.Size == 8)
        {
            Assert.Equal(48, Marshal.SizeOf<WAVEHDR>());
            Assert.Equal(48, Marshal.SizeOf<APPBARDATA>());
            Assert.Equal(976, Marshal.SizeOf<NOTIFYICONDATA>());
        }
    }
}
