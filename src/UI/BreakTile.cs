/*
 * Stacks the break panel's layers and animates them: two numeral views swap front and back roles
 * so each countdown step crossfades the outgoing number into the incoming one. The prompt and the
 * caption share a slot, so a visible caption hides the prompt and the prompt returns when the
 * caption goes, if it is still wanted. The controls fade in and out and accept clicks only while
 * shown. ResetNumerals and ResetCopy cancel running animations and restore starting values before
 * a new sequence.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EyeRest.Visuals;

namespace EyeRest.UI;

// The break: artwork behind, the enso in the centre, the countdown over it.
public partial class BreakTile : UserControl
{
    /// <summary>
    /// Which of NumA and NumB is in front alternates with every FadeTo.
    /// </summary>
    private NumeralView _front;
    private NumeralView _back;
    /// <summary>
    /// Whether the prompt is wanted, even while a caption hides it; SetCaption uses it to bring the
    /// prompt back.
    /// </summary>
    private bool _promptOn;
    private bool _captionOn;

    public BreakTile()
    {
        InitializeComponent();
        _front = NumA;
        _back = NumB;
    }

    // The backdrop, for the owning window to fill.
    public Image BackdropImage => Backdrop;

    // The timer's own preference. Glass is no artwork at all.
    internal void SetBackground(TimerBackground background, bool monochrome)
        => Artwork.Source = background == TimerBackground.Glass ? null : background.Artwork(monochrome, 720);

    // The displayed numeral; empty until the first Switch.
    public string CurrentNumber => _front.Text;

    public void ResetNumerals(string text, double height, bool visible)
    {
        foreach (var n in new[] { NumA, NumB })
        {
            n.BeginAnimation(OpacityProperty, null);
            // A new transform discards any running scale animation that clearing opacity alone
            // would leave.
            n.RenderTransform = new ScaleTransform(1, 1);
        }
        _front = NumA;
        _back = NumB;
        _front.Text = text;
        _front.GlyphHeight = height;
        _front.Opacity = visible ? 1 : 0;
        _back.Opacity = 0;
    }

    // Crossfade: the next numeral arrives a little larger, easing forward as the old one
    // shrinks away and dissolves.
    public void FadeTo(string text, double height, bool fromBlank = false)
    {
        (_front, _back) = (_back, _front);

        // fromBlank, or an outgoing numeral already below 0.01 opacity, skips the exit fade.
        if (!fromBlank && _back.Opacity > 0.01)
            FadeOut(_back, 0.92, TimeSpan.FromMilliseconds(220));

        _front.Text = text;
        _front.GlyphHeight = height;

        // A new transform for the incoming numeral leaves the outgoing one's shrink untouched.
        var s = new ScaleTransform(1.1, 1.1);
        _front.RenderTransform = s;
        var d = TimeSpan.FromMilliseconds(380);
        var ease = new QuinticEase { EasingMode = EasingMode.EaseOut };
        // The incoming numeral starts 70 ms into the outgoing 220 ms fade, so the two overlap.
        var lag = TimeSpan.FromMilliseconds(fromBlank ? 0 : 70);
        _front.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, d) { BeginTime = lag, EasingFunction = ease });
        s.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, d) { BeginTime = lag, EasingFunction = ease });
        s.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, d) { BeginTime = lag, EasingFunction = ease });
    }

    private static void FadeOut(NumeralView n, double scaleTo, TimeSpan d)
    {
        // Reuses the current scale so the shrink continues from where it stands; a frozen
        // transform cannot be animated, so it is replaced.
        if (n.RenderTransform is not ScaleTransform s || s.IsFrozen)
        {
            s = new ScaleTransform(1, 1);
            n.RenderTransform = s;
        }
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        s.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(scaleTo, d) { EasingFunction = ease });
        s.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(scaleTo, d) { EasingFunction = ease });
        n.BeginAnimation(OpacityProperty, new DoubleAnimation(0, d) { EasingFunction = ease });
    }

    public void SetPrompt(string text, bool visible, int ms = 500)
    {
        _promptOn = visible;
        // Text changes only when showing, so a fade-out keeps the old words.
        if (visible) Prompt.Text = text;
        Fade(Prompt, visible && !_captionOn, ms);
    }

    public void SetCaption(string text, bool visible, int ms = 260)
    {
        _captionOn = visible;
        if (visible) Caption.Text = text;
        Fade(Caption, visible, ms);
        // The prompt yields to the caption and comes back when the caption is withdrawn.
        if (_promptOn) Fade(Prompt, !visible, ms);
    }

    public void ResetCopy()
    {
        _promptOn = false;
        _captionOn = false;
        Prompt.BeginAnimation(OpacityProperty, null);
        Prompt.Opacity = 0;
        Caption.BeginAnimation(OpacityProperty, null);
        Caption.Opacity = 0;
    }

    /// <summary>
    /// Animates from the current value, so reversing mid-fade continues smoothly.
    /// </summary>
    private static void Fade(UIElement target, bool visible, int ms)
        => target.BeginAnimation(OpacityProperty, new DoubleAnimation(visible ? 1.0 : 0, TimeSpan.FromMilliseconds(ms)));

    public void ShowControls(bool show)
    {
        // Hit-testing switches at once, so the controls stop taking clicks while they fade out
        // (260 ms; in 180 ms).
        Controls.IsHitTestVisible = show;
        Controls.BeginAnimation(OpacityProperty, new DoubleAnimation(show ? 1.0 : 0, TimeSpan.FromMilliseconds(show ? 180 : 260)));
        // SkipButton is reset whenever the controls hide, so each showing starts from its reset
        // state.
        if (!show) SkipButton.Reset();
    }
}
