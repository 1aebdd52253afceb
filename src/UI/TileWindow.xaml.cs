/*
 * Hosts one break tile as a topmost, click-through window near the bottom-right corner of a given
 * monitor. A break runs Prepare, which places and resets the window and shows it invisible, then
 * optionally ShowWarning, then Enter, which reveals the count and starts hover polling. The owner
 * calls Step repeatedly to glide towards a target height that UpdateToastLift recomputes every 300
 * ms, and Leave followed by Finish or Retire takes the tile down. Hover toggles WS_EX_TRANSPARENT
 * so the controls catch clicks only under the cursor.
 */
using EyeRest.Core;
using EyeRest.Interop;
using EyeRest.Visuals;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace EyeRest.UI;

public partial class TileWindow : Window
{
    /// <summary>What the break's background is filled with right now.</summary>
    private (TimerBackground Background, bool Monochrome, bool Dark)? _appearance;

    private readonly FrostedBackdrop _backdrop;
    private readonly SettingsService _settings;
    private readonly DispatcherTimer _hoverTimer;
    private readonly DispatcherTimer _toastTimer;
    /// <summary>
    /// EdgeGap is the visible gap between the glass and the work-area edge. WindowMargin is the
    /// transparent border around the glass inside the window, so positions use their difference.
    /// </summary>
    private const double EdgeGap = 20;
    private const double WindowMargin = 28;

    private IntPtr _hwnd;
    private MonitorArea _monitor;
    /// <summary>
    /// _y is the current window top in device pixels, eased towards _yTarget by Step.
    /// </summary>
    private double _y;
    private double _yTarget;
    /// <summary>
    /// True only between Enter and EndInteraction, and hover is ignored outside that span.
    /// </summary>
    private bool _interactive;
    private bool _retiring;

    public bool Hovered { get; private set; }
    public event Action? SnoozeClicked;
    public event Action? SkipHeld;
    public event Action? SkipHoldStarted;

    public TileWindow(SettingsService settings)
    {
        InitializeComponent();
        _backdrop = new FrostedBackdrop(Tile, Tile.BackdropImage);
        _settings = settings;

        _hoverTimer = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(40),
        };
        _hoverTimer.Tick += (_, _) => PollHover();

