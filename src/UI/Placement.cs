/*
 * Picks a monitor handle and turns it into a MonitorArea holding its bounds, DPI scale and a work
 * area trimmed for taskbars. ActiveMonitor tries the foreground window, then the cursor, then the
 * primary monitor. AllMonitors and MonitorAt choose handles in other ways, and all three pass them
 * to Describe, the one place a MonitorArea is built. Describe reads GetMonitorInfo, then
 * ReserveAutoHideTaskbars shrinks the bottom and right edges for auto-hide and visible taskbars.
 * Nothing is cached, so every call queries the system again.
 */
using System.Runtime.InteropServices;
using EyeRest.Interop;

namespace EyeRest.UI;

/// <summary>Monitor lookup and usable-area measurement for the overlay.</summary>
internal static class Placement
{
    private const uint ABM_GETAUTOHIDEBAREX = 11;

    /// <summary>The monitor the user is working on, excluding the desktop shell
    /// window (which can own the "foreground" with no app in front of it).</summary>
    public static MonitorArea ActiveMonitor()
    {
        var mon = IntPtr.Zero;
        var fg = Native.GetForegroundWindow();
        if (fg != IntPtr.Zero && fg != Native.GetShellWindow())
        {
            mon = Native.MonitorFromWindow(fg, Native.MONITOR_DEFAULTTONEAREST);
        }
        // Reached when there is no foreground window, when the foreground is the shell window, or
        // when MonitorFromWindow gave no monitor.
        if (mon == IntPtr.Zero && Native.GetCursorPos(out var p))
        {
            mon = Native.MonitorFromPoint(p, Native.MONITOR_DEFAULTTONEAREST);
        }
        if (mon == IntPtr.Zero)
        {
            // The default point with MONITOR_DEFAULTTOPRIMARY gives the primary monitor, so the
            // method always has a handle to describe.
            mon = Native.MonitorFromPoint(default, Native.MONITOR_DEFAULTTOPRIMARY);
        }

        return Describe(mon);
    }

    /// <summary>The lead monitor first, followed by every other monitor.</summary>
    public static List<MonitorArea> AllMonitors(MonitorArea lead)
    {
        // The lead goes in first, and the callback skips its handle, so it appears exactly once
        // and at the head of the list.
        var all = new List<MonitorArea> { lead };
        // If enumeration throws, the monitors added so far are returned, which always includes the
        // lead.
        try
        {
            Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (mon, _, _, _) =>
            {
                if (mon != lead.Handle) all.Add(Describe(mon));
                return true;
            }, IntPtr.Zero);
        }
        catch
        {
        }
        return all;
    }

    public static MonitorArea MonitorAt(int x, int y) =>
        Describe(Native.MonitorFromPoint(new Native.POINT { X = x, Y = y }, Native.MONITOR_DEFAULTTONEAREST));

    public static MonitorArea Describe(IntPtr mon)
    {
        var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        // The return value is not checked; if the call fails, the rects keep their zero defaults.
        Native.GetMonitorInfo(mon, ref info);

        // A tray on auto-hide keeps at most a couple of pixels visible, but its
        // rect is what backs it off the edge -- shrink the work area past it, or
        // the overlay's bottom row sits under it.
        var work = ReserveAutoHideTaskbars(info.rcMonitor, info.rcWork);

        return new MonitorArea(mon, info.rcMonitor, work, Native.DpiScaleForMonitor(mon));
    }

    private static Native.RECT ReserveAutoHideTaskbars(Native.RECT monitor, Native.RECT work)
    {
        // An auto-hide taskbar on the bottom or right edge can slide out over the
        // content, so the strip it can claim is removed from the work area.
        try
        {
            // Only the bottom and right edges are checked; auto-hide bars on the top or left leave
            // the work area unchanged.
            foreach (var edge in new[] { Native.ABE_BOTTOM, Native.ABE_RIGHT })
            {
                var data = new Native.APPBARDATA
                {
                    cbSize = Marshal.SizeOf<Native.APPBARDATA>(),
                    uEdge = edge,
                    rc = monitor
                };
                var tray = (IntPtr)Native.SHAppBarMessage(ABM_GETAUTOHIDEBAREX, ref data);
                if (tray != IntPtr.Zero && Native.GetWindowRect(tray, out var trayRect))
                {
                    if (edge == Native.ABE_BOTTOM &&
                        work.Bottom > monitor.Bottom - trayRect.Height)
                    {
                        // Example: monitor bottom 1080, tray rect 48 tall, work bottom 1080, so
                        // 1080 > 1032 and the bottom becomes 1032; a tray only 0 or 1 pixel tall
                        // still reserves 2.
                        work.Bottom = Math.Min(work.Bottom, monitor.Bottom - Math.Max(trayRect.Height, 2));
                    }
                    if (edge == Native.ABE_RIGHT &&
                        work.Right > monitor.Right - trayRect.Width)
                    {
                        work.Right = Math.Min(work.Right, monitor.Right - Math.Max(trayRect.Width, 2));
                    }
                }
            }
        }
        catch
        {
            // shell window not found (explorer restarting) -- keep the work area.
        }

        // Visible taskbars spanning the bottom or right edge of the monitor also
        // trim the work area up to their near edge.
        try
        {
            // Rects are collected first and the work area is trimmed only after enumeration
            // finishes.
            var bars = new List<Native.RECT>();
            Native.EnumWindows((h, _) =>
            {
                var cls = Native.ClassNameOf(h);
                // Returning true skips this window and keeps the enumeration going.
                if (cls != "Shell_TrayWnd" && cls != "Shell_SecondaryTrayWnd") return true;
                if (Native.IsWindowVisible(h) && Native.GetWindowRect(h, out var bar)) bars.Add(bar);
                return true;
            }, IntPtr.Zero);
            foreach (var bar in bars)
            {
                // A 2-pixel tolerance lets a bar count as spanning the edge even when it stops
                // just short of it.
                bool wide = bar.Left <= monitor.Left + 2 && bar.Right >= monitor.Right - 2;
                bool tall = bar.Top <= monitor.Top + 2 && bar.Bottom >= monitor.Bottom - 2;
                // Example: monitor 0..1080 and a full-width bar from 1032 to 1080 make the bottom
                // 1032; the bar.Top > monitor.Top test rules out a rect that covers the whole
                // monitor.
                if (wide && bar.Bottom >= monitor.Bottom - 2 && bar.Top > monitor.Top && bar.Top < work.Bottom)
                    work.Bottom = bar.Top;
                else if (tall && bar.Right >= monitor.Right - 2 && bar.Left > monitor.Left && bar.Left < work.Right)
                    work.Right = bar.Left;
            }
        }
        catch
        {
        }

        return work;
    }
}
