/*
 * Shows a four-page first-run guide in which each page shows a large figure with a unit, a title
 * and a body line, and the last page shows an animated ensō instead of the figure. The index in
 * _page drives everything: Next and the keys move it forward, Show swaps the page content either
 * at once or behind a blur-and-fade, and ShowPage fills the named XAML elements from the Pages
 * table. Every way out, whether the Done button, the close button, Escape, the title bar or the
 * last page's main button, closes the window, and closing marks onboarding as done. Only the last
 * page's main button also starts a break.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using EyeRest.Audio;
using EyeRest.Core;
using EyeRest.Interop;
using EyeRest.Visuals;

namespace EyeRest.UI;

/// <summary>
/// First run. Four pages, each a number, a title and a line of text.
/// The last page draws an ensō and offers a break right away.
/// </summary>
public partial class OnboardingWindow : Window
{
    private readonly AppServices _app;
    private int _page;

    // Numeral, unit, title, body.
    private static readonly (string Number, string Unit, string Title, string Body)[] Pages =
    [
        ("20", "MIN", "Every 20 minutes",
         "Eye Rest quietly counts the time you spend looking at your screen. Step away and it starts again."),
        ("20", "FT", "Look far away",
         "When the ensō appears, find the farthest thing you can see: a window, a wall across the room, the horizon."),
        ("20", "SEC", "For 20 seconds",
         "Soft ticks keep time, so you never have to look back. A chime tells you when you're done."),
        ("", "", "That's the whole ritual",
         "Eye Rest lives in your tray and starts with Windows. It waits for games, calls and presentations to finish before it interrupts.")
    ];

    /// <summary>
    /// Show(0) must come after InitializeComponent, because it writes to named elements that only
    /// exist from then on.
    /// </summary>
    public OnboardingWindow(AppServices app)
    {
        _app = app;
        InitializeComponent();
        NextButton.Click += (_, _) => Next();
        SecondaryButton.Click += (_, _) => Finish(tryNow: false);
        CloseButton.Click += (_, _) => Finish(tryNow: false);
        Closing += (_, _) => _app.Settings.Update(s => s.OnboardingDone = true);
        KeyDown += (_, e) =>
        {
            // Right and Enter both advance, and on the last page they start a break just as the
            // main button does.
            if (e.Key is Key.Right or Key.Enter) Next();
            else if (e.Key == Key.Escape) Finish(tryNow: false);
        };
        SourceInitialized += (_, _) =>
        {
            // DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWCP_ROUND = 2
            var round = 2;
            Native.DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 33, ref round, sizeof(int));
        };
        Show(0, animate: false);
    }

    private void Next()
    {
        // While a later page exists the index moves on with a click cue. On the last page the same
        // action finishes with tryNow set.
        if (_page < Pages.Length - 1)
        {
            _app.Sound.Play(Cue.Click);
            Show(_page + 1, animate: true);
        }
        else Finish(tryNow: true);
    }

    private void Show(int index, bool animate)
    {
        // _page is updated at once and not when the fade ends, so a further Next during the
        // animation counts from the new index.
        _page = index;
        if (!animate)
        {
            ShowPage();
            return;
        }
        // Old page goes out first, then the new one: the sequencing is what reads as a
        // page change.
        var blur = new BlurEffect { Radius = 0, RenderingBias = RenderingBias.Performance };
        Page.Effect = blur;
        var dim = new DoubleAnimation(18, TimeSpan.FromMilliseconds(150));
        dim.Completed += (_, _) =>
        {
            ShowPage();
            var settle = new DoubleAnimation(0, TimeSpan.FromMilliseconds(320))
            { EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseOut } };
            // The effect is removed once the radius is back to 0, so the settled page carries no
            // blur effect.
            settle.Completed += (_, _) => Page.Effect = null;
            blur.BeginAnimation(BlurEffect.RadiusProperty, settle);
            Page.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)));
        };
        blur.BeginAnimation(BlurEffect.RadiusProperty, dim);
        Page.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(150)));
    }

    private void ShowPage()
    {
        var (number, unit, title, body) = Pages[_page];
        // The last page swaps the number row for the ensō, and its main button becomes "Try a
        // break now" beside a Done button.
        var last = _page == Pages.Length - 1;
        HeroNumber.Visibility = last ? Visibility.Collapsed : Visibility.Visible;
        HeroEnso.Visibility = last ? Visibility.Visible : Visibility.Collapsed;
        Hero.Text = number;
        HeroUnit.Text = unit;
        PageTitle.Text = title;
        Body.Text = body;
        NextButton.Content = last ? "Try a break now" : "Next";
        SecondaryButton.Visibility = last ? Visibility.Visible : Visibility.Collapsed;
        SecondaryButton.Content = "Done";

        // The dots are rebuilt on every page: the current page gets an 18-wide Ink pill, and the
        // others get 6-wide Hairline dots.
        Dots.Children.Clear();
        for (var i = 0; i < Pages.Length; i++)
            Dots.Children.Add(new Border
            {
                Width = i == _page ? 18 : 6, Height = 6, CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 8, 0),
                Background = (Brush)FindResource(i == _page ? "Ink" : "Hairline")
            });
        if (last)
        {
            // Progress is reset to 0 first so the stroke draws from the start each time the last
            // page is shown.
            HeroEnso.Progress = 0;
            AnimateEnso();
        }
    }

    private void AnimateEnso() => HeroEnso.BeginAnimation(EnsoView.ProgressProperty,
        new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(2000))
        {
            BeginTime = TimeSpan.FromMilliseconds(200),
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        });

    private void Finish(bool tryNow)
    {
        // Closing marks onboarding as done. The break starts only after Close has run.
        Close();
        if (tryNow) _app.Scheduler.TakeBreakNow();
    }
}