        _toastTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(300),
        };
        _toastTimer.Tick += (_, _) => UpdateToastLift();

        Tile.SnoozeButton.Click += (_, _) => SnoozeClicked?.Invoke();
        Tile.SkipButton.Held += (_, _) => SkipHeld?.Invoke();
        Tile.SkipButton.HoldStarted += (_, _) => SkipHoldStarted?.Invoke();

        Tile.SnoozeButton.MouseEnter += (_, _) =>
            Tile.SetCaption($"SNOOZE {settings.Current.SnoozeMinutes} MIN", visible: true);
        Tile.SnoozeButton.MouseLeave += (_, _) => Tile.SetCaption("", visible: false);
        Tile.SkipButton.MouseEnter += (_, _) => Tile.SetCaption("HOLD TO SKIP", visible: true);
        Tile.SkipButton.MouseLeave += (_, _) => Tile.SetCaption("", visible: false);

        // These events are static, so they keep the window reachable until Retire removes the
        // handlers.
        ThemeManager.Changed += ApplyShadowTheme;
        ThemeManager.Changed += ApplyBackground;
        settings.Changed += ApplyBackground;
        ApplyShadowTheme();
    }

    /// <summary>Fills the tile with whatever the chosen background is, and only when that
    /// changes.</summary>
    private void ApplyBackground()
    {
        // A hidden window skips restyling. Prepare calls this again after Show, and Finish clears
        // _appearance so that call always applies.
        if (!IsVisible)
        {
            return;
        }

        var settings = _settings.Current;
        var background = TimerBackground.Find(settings.TimerBackground);
        // The theme is part of the key because embedded images have dark and light variants. An
        // unchanged triple skips decoding again.
        var appearance = (background, settings.MonochromeBackground, ThemeManager.IsDark);
        if (_appearance == appearance)
        {
            return;
        }

        _appearance = appearance;
        Tile.SetBackground(background, settings.MonochromeBackground);

        if (background == TimerBackground.Glass && !BreakWidget.Capturable)
        {
            _backdrop.Start();
        }
        else
        {
            _backdrop.Stop();
        }
    }

    private void ApplyShadowTheme()
    {
        ShadowFx.Color = ThemeManager.IsDark ? Colors.Black : Color.FromRgb(24, 24, 24);
        ShadowFx.Opacity = ThemeManager.IsDark ? 0.6 : 0.20;
    }

    private void EnsureHandle()
    {
        if (_hwnd != IntPtr.Zero)
        {
            return;
        }

        _hwnd = new WindowInteropHelper(this).EnsureHandle();
        // NOACTIVATE keeps focus in the app in use, TOOLWINDOW keeps the tile out of the taskbar
        // and Alt+Tab, and TRANSPARENT lets clicks fall through to the windows beneath.
        Native.AddExStyle(_hwnd, Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW | Native.WS_EX_TRANSPARENT);

        // Unless capture is allowed, the break is kept out of screenshots and recordings.
        if (!BreakWidget.Capturable)
        {
            Native.SetWindowDisplayAffinity(_hwnd, Native.WDA_EXCLUDEFROMCAPTURE);
        }
    }

    internal void Prepare(MonitorArea monitor, int ensoSeed, double numeralHeight)
    {
        _monitor = monitor;
        EnsureHandle();

        // Setting both values to the base height carries no lift over from the previous break, and
        // placing now means the window is already positioned when shown.
        _y = _yTarget = BaseY();
        Place();

        Tile.Enso.Progress = 0;
        Tile.Enso.Seed = ensoSeed;
        Tile.ResetNumerals("", numeralHeight, visible: false);
        // A running animation overrides local values, so it is cleared first or the opacity of 0
        // below would not take effect.
        Tile.Controls.BeginAnimation(OpacityProperty, null);
        Tile.Controls.Opacity = 0;
        Tile.Controls.IsHitTestVisible = false;
        Tile.SkipButton.Reset();
        Tile.ResetCopy();

        _interactive = false;
        Hovered = false;
        // Each break starts click-through, and only hovering during interaction lifts it.
        Native.AddExStyle(_hwnd, Native.WS_EX_TRANSPARENT);

        Stage.BeginAnimation(OpacityProperty, null);
        Stage.Opacity = 0;
        Show();
        Place();
        ApplyBackground();
    }

    internal void ShowWarning(string line)
    {
        Tile.WarningLine.Text = line;
        Tile.Warning.Visibility = Visibility.Visible;

        // The warning stays fully visible for 2.75 s and then fades over 0.25 s. Its Visibility
        // stays Visible, which Enter checks.
        Tile.Warning.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250))
        {
            BeginTime = TimeSpan.FromMilliseconds(2750),
        });

        SpringIn();
    }

    /// <summary>The ease into its place reads as the break arriving — the spring reserved for this.</summary>
    private void SpringIn()
    {
        // Lift tracking starts with the arrival, so notifications that appear during the break
        // push the tile up.
        _toastTimer.Start();
        StageShift.BeginAnimation(TranslateTransform.YProperty, null);
        StageScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        StageScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        Stage.BeginAnimation(OpacityProperty, null);

        StageShift.Y = WindowMargin;
        // The tile starts 28 DIPs low, at 94% size and invisible. The elastic ease overshoots once
        // on the way to full size over 760 ms, while opacity reaches 1 in 260 ms.
        StageScale.ScaleX = StageScale.ScaleY = 0.94;
        Stage.Opacity = 0;

        var ease = new ElasticEase { Oscillations = 1, Springiness = 7, EasingMode = EasingMode.EaseOut };

        Animate(StageShift, TranslateTransform.YProperty, 0, 760, ease);
        Animate(StageScale, ScaleTransform.ScaleXProperty, 1, 760, ease);
        Animate(StageScale, ScaleTransform.ScaleYProperty, 1, 760, ease);
        Animate(Stage, OpacityProperty, 1, 260, new CubicEase { EasingMode = EasingMode.EaseOut });
    }

    /// <summary>Reveals the number and the line once the break has arrived.</summary>
    public void Enter(string number, double numeralHeight, string line)
    {
        // After a warning the tile is already in place, so it does not spring in again.
        if (Tile.Warning.Visibility == Visibility.Visible)
        {
            Tile.Warning.Visibility = Visibility.Collapsed;
        }
        else
        {
            SpringIn();
        }

        _interactive = true;
        _hoverTimer.Start();

        Tile.FadeTo(number, numeralHeight, fromBlank: true);
        Tile.SetPrompt(line, visible: true);
    }

    public void EndInteraction()
    {
        _interactive = false;
        if (Hovered)
        {
            SetHovered(false);
        }
        Tile.ShowControls(false);
    }

    /// <summary>Advances the lift towards its target.</summary>
    public void Step()
    {
        // A gap within half a pixel counts as arrived, which stops further repositioning calls.
        if (Math.Abs(_y - _yTarget) <= 0.5)
        {
            return;
        }

        // Each step closes 16% of the remaining gap. A 100 px lift moves 16, then 13.4, slowing as
        // it nears.
        _y += (_yTarget - _y) * 0.16;
        Place();
    }

    public void Leave(Action done)
    {
        EndInteraction();

        Animate(StageShift, TranslateTransform.YProperty, 18, 380, new CubicEase { EasingMode = EasingMode.EaseIn });
        Animate(StageScale, ScaleTransform.ScaleXProperty, 0.96, 380, new CubicEase { EasingMode = EasingMode.EaseIn });
        Animate(StageScale, ScaleTransform.ScaleYProperty, 0.96, 380, new CubicEase { EasingMode = EasingMode.EaseIn });
        // done is attached to the opacity fade, which ends at 340 ms, before the 380 ms slide and
        // shrink finish.
        Animate(Stage, OpacityProperty, 0, 340, new CubicEase { EasingMode = EasingMode.EaseIn }, done);
    }

    public void Finish()
    {
        _hoverTimer.Stop();
        _toastTimer.Stop();
        _backdrop.Stop();
        _appearance = null;
        Hide();
        _interactive = false;
        Hovered = false;
    }

    /// <summary>Called once the break is over; releases the backdrop and closes the window
    /// for good.</summary>
    public void Retire()
    {
        // Repeated calls do nothing, and the flag also lets OnClosing allow the Close below.
        if (_retiring)
        {
            return;
        }
        _retiring = true;
        Finish();
        _backdrop.Dispose();
        ThemeManager.Changed -= ApplyShadowTheme;
        ThemeManager.Changed -= ApplyBackground;
        _settings.Changed -= ApplyBackground;
        Close();
    }

    /// <summary>
    /// Makes the tile solid while the cursor is over it.
    /// Polled rather than handled by events: WS_EX_TRANSPARENT windows receive no mouse
    /// events at all.
    /// </summary>
    private void PollHover()
    {
        if (_hwnd == IntPtr.Zero || !_interactive)
        {
            if (Hovered)
            {
                SetHovered(false);
            }
            return;
        }

        // If either Win32 query fails, the hover state stays as it was for this tick.
        if (!Native.GetCursorPos(out var cursor) || !Native.GetWindowRect(_hwnd, out var rect))
        {
            return;
        }

        // Hover covers the glass itself, not the margin around it.
        var inset = (int)Math.Round(WindowMargin * _monitor.Scale);
        bool inside = cursor.X >= rect.Left + inset && cursor.X < rect.Right - inset &&
                      cursor.Y >= rect.Top + inset && cursor.Y < rect.Bottom - inset;

        if (inside != Hovered)
        {
            SetHovered(inside);
        }
    }

    private void SetHovered(bool hovered)
    {
        Hovered = hovered;

        if (hovered)
        {
            // Dropping WS_EX_TRANSPARENT lets the buttons receive clicks, and adding it back
            // restores pass-through.
            Native.RemoveExStyle(_hwnd, Native.WS_EX_TRANSPARENT);
        }
        else
        {
            Native.AddExStyle(_hwnd, Native.WS_EX_TRANSPARENT);
        }

        Tile.ShowControls(hovered && _interactive);
    }

    private int PxWidth => (int)Math.Round(Width * _monitor.Scale);
    private int PxHeight => (int)Math.Round(Height * _monitor.Scale);

    /// <summary>
    /// EdgeGap minus WindowMargin is -8, so the window overhangs the work area by 8 DIPs. With
    /// Work.Bottom 1040, scale 1 and height 200, y is 848 and the glass bottom is 1048-28=1020,
    /// which is 20 above the edge.
    /// </summary>
    private double BaseY() => _monitor.Work.Bottom - (EdgeGap - WindowMargin) * _monitor.Scale - PxHeight;

    private void Place()
    {
        if (_hwnd == IntPtr.Zero)
        {
            return;
        }

        // The same arithmetic applies horizontally and puts the glass 20 DIPs from the right edge
        // of the work area.
        int x = (int)Math.Round(_monitor.Work.Right - (EdgeGap - WindowMargin) * _monitor.Scale - PxWidth);
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, x, (int)Math.Round(_y), 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    /// <summary>Clears the stack of notifications when there is one, otherwise the taskbar.</summary>
    private void UpdateToastLift()
    {
        double baseY = BaseY();

        if (ToastWatcher.ToastTop(_monitor) is { } top)
        {
            // Puts the glass bottom 12 DIPs above the top of the notification stack. Math.Min
            // keeps whichever is higher on screen, so the tile never drops below its base.
            double aboveToasts = top - 12 * _monitor.Scale - PxHeight + WindowMargin * _monitor.Scale;
            _yTarget = Math.Min(baseY, aboveToasts);
        }
        else
        {
            _yTarget = baseY;
        }
    }

    private static void Animate(IAnimatable target, DependencyProperty dp, double to, int ms,
        IEasingFunction? ease = null, Action? done = null)
    {
        var anim = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
        if (done != null)
        {
            anim.Completed += (_, _) => done();
        }
        target.BeginAnimation(dp, anim);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A close from outside only hides the window so it can be reused for the next break.
        // Retire and app shutdown let it actually close.
        if (!BreakWidget.AppClosing && !_retiring)
        {
            e.Cancel = true;
            Finish();
        }
        base.OnClosing(e);
    }
}
