using EyeRest.Interop;

namespace EyeRest.UI;

/// <summary>
/// One attached display, with its bounds and usable area in physical pixels.
/// </summary>
/// <param name="Handle">The <c>HMONITOR</c>.</param>
/// <param name="Bounds">Full bounds, physical pixels.</param>
/// <param name="Work">Work area (minus taskbar), physical pixels.</param>
/// <param name="Scale">DPI scale, 1.0 at 96.</param>
internal readonly record struct MonitorArea(nint Handle, Native.RECT Bounds, Native.RECT Work, double Scale);
