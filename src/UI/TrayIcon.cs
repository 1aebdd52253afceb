/*
 * The program's icon in the notification area, through Shell_NotifyIcon. A hidden message window
 * takes the icon's callbacks: a click opens a TrayFlyout on the monitor under the cursor, closing
 * one already open, and hovering refreshes the tooltip. The image is IconArt's glyph at the small
 * icon size on the taskbar's colour, monochrome while paused, drawn again whenever the theme or
 * the scheduler changes.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EyeRest.Core;
using EyeRest.Interop;
using EyeRest.Visuals;

namespace EyeRest.UI;

internal sealed class TrayIcon : IDisposable
{
    private const int CallbackMessage = 0x8001; // WM_APP + 1
    private const int WM_MOUSEMOVE = 0x200, WM_LBUTTONUP = 0x202, WM_RBUTTONUP = 0x205;

    private readonly AppServices _app;
    private readonly HwndSource _window;
    private Native.NOTIFYICONDATA _data;
    private TrayFlyout? _flyout;

    public TrayIcon(AppServices app)
    {
        _app = app;
        // A message-only window (parent HWND_MESSAGE): it only receives the icon's callbacks.
        _window = new HwndSource(new HwndSourceParameters("EyeRest tray") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
        _window.AddHook(OnMessage);
        _data = new Native.NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<Native.NOTIFYICONDATA>(),
            hWnd = _window.Handle,
            uID = 1,
            uFlags = Native.NIF_MESSAGE | Native.NIF_ICON | Native.NIF_TIP,
            uCallbackMessage = CallbackMessage,
            szTip = "", szInfo = "", szInfoTitle = "",
        };
        Show(Native.NIM_ADD);
        ThemeManager.Changed += Refresh;
        _app.Scheduler.Changed += Refresh;
    }

    private void Refresh() => Show(Native.NIM_MODIFY);

    private void Show(uint message)
    {
        var old = _data.hIcon;
        _data.hIcon = Icon();
        _data.szTip = Tooltip();
        Native.Shell_NotifyIcon(message, ref _data);
        // The shell keeps its own copy, so the one it had before can go.
        if (old != IntPtr.Zero) Native.DestroyIcon(old);
    }

    private IntPtr Icon()
    {
        var px = Native.GetSystemMetrics(Native.SM_CXSMICON);
        var background = ThemeManager.TaskbarIsLight ? Colors.White : Color.FromRgb(0x0a, 0x0a, 0x0a);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(IconArt.Render(px, background, _app.Scheduler.State == SchedulerState.Paused)));
        using var png = new MemoryStream();
        encoder.Save(png);
        var bytes = png.ToArray();
        // 0x00030000 is the icon format version CreateIconFromResourceEx takes.
        return Native.CreateIconFromResourceEx(bytes, (uint)bytes.Length, true, 0x00030000, px, px, 0);
    }

    private string Tooltip()
    {
        var s = _app.Scheduler;
        return s.State switch
        {
            SchedulerState.Active => $"Eye Rest: next break in {Math.Ceiling(s.TimeUntilBreak.TotalMinutes)} min",
            SchedulerState.Due => "Eye Rest: waiting to start a break",
            SchedulerState.OnBreak => "Eye Rest: on a break",
            _ => "Eye Rest: paused",
        };
    }

    private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != CallbackMessage) return IntPtr.Zero;
        switch ((int)lParam)
        {
            case WM_MOUSEMOVE when Tooltip() is var tip && tip != _data.szTip:
                _data.szTip = tip;
                Native.Shell_NotifyIcon(Native.NIM_MODIFY, ref _data);
                break;
            case WM_LBUTTONUP:
            case WM_RBUTTONUP:
                OpenFlyout();
                break;
        }
        handled = true;
        return IntPtr.Zero;
    }

    private void OpenFlyout()
    {
        _flyout?.Close();
        Native.GetCursorPos(out var at);
        var flyout = new TrayFlyout(_app, Placement.MonitorAt(at.X, at.Y).Handle);
        flyout.Closed += (_, _) => { if (_flyout == flyout) _flyout = null; };
        _flyout = flyout;
        flyout.Show();
        flyout.Activate();
    }

    public void Dispose()
    {
        ThemeManager.Changed -= Refresh;
        _app.Scheduler.Changed -= Refresh;
        Native.Shell_NotifyIcon(Native.NIM_DELETE, ref _data);
        Native.DestroyIcon(_data.hIcon);
        _window.Dispose();
    }
}
