/*
 * Finds the highest notification toast in the bottom-right corner of a monitor's work area. It
 * walks all top-level windows and keeps those that are visible, of class
 * Windows.UI.Core.CoreWindow, not cloaked, and owned by the ShellExperienceHost process. Among
 * those it keeps windows anchored near the corner and sized like a notification, then returns the
 * smallest Top. Owner checks go through IsShellHost, whose per-process-id cache is shared across
 * calls and guarded by a lock.
 */
using System.Diagnostics;
using EyeRest.Interop;

namespace EyeRest.UI;

/// <summary>
/// Finds system toast notifications. Their windows belong to
/// ShellExperienceHost, so they can be matched by their owning process.
/// </summary>
internal static class ToastWatcher
{
    /// <summary>The top edge of the highest toast anchored in the monitor's
    /// notification corner, or null when none is showing.</summary>
    public static int? ToastTop(MonitorArea m)
    {
        int? top = null;

        try
        {
            Native.EnumWindows((h, _) =>
            {
                if (!Native.IsWindowVisible(h)) return true;

                if (Native.ClassNameOf(h) != "Windows.UI.Core.CoreWindow") return true;

                // A zero result means the query succeeded; if it fails, the window is not treated
                // as cloaked.
                if (Native.DwmGetWindowAttribute(h, Native.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0
                    && cloaked != 0)
                {
                    return true;
                }

                if (!IsShellHost(h)) return true;

                if (!Native.GetWindowRect(h, out var r) || r.Width <= 0 || r.Height <= 0) return true;

                var w = m.Work;
                // Example at scale 1.5: the right edge must lie within 90 px of the work area's
                // right edge and the bottom within 120 px of its bottom, with 4 px of slack past
                // the monitor bounds.
                bool anchored =
                    // anchored to the corner that tray notifications use on this monitor
                    r.Right >= w.Right - 60.0 * m.Scale &&
                    r.Right <= m.Bounds.Right + 4 &&
                    r.Bottom >= w.Bottom - 80.0 * m.Scale &&
                    r.Bottom <= m.Bounds.Bottom + 4;
                // Example: a work area 1032 tall admits heights below 619.2.
                bool sized =
                    // notification-sized, not a flyout, quick actions or activity popup
                    r.Height < w.Height * 0.6 &&
                    r.Width < 720.0 * m.Scale;

                if (anchored && sized)
                {
                    // The smallest Top is the highest toast; the first match is compared against
                    // int.MaxValue.
                    top = Math.Min(top ?? int.MaxValue, r.Top);
                }
                return true;
            }, IntPtr.Zero);
        }
        catch
        {
            // shell host missing -- nothing to do.
        }

        return top;
    }

    /// <summary>Whether the window belongs to ShellExperienceHost. Results are
    /// cached per process id; the cache is dropped once it grows past a cap,
    /// since ids are recycled.</summary>
    private static bool IsShellHost(nint h)
    {
        Native.GetWindowThreadProcessId(h, out uint pid);
        lock (ShellPids)
        {
            // Negative results are cached too, so a non-shell process is looked up only once.
            if (ShellPids.TryGetValue(pid, out bool known)) return known;

            bool shell = false;
            try
            {
                using var p = Process.GetProcessById((int)pid);
                shell = p.ProcessName.Equals("ShellExperienceHost", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // raced with its exit; the window is going anyway.
            }

            // The cache grows to 65 entries before the next new id clears it.
            if (ShellPids.Count > 64)
            {
                ShellPids.Clear();
            }
            ShellPids[pid] = shell;
            return shell;
        }
    }

    /// <summary>
    /// Shared by every ToastTop call and locked on itself, since callbacks may run from more than
    /// one thread.
    /// </summary>
    private static readonly Dictionary<uint, bool> ShellPids = new();
}
