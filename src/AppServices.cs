/*
 * The program's shared services. Constructing them loads the settings and the stats and starts
 * nothing; App starts the scheduler. Dispose stops the scheduler and closes the sound.
 */
using EyeRest.Audio;
using EyeRest.Core;

namespace EyeRest;

public sealed class AppServices : IDisposable
{
    public SettingsService Settings { get; } = SettingsService.Load();
    public StatsStore Stats { get; } = new();
    public SoundEngine Sound { get; }
    public BreakScheduler Scheduler { get; }

    public AppServices()
    {
        Sound = new SoundEngine(Settings);
        Scheduler = new BreakScheduler(Settings, Stats);
    }

    public void Dispose()
    {
        Scheduler.Dispose();
        Sound.Dispose();
    }
}
