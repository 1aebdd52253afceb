/*
 * Tests the stats store against a stats file written by hand. Day turns an offset from today into
 * a yyyy-MM-dd key, WriteDays seeds the file with a completed count per day, and Saved reads back
 * what the store wrote. The tests cover recording into today's entry, counting the streak, and
 * dropping old days at load.
 */
using System.Text.Json;
using EyeRest.Core;

namespace EyeRest.Tests;

public sealed class StatsTests
{
    private static string Day(int daysAgo) => DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd");

    private static void WriteDays(params (int DaysAgo, int Completed)[] days) =>
        File.WriteAllText(AppPaths.StatsFile, JsonSerializer.Serialize(new StatsData
        {
            Days = days.ToDictionary(d => Day(d.DaysAgo), d => new DayStat { Completed = d.Completed }),
        }));

    private static StatsData Saved() => JsonSerializer.Deserialize<StatsData>(File.ReadAllText(AppPaths.StatsFile))!;

    [Fact]
    public void Records_land_in_todays_entry_of_the_file()
    {
        File.Delete(AppPaths.StatsFile);
        var stats = new StatsStore();
        var changed = 0;
        stats.Changed += () => changed++;

        stats.RecordCompleted();
        stats.RecordCompleted();
        stats.RecordSkipped();
        stats.RecordSnoozed();

        // The counts are read from disk, so each Record call must save immediately and not only
        // update memory.
        var today = Saved().Days[Day(0)];
        Assert.Equal((2, 1, 1), (today.Completed, today.Skipped, today.Snoozed));
        Assert.Equal(2, stats.TodayCompleted);
        // Each of the four records raises Changed once.
        Assert.Equal(4, changed);
    }

    [Fact]
    public void Streak_counts_back_from_yesterday_while_today_has_none()
    {
        // Today only skipped so far; the gap three days ago ends the run.
        WriteDays((0, 0), (1, 3), (2, 1), (4, 2));

        // Today's 0 is passed over. Yesterday's 3 and the 1 from two days ago count, and the
        // missing day three ago ends the run, so the streak is 2 and four days ago is never
        // reached.
        Assert.Equal(2, new StatsStore().Streak);
    }

    [Fact]
    public void Days_older_than_400_are_dropped_at_load()
    {
        WriteDays((401, 1), (399, 1));

        // Recording makes the store save, so the file then shows what Load kept and what it
        // dropped.
        new StatsStore().RecordSkipped();

        var days = Saved().Days;
        Assert.DoesNotContain(Day(401), days.Keys);
        Assert.Contains(Day(399), days.Keys);
    }
}
