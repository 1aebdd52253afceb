/*
 * Keeps the app's shared colour brushes in step with the Windows light or dark setting. Initialize
 * applies once, then reruns Apply whenever Windows reports a relevant preference change. Apply
 * reads the registry, rewrites the brushes in the application resources, and then raises Changed
 * so that windows can restyle what they set directly. Override lets the caller force dark or
 * light, and it takes effect on the next Apply.
 */
using EyeRest.Visuals;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;

namespace EyeRest.UI;

/// <summary>Colours that follow the Windows appearance — monochrome either way.</summary>
public static class ThemeManager
{
    public static bool IsDark { get; private set; }

    /// <summary>Whether the taskbar is light. It is usually not the same colour as the
    /// rest of the system.</summary>
    public static bool TaskbarIsLight { get; private set; }

    /// <summary>Forces the break-tile palette regardless of the Windows appearance;
    /// <c>null</c> to follow Windows again.</summary>
    public static bool? Override { get; set; }

    public static event Action? Changed;

    public static void Initialize()
    {
        Apply();
        // Each call adds another handler that is never removed, so this is meant to run once at
        // startup.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category is UserPreferenceCategory.General
                or UserPreferenceCategory.Color
                or UserPreferenceCategory.VisualStyle)
            {
                // Preference events can arrive off the UI thread, and Apply writes application
                // resources, so it is queued onto the dispatcher.
                Application.Current?.Dispatcher.BeginInvoke(Apply);
            }
        };
    }

    public static void Apply()
    {
        // The registry value is 1 for light apps, so a stored 0 means dark, and a missing value
        // counts as light. Override affects only this and never TaskbarIsLight.
        bool dark = Override ?? !ReadFlag("AppsUseLightTheme", fallback: true);
        TaskbarIsLight = ReadFlag("SystemUsesLightTheme", fallback: false);
        IsDark = dark;

        var ink = dark ? Color.FromRgb(244, 244, 244) : Color.FromRgb(10, 10, 10);
        var paper = dark ? Color.FromRgb(11, 11, 11) : Color.FromRgb(255, 255, 255);

        var r = Application.Current.Resources;
        r["Ink"] = Freeze(new SolidColorBrush(ink));
        r["Paper"] = Freeze(new SolidColorBrush(paper));
        r["PaperRaised"] = Freeze(new SolidColorBrush(dark
            ? Color.FromRgb(20, 20, 20) : Color.FromRgb(246, 246, 246)));
        // The soft, faint and hairline inks are the main ink with reduced alpha. For example,
        // 153/255 is 60% in dark mode.
        r["InkSoft"] = Freeze(new SolidColorBrush(WithAlpha(ink, dark ? (byte)153 : (byte)140)));
        r["InkFaint"] = Freeze(new SolidColorBrush(WithAlpha(ink, dark ? (byte)28 : (byte)18)));
        r["Hairline"] = Freeze(new SolidColorBrush(WithAlpha(ink, dark ? (byte)38 : (byte)30)));

        // The mini widget's own tinted glass.
        r["TileTint"] = Freeze(new SolidColorBrush(WithAlpha(paper, dark ? (byte)160 : (byte)142)));
        r["TileEdge"] = Freeze(new SolidColorBrush(dark ? Color.FromArgb(48, 255, 255, 255)
            : Color.FromArgb(26, 0, 0, 0)));
        // Continuous monochrome film — straight luminance noise reads as film.
        r["TileGrain"] = Textures.Grain(ink, seed: 42, strength: dark ? 0.12 : 0.08);

        r["ShadowColor"] = dark ? Colors.Black : Color.FromRgb(32, 32, 32);
        r["ShadowOpacity"] = dark ? 0.55 : 0.22;

        Changed?.Invoke();
    }

    private static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

    /// <summary>
    /// A frozen brush can no longer change and can be read from any thread.
    /// </summary>
    private static T Freeze<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }

    private static bool ReadFlag(string name, bool fallback)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, a non-int value or a registry error all yield the fallback.
            return key?.GetValue(name) is int v ? v != 0 : fallback;
        }
        catch
        {
            return fallback;
        }
    }
}
