/*
 * Samples the system on demand to decide whether a due break should wait. ActivityMonitor reports
 * the time since the last input and whether the display is being held on.
 * InterruptionDetector.Check tries shell notification state, a fullscreen foreground window, focus
 * assist and microphone use in that order, returning the first reason it finds. Every probe turns
 * an error or exception into "nothing detected", so a failed probe lets the break go ahead.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using static EyeRest.Interop.Native;

namespace EyeRest.Core;

internal static class ActivityMonitor
{
    /// <summary>How long since the last keyboard or mouse input, system wide.</summary>
    public static TimeSpan IdleTime
    {
        get
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            // If the call fails, idle time reads as zero, so the user is never treated as resting
            // on a failed read.
            if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
            // Both counts are 32-bit millisecond ticks that wrap, and the unsigned subtraction
            // stays right across the wrap. Example: TickCount 5 and dwTime 4294967291 give 10 ms.
            return TimeSpan.FromMilliseconds((long)unchecked((uint)Environment.TickCount - info.dwTime));
        }
    }

    /// <summary>True while something is keeping the display awake (a fullscreen
    /// video often does that without setting the presentation shell state). Reads
    /// the truth directly: no per-vendor configuration needed.</summary>
    public static bool IsDisplayRequired()
    {
        try
        {
            // The status must be zero for the flag to be read; any other status or an exception
            // reports false.
            if (CallNtPowerInformation(16 /* SystemExecutionState */, IntPtr.Zero, 0,
                    out uint state, 4) == 0)
                return (state & 2u /* ES_DISPLAY_REQUIRED */) != 0;
        }
        catch { }
        return false;
    }
}

internal static class InterruptionDetector
{
    public static DeferReason Check(AppSettings s)
    {
        // All three screen checks sit behind DeferDuringFullscreen. The shell is asked first, so a
        // presentation is reported as its own reason rather than as Fullscreen.
        if (s.DeferDuringFullscreen)
        {
            var shell = ShellState();
            if (shell != DeferReason.None) return shell;
            if (ForegroundIsFullscreen()) return DeferReason.Fullscreen;
            if (FocusAssistActive()) return DeferReason.FocusAssist;
        }
        // The call check is independent of the fullscreen setting and runs only when no earlier
        // reason was found.
        if (s.DeferDuringCalls && MicrophoneInUse()) return DeferReason.Call;
        return DeferReason.None;
    }

    // Presentation / focus assist as the shell reports it (covers apps that set
    // proper fullscreen state, e.g. most movie players and PowerPoint).
    private static DeferReason ShellState()
    {
        try
        {
            // Only a zero HRESULT is trusted; any state not listed maps to None.
            if (SHQueryUserNotificationState(out var state) == 0)
                return state switch
                {
                    2 => DeferReason.Fullscreen,   // QUNS_BUSY
                    3 => DeferReason.Fullscreen,   // QUNS_RUNNING_D3D_FULL_SCREEN
                    4 => DeferReason.Presentation, // QUNS_PRESENTATION_MODE
                    7 => DeferReason.Fullscreen,   // QUNS_APP
                    _ => DeferReason.None,
                };
        }
        catch { }
        return DeferReason.None;
    }

    // Did the foreground window just become fullscreen? This is the category that
    // breaks a timer which only follows notifications, so it is read every second.
    // Covers games and video that take the screen without flipping to D3D
    // exclusive.
    private static bool ForegroundIsFullscreen()
    {
        IntPtr hwnd = GetForegroundWindow();
        // The shell's desktop window always covers the screen, so it would always look fullscreen.
        if (hwnd == IntPtr.Zero || hwnd == GetShellWindow()) return false;

        string cls = ClassNameOf(hwnd);
        // Desktop and taskbar windows span the monitor as well and are excluded by class name.
        if (cls is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") return false;

        if (!GetWindowRect(hwnd, out RECT win)) return false;
        // The window's own monitor is used, so on multi-monitor setups a window filling a
        // secondary screen still counts.
        IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(monitor, ref info)) return false;
        RECT screen = info.rcMonitor;

        // Covers the whole screen rect on every side.
        return win.Left <= screen.Left && win.Top <= screen.Top
            && win.Right >= screen.Right && win.Bottom >= screen.Bottom;
    }

    // Focus assist / do not disturb. There is no documented public API for this,
    // so it is read from the WNF state store. Any failure reads as "off", so a
    // defer is never declared on a guess.
    private static bool FocusAssistActive()
    {
        try
        {
            ulong name = 0x0D83063EA3BF1C75ul;
            uint changeStamp = 4;
            // Only a zero status with a nonzero decoded value reports focus assist as on.
            if (NtQueryWnfStateData(ref name, IntPtr.Zero, IntPtr.Zero,
                    out _, out int decoded, ref changeStamp) == 0)
                return decoded != 0;
        }
        catch { }
        return false;
    }

    // A microphone in active use means a call or a recording. The consent store
    // holds the start and stop times per app, nested one level deep for
    // non-packaged apps.
    private static bool MicrophoneInUse()
    {
        try
        {
            // Opened read-only; a missing key means no app has a microphone record, which reads as
            // not in use.
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone");
            return key is not null && AnyInUse(key, 0);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// An entry counts as in use when a start time was recorded and the stop time is still zero.
    /// Values that are missing or not 64-bit integers fail the pattern and are skipped. Recursion
    /// enters only NonPackaged and only from the top level, so the walk never goes deeper than two
    /// levels.
    /// </summary>
    private static bool AnyInUse(RegistryKey key, int depth)
    {
        foreach (var name in key.GetSubKeyNames())
        {
            using var sub = key.OpenSubKey(name);
            if (sub is null) continue;
            if (sub.GetValue("LastUsedTimeStop") is long stop &&
                sub.GetValue("LastUsedTimeStart") is long start &&
                start > 0 && stop == 0) return true;
            if (depth == 0 && name == "NonPackaged" && AnyInUse(sub, 1)) return true;
        }
        return false;
    }
}
