/*
 * Loads and saves plain objects as indented JSON, returning a fresh default instance whenever a
 * file is absent, empty of content or unreadable.
 */
using System.Text.Json;

namespace EyeRest.Core;

internal static class JsonStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static T Load<T>(string path) where T : new()
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? new T();
        }
        catch (Exception)
        {
            // The unreadable file is copied aside before the default returned here can later be
            // saved over it.
            try { File.Copy(path, path + ".corrupt", overwrite: true); } catch { }
        }
        return new T();
    }

    public static void Save<T>(string path, T value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temporary file and then moving it into place means an interrupted write
            // leaves the previous file whole. Any save error is ignored.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception)
        {
        }
    }
}
