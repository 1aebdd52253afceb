/*
 * Shows a VeilSurface over its monitor in a layered Win32 window: borderless, topmost,
 * click-through, never activated and off the taskbar. The surface is given to the window once;
 * after that only the window's whole opacity changes, which FadeTo eases frame by frame. The
 * window starts fully transparent. It owns the surface and disposes it with itself.
 */
using System.Diagnostics;
using System.Windows.Media;
using EyeRest.Interop;

namespace EyeRest.Visuals;

internal sealed class VeilWindow : IDisposable
{
    private readonly VeilSurface _surface;
    private IntPtr _hwnd;
    private double _opacity;
    private EventHandler? _fade;

    public unsafe VeilWindow(VeilSurface surface, bool excludeFromCapture)
    {
        var r = surface.Bounds;
        _hwnd = Native.CreateWindowEx(
            Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOPMOST,
            "Static", null, Native.WS_POPUP, r.Left, r.Top, r.Width, r.Height,
            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (_hwnd == IntPtr.Zero) throw new InvalidOperationException("The veil's window could not be made.");
        _surface = surface;
        if (excludeFromCapture) Native.SetWindowDisplayAffinity(_hwnd, Native.WDA_EXCLUDEFROMCAPTURE);

        // The pixels go in once, at opacity 0; later updates change only the opacity.
        var screen = Native.GetDC(IntPtr.Zero);
        var mem = Native.CreateCompatibleDC(screen);
        var old = Native.SelectObject(mem, surface.Bitmap);
        try
        {
            var at = new Native.POINT { X = r.Left, Y = r.Top };
            var size = new Native.POINT { X = r.Width, Y = r.Height };
            var origin = new Native.POINT();
            var blend = Blend(0);
            Native.UpdateLayeredWindow(_hwnd, screen, &at, &size, mem, &origin, 0, ref blend, Native.ULW_ALPHA);
        }
        finally
        {
            Native.SelectObject(mem, old);
            Native.DeleteDC(mem);
            Native.ReleaseDC(IntPtr.Zero, screen);
        }
        Native.ShowWindow(_hwnd, Native.SW_SHOWNOACTIVATE);
    }

    private static Native.BLENDFUNCTION Blend(double opacity) =>
        new() { SourceConstantAlpha = (byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255) }; // AC_SRC_OVER, no per-pixel alpha

    private unsafe void SetOpacity(double opacity)
    {
        _opacity = opacity;
        var blend = Blend(opacity);
        Native.UpdateLayeredWindow(_hwnd, IntPtr.Zero, null, null, IntPtr.Zero, null, 0, ref blend, Native.ULW_ALPHA);
    }

    /// <summary>
    /// From the current opacity to opacity over ms, shaped by ease, then done. A newer FadeTo
    /// replaces this one, and its done is never called.
    /// </summary>
    public void FadeTo(double opacity, int ms, Func<double, double> ease, Action? done = null)
    {
        StopFade();
        if (_hwnd == IntPtr.Zero) return;
        var from = _opacity;
        var clock = Stopwatch.StartNew();
        _fade = (_, _) =>
        {
            var p = ms <= 0 ? 1 : Math.Min(1, clock.Elapsed.TotalMilliseconds / ms);
            SetOpacity(from + (opacity - from) * ease(p));
            if (p < 1) return;
            StopFade();
            done?.Invoke();
        };
        CompositionTarget.Rendering += _fade;
    }

    private void StopFade()
    {
        if (_fade is null) return;
        CompositionTarget.Rendering -= _fade;
        _fade = null;
    }

    public void Dispose()
    {
        StopFade();
        if (_hwnd == IntPtr.Zero) return;
        Native.DestroyWindow(_hwnd);
        _hwnd = IntPtr.Zero;
        _surface.Dispose();
    }
}
