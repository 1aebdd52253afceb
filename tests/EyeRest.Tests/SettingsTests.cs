/*
 * Checks that settings survive a round trip through the temporary data folder. Load clamps
 * out-of-range values and fills in defaults, Update writes the file and raises Changed once, and
 * unparsable JSON loads defaults while its text is copied to a .corrupt file. Each test writes or
 * deletes settings.json before it loads, so no test depends on another having run first.
 */
using EyeRest.Core;

namespace EyeRest.Tests;

[Collection("settings file")]
public sealed class SettingsTests
{
    [Fact]
    public void Load_clamps_out_of_range_values_and_defaults_missing_ones()
    {
        // Confirms the module initializer has already redirected the data folder, so the writes
        // below land in the temporary folder.
        Assert.StartsWith(DataFolder.Path, AppPaths.SettingsFile);
        File.WriteAllText(AppPaths.SettingsFile,
            """{ "IntervalMinutes": 120, "BreakSeconds": 0, "SnoozeMinutes": 99, "Volume": 3 }""");

        var s = SettingsService.Load().Current;

        // The values 120, 0, 99 and 3 come back as 90, 10, 30 and 1.0, which are the bounds Load
        // enforces.
        Assert.Equal((90, 10, 30, 1.0), (s.IntervalMinutes, s.BreakSeconds, s.SnoozeMinutes, s.Volume));
        Assert.Equal("glass", s.TimerBackground);
        Assert.True(s.SoundEnabled && s.StartWithWindows && s.IdleCountsAsBreak);
        Assert.False(s.OnboardingDone);
    }

    [Fact]
    public void Update_saves_and_raises_Changed()
    {
        File.Delete(AppPaths.SettingsFile);
        var service = SettingsService.Load();
        var changed = 0;
        service.Changed += () => changed++;

        service.Update(s => { s.IntervalMinutes = 35; s.OnboardingDone = true; });

        Assert.Equal(1, changed);
        // A fresh Load reads the file from disk, so this shows that Update saved the change and
        // did not only alter Current.
        var reloaded = SettingsService.Load().Current;
        Assert.Equal(35, reloaded.IntervalMinutes);
        Assert.True(reloaded.OnboardingDone);
    }

    [Fact]
    public void An_unreadable_file_loads_defaults_and_is_copied_aside()
    {
        File.WriteAllText(AppPaths.SettingsFile, "{ not json");

        var s = SettingsService.Load().Current;

        Assert.Equal(20, s.IntervalMinutes);
        Assert.Equal("{ not json", File.ReadAllText(AppPaths.SettingsFile + ".corrupt"));
    }
}
