/*
 * Holds the stepping rule for the interval and the save-then-reload cycle of the General page.
 * Step and Save apply a change to _app.Settings, play a click if one is given, and call Load. Load
 * rewrites every control, and each stepper button's enabled state, from the stored values.
 */
using System.Windows;
using EyeRest.Audio;
using EyeRest.Core;

namespace EyeRest.UI;

public partial class SettingsWindow
{
    /// <summary>One notch along the natural progression, from either end of it.</summary>
    static int Next(int value, int dir, int min, int max)
    {
        // Steps are 1 below ten and 5 from ten up, but going down from exactly 10 uses 1. For
        // example, 12 up gives 17, which rounds to 15. 13 down gives 8, which rounds to 10. 10
        // down gives 9, and 90 up gives 95, clamped to 90.
        int step = (dir < 0 ? value <= 10 : value < 10) ? 1 : 5;
        int next = value + dir * step;
        if (step == 5) next = (int)(Math.Round(next / 5.0) * 5);  // land on tens and fives
        return Math.Clamp(next, min, max);
    }

    void Load()
    {
        _loading = true;
        var s = _app.Settings.Current;
        IntervalValue.Text = s.IntervalMinutes.ToString();
        BreakValue.Text = s.BreakSeconds.ToString();
        FullScreenWarning.IsChecked = !s.CornerWarning;
        CornerWarning.IsChecked = s.CornerWarning;
        SoundToggle.IsChecked = s.SoundEnabled;
        VolumeSlider.Value = s.Volume;
        VolumeRow.IsEnabled = s.SoundEnabled;
        VolumeRow.Opacity = s.SoundEnabled ? 1 : 0.35;
        IdleToggle.IsChecked = s.IdleCountsAsBreak;
        DeferToggle.IsChecked = s.DeferDuringFullscreen || s.DeferDuringCalls;
        StartupToggle.IsChecked = s.StartWithWindows;
        // A button at its limit is disabled, matching the ranges the click handlers clamp to.
        IntervalDown.IsEnabled = s.IntervalMinutes > AppSettings.MinInterval;
        IntervalUp.IsEnabled = s.IntervalMinutes < AppSettings.MaxInterval;
        BreakDown.IsEnabled = s.BreakSeconds > AppSettings.MinBreak;
        BreakUp.IsEnabled = s.BreakSeconds < AppSettings.MaxBreak;
        IdleCaption.Text = $"Leaving the keyboard for {s.BreakSeconds} seconds or more resets the timer.";
        LoadStats();
        _loading = false;
    }

    void LoadStats()
    {
        TodayValue.Text = _app.Stats.TodayCompleted.ToString();
        StreakValue.Text = _app.Stats.Streak.ToString();
    }

    void Step(Action<AppSettings> change)
    {
        var before = (_app.Settings.Current.IntervalMinutes, _app.Settings.Current.BreakSeconds);
        _app.Settings.Update(change);
        var after = (_app.Settings.Current.IntervalMinutes, _app.Settings.Current.BreakSeconds);
        // Plays the click only when a value really moved, so pressing at a limit is silent.
        if (before != after) _app.Sound.Play(Cue.Click);
        Load();
    }

    void Save(Action<AppSettings> change, Cue? cue = null)
    {
        // Ignores the Checked events raised while Load sets the radio buttons.
        if (_loading) return;
        _app.Settings.Update(change);
        if (cue is Cue c) _app.Sound.Play(c);
        Load();
    }
}
