/*
 * AppSettings holds the user preferences, with defaults that apply whenever a JSON field is
 * absent. SettingsService loads them once and clamps them. Update mutates that same Current
 * instance in place, clamps it again, saves it and then raises Changed.
 */
namespace EyeRest.Core;

public sealed class AppSettings
{
    public int IntervalMinutes { get; set; } = 20;
    public int BreakSeconds { get; set; } = 20;
    public bool CornerWarning { get; set; }
    public bool MonochromeBackground { get; set; }
    public string TimerBackground { get; set; } = "glass";
    public int SnoozeMinutes { get; set; } = 5;
    public bool SoundEnabled { get; set; } = true;
    public double Volume { get; set; } = 0.7;
    public bool StartWithWindows { get; set; } = true;
    public bool IdleCountsAsBreak { get; set; } = true;
    public bool DeferDuringFullscreen { get; set; } = true;
    public bool DeferDuringCalls { get; set; } = true;
    public bool OnboardingDone { get; set; }

    public const int MinInterval = 5, MaxInterval = 90;
    public const int MinBreak = 10, MaxBreak = 60;

    /// <summary>
    /// Example: IntervalMinutes 120 becomes 90 and BreakSeconds 0 becomes 10. Strings and booleans
    /// are not checked.
    /// </summary>
    public void Normalize()
    {
        IntervalMinutes = Math.Clamp(IntervalMinutes, MinInterval, MaxInterval);
        BreakSeconds = Math.Clamp(BreakSeconds, MinBreak, MaxBreak);
        SnoozeMinutes = Math.Clamp(SnoozeMinutes, 1, 30);
        Volume = Math.Clamp(Volume, 0, 1);
    }
}

public sealed class SettingsService
{
    public AppSettings Current { get; }
    public event Action? Changed;

    private SettingsService(AppSettings s) => Current = s;

    public static SettingsService Load()
    {
        var s = JsonStore.Load<AppSettings>(AppPaths.SettingsFile);
        s.Normalize();
        return new SettingsService(s);
    }

    /// <summary>
    /// The file is saved on every call, even when the delegate changes nothing; Changed fires only
    /// after the save is attempted.
    /// </summary>
    public void Update(Action<AppSettings> change)
    {
        change(Current);
        Current.Normalize();
        JsonStore.Save(AppPaths.SettingsFile, Current);
        Changed?.Invoke();
    }
}
