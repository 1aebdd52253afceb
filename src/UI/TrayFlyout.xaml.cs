/*
 * The tray's flyout: the scheduler's state and the actions on it. It sits in the bottom-right
 * corner of the given monitor's work area, closes when it loses focus, and refreshes on the
 * scheduler's Changed and once a second while open. Nothing in the constructor needs a live
 * monitor, so the dev renderer can build it and take its content.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using EyeRest.Core;
using EyeRest.Interop;

namespace EyeRest.UI;

public partial class TrayFlyout : Window
{
    private const double EdgeGap = 12;

    private readonly AppServices _app;
    private readonly nint _monitor;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _closing;

    public TrayFlyout(AppServices app, nint monitor)
    {
        _app = app;
        _monitor = monitor;
        InitializeComponent();

        var s = app.Scheduler;
        BreakNowButton.Click += (_, _) => s.TakeBreakNow();
        PauseHourButton.Click += (_, _) => s.Pause(TimeSpan.FromHours(1));
        PauseTomorrowButton.Click += (_, _) => s.PauseUntil(DateTime.Today.AddDays(1));
        ResumeButton.Click += (_, _) => s.Resume();
        SettingsButton.Click += (_, _) =>
        {
            var settings = Application.Current.Windows.OfType<SettingsWindow>().FirstOrDefault() ?? new SettingsWindow(app);
            settings.Show();
            settings.Activate();
        };
        QuitButton.Click += (_, _) =>
        {
            BreakWidget.AppClosing = true;
            Application.Current.Shutdown();
        };

        s.Changed += Refresh;
        _timer.Tick += (_, _) => Refresh();
        // The height follows the rows that Refresh shows, so every new size is placed again.
        SizeChanged += (_, _) => PlaceInCorner();
        Loaded += (_, _) => _timer.Start();
        Deactivated += (_, _) => { if (!_closing) Close(); };
        Closing += (_, _) => _closing = true;
        Closed += (_, _) =>
        {
            _timer.Stop();
            s.Changed -= Refresh;
        };
        Refresh();
    }

    private void Refresh()
    {
        var s = _app.Scheduler;
        var paused = s.State == SchedulerState.Paused;
        Countdown.Visibility = s.State == SchedulerState.Active ? Visibility.Visible : Visibility.Collapsed;
        Minutes.Text = Math.Ceiling(s.TimeUntilBreak.TotalMinutes).ToString();
        StateText.Text = s.State switch
        {
            SchedulerState.Active => "until the next break",
            SchedulerState.Due => s.DeferReason switch
            {
                DeferReason.Fullscreen => "A break is due. It waits for the full-screen app.",
                DeferReason.Presentation => "A break is due. It waits for the presentation.",
                DeferReason.FocusAssist => "A break is due. It waits while focus assist is on.",
                DeferReason.Call => "A break is due. It waits for the call to end.",
                _ => "A break is due.",
            },
            SchedulerState.OnBreak => "On a break.",
            _ => s.PausedUntil is { } until ? $"Paused until {until:t}." : "Paused.",
        };
        PauseHourButton.Visibility = PauseTomorrowButton.Visibility = paused ? Visibility.Collapsed : Visibility.Visible;
        ResumeButton.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The bottom-right corner of the monitor's work area, in its physical pixels.</summary>
    private void PlaceInCorner()
    {
        var m = Placement.Describe(_monitor);
        int w = (int)Math.Round(ActualWidth * m.Scale);
        int h = (int)Math.Round(ActualHeight * m.Scale);
        int gap = (int)Math.Round(EdgeGap * m.Scale);
        Native.SetWindowPos(new WindowInteropHelper(this).Handle, Native.HWND_TOPMOST,
            m.Work.Right - w - gap, m.Work.Bottom - h - gap, 0, 0, Native.SWP_NOSIZE);
    }
}
