/*
 * Keeps per-day counts of completed, skipped and snoozed breaks keyed by the local date. Data is
 * loaded once at construction, entries older than 400 days are dropped, and the whole set is saved
 * after every record.
 */
using System.Globalization;

namespace EyeRest.Core;

public sealed class DayStat
{
    public int Completed { get; set; }
    public int Skipped { get; set; }
    public int Snoozed { get; set; }
}

public sealed class StatsData
{
    public Dictionary<string, DayStat> Days { get; set; } = new();
}

public sealed class StatsStore
{
    private readonly StatsData _data;
    public event Action? Changed;

    public StatsStore()
    {
        _data = JsonStore.Load<StatsData>(AppPaths.StatsFile);
        Prune();
    }

    /// <summary>
    /// Invariant yyyy-MM-dd keys sort ordinally in date order, which Prune relies on.
    /// </summary>
    private static string Key(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Creates today's entry on first use; the read-only queries use TryGetValue so they never add
    /// empty days.
    /// </summary>
    private DayStat Today
    {
        get
        {
            var key = Key(DateTime.Today);
            if (!_data.Days.TryGetValue(key, out var day))
                _data.Days[key] = day = new DayStat();
            return day;
        }
    }

    public int TodayCompleted => _data.Days.TryGetValue(Key(DateTime.Today), out var d) ? d.Completed : 0;

    public int Streak
    {
        get
        {
            bool Has(DateTime date) => _data.Days.TryGetValue(Key(date), out var d) && d.Completed > 0;
            var day = DateTime.Today;
            // Example: breaks yesterday and the day before but none yet today gives 2, not 0.
            if (!Has(day)) day = day.AddDays(-1); // today may still be in progress
            int count = 0;
            while (Has(day)) { count++; day = day.AddDays(-1); }
            return count;
        }
    }

    public void RecordCompleted() { Today.Completed++; Save(); }
    public void RecordSkipped() { Today.Skipped++; Save(); }
    public void RecordSnoozed() { Today.Snoozed++; Save(); }

    private void Save()
    {
        JsonStore.Save(AppPaths.StatsFile, _data);
        Changed?.Invoke();
    }

    private void Prune()
    {
        // Example: if today is the 400th day after some date, keys before that date are removed.
        var cutoff = Key(DateTime.Today.AddDays(-400));
        foreach (var k in _data.Days.Keys.Where(k => string.CompareOrdinal(k, cutoff) < 0).ToList())
            _data.Days.Remove(k);
    }
}
