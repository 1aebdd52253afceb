/*
 * Resolves the data folder once when the type is first used: a nonempty EYEREST_DATA_DIR wins,
 * otherwise an EyeRest folder under roaming application data. Changing the variable later has no
 * effect.
 */
namespace EyeRest.Core;

internal static class AppPaths
{
    public static string DataDir { get; } = Environment.GetEnvironmentVariable("EYEREST_DATA_DIR")
        is { Length: > 0 } overridden
            ? overridden
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EyeRest");

    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string StatsFile => Path.Combine(DataDir, "stats.json");
}
