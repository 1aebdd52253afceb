using System.Runtime.CompilerServices;

namespace EyeRest.Tests;

/// <summary>Points the data folder at a fresh temporary one before AppPaths is first read.</summary>
internal static class DataFolder
{
    public static readonly string Path = Directory.CreateTempSubdirectory("eyerest-tests-").FullName;

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("EYEREST_DATA_DIR", Path);
}

/// <summary>The classes that write settings.json run one after another.</summary>
[CollectionDefinition("settings file")]
public sealed class SettingsFileCollection;
