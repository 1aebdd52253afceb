/*
 * Builds the break's veil from a monitor's own pixels and shows a small topmost, click-through
 * message window centred on that monitor over it. Capture produces the surface, and Present takes
 * it over, lays the message out for the monitor's DIP width and positions the window. Begin then
 * fades the veil in and brings the headline and line up. TextOut fades only the message, and
 * Dissolve or Cancel fade the veil out and end with End, which hides the window and disposes the
 * veil. _veil is the shared state: it is non-null only while a break is presented, and completions
 * compare against it so a stale fade never ends a newer break. BreakLines picks each break's line
 * so that it differs from the previous one.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using EyeRest.Interop;
using EyeRest.Visuals;

namespace EyeRest.UI;

// The break as a small message over a veil: the wordmark arrives out of a blur, a line beneath
// it. The veil is the screen's own pixels, blurred and faded in behind the message.
public partial class BreakCurtain : Window
{
    private const int FadeInMs = 450;
    private const int FadeOutMs = 600;
    private const int CancelMs = 220;
    /// <summary>
    /// Passed to ScreenGrab.Luma as the width; the buffer's real width and height come back through
    /// its out parameters, and the blur and the surface use those.
    /// </summary>
    private const int CaptureWidth = 800;
    private const int BlurRadius = 7;
    /// <summary>
    /// The line rests at this opacity after Begin, and PreviewContent sets it directly.
    /// </summary>
    private const double SublineOpacity = 0.82;

    /// <summary>
    /// Zero until EnsureHandle runs; Place uses it, so EnsureHandle must come before any Place.
    /// </summary>
    private IntPtr _hwnd;
    private VeilWindow? _veil;
    /// <summary>
    /// Set once by Retire so that OnClosing lets the close through and repeated Retire calls return
    /// at once.
    /// </summary>
    private bool _retiring;

    public BreakCurtain() => InitializeComponent();

    // The break's line, under the wordmark.
    internal void SetLine(string line) => Subline.Text = line;

    // The bare window: click-through, off the taskbar, never activated, and excluded from capture
    // unless the break may be captured.
    private void EnsureHandle()
    {
        // The handle is created once, so the styles and the capture affinity are applied only on
        // the first call.
        if (_hwnd != IntPtr.Zero) return;
        _hwnd = new WindowInteropHelper(this).EnsureHandle();
        Native.AddExStyle(_hwnd, Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE);
        if (!BreakWidget.Capturable) Native.SetWindowDisplayAffinity(_hwnd, Native.WDA_EXCLUDEFROMCAPTURE);
    }

    // Where the veil comes from: the screen's own pixels, blurred.
    internal static VeilSurface Capture(MonitorArea monitor, bool dark)
    {
        var luma = ScreenGrab.Luma(monitor.Bounds, CaptureWidth, out int w, out int h);
        ScreenGrab.Blur(luma, w, h, BlurRadius, 3);
        return VeilSurface.Create(monitor.Bounds, luma, w, h, dark);
    }

    // Shown once its surface is handed over; Begin carries the veil in.
    internal void Present(MonitorArea monitor, VeilSurface surface)
    {
        // End first, so a previous break's veil is hidden and disposed before _veil is replaced.
        End();
        // Until VeilWindow is built, this method owns the surface, so a failed construction
        // disposes it here; after that the veil owns it and End disposes it.
        try { _veil = new VeilWindow(surface, !BreakWidget.Capturable); }
        catch { surface.Dispose(); throw; }
        // Bounds are in physical pixels (Place multiplies back by Scale); e.g. 3840 × 2160 at
        // scale 2 gives 1920 × 1080 DIPs.
        double dipW = monitor.Bounds.Width / monitor.Scale;
        double dipH = monitor.Bounds.Height / monitor.Scale;
        var size = Layout(dipW);
        // Runs before Show so the first frame shows nothing left over from the previous break's
        // animations.
        ResetMotion();
        // Creating the handle before Show applies the extended styles and affinity before the
        // window ever appears.
        EnsureHandle();
        Width = size.Width;
        Height = size.Height;
        Place(monitor, size, dipH);
        Show();
        Place(monitor, size, dipH); // WPF may have remapped the frame it opened with
    }

    /// <summary>
    /// Headline arrives after 180 ms over 700 ms; the line starts at 560 ms and rises from Y 12 to
    /// 0 while fading to 0.82, finishing at 1210 ms, after the word settles at 880 ms.
    /// </summary>
    internal void Begin()
    {
        // VeilWindow.FadeTo takes a plain progress function (CubicOut) rather than a WPF easing
        // object.
        _veil?.FadeTo(1, FadeInMs, CubicOut);
        FocusIn(Headline);
        var softOut = new QuinticEase { EasingMode = EasingMode.EaseOut };
        Animate(Subline, OpacityProperty, SublineOpacity, 650, softOut, 560);
        Animate(SublineShift, TranslateTransform.YProperty, 0, 650, softOut, 560);
    }

    /// <summary>
    /// Only the message goes; the veil stays until Dissolve or Cancel.
    /// </summary>
    internal void TextOut()
    {
        // One curve: the word blurs, swells and fades; the line fades with it.
        var blur = new BlurEffect { Radius = 0 };
        // Fresh effect and transform replace whatever FocusIn left; End clears the effect, and
        // ResetMotion replaces the transform, for the next break.
        var scale = new ScaleTransform(1, 1);
        Headline.Effect = blur;
        Headline.RenderTransform = scale;
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        Animate(blur, BlurEffect.RadiusProperty, 20, 420, ease);
        Animate(scale, ScaleTransform.ScaleXProperty, 1.05, 420, ease);
        Animate(scale, ScaleTransform.ScaleYProperty, 1.05, 420, ease);
        Animate(Headline, OpacityProperty, 0, 420, ease);
        // The line's 300 ms fade finishes before the word's 420 ms one.
        Animate(Subline, OpacityProperty, 0, 300, ease);
    }

    /// <summary>
    /// 600 ms sine fade of the veil; End follows only if this veil is still current.
    /// </summary>
    internal void Dissolve() => FadeAway(FadeOutMs, SineInOut);

    public void Cancel()
    {
        // No veil means nothing is showing, so a cancel with nothing presented does nothing.
        if (_veil == null) return;
        // Unlike Dissolve, the message may still be up, so the whole window fades out over the
        // same 220 ms as the veil.
        Animate(Root, OpacityProperty, 0, CancelMs, new CubicEase { EasingMode = EasingMode.EaseIn });
        FadeAway(CancelMs, CubicIn);
    }

    // Shared by the dissolve and the cancel fade: gone only if still showing *this* veil — a
    // cancelled break's pending dissolve must not take a new one with it.
    private void FadeAway(int ms, Func<double, double> ease)
    {
        var veil = _veil;
        veil?.FadeTo(0, ms, ease, () => { if (ReferenceEquals(veil, _veil)) End(); });
    }

    // The message sized to the monitor's DIP width; the window takes the size it measures to.
    private Size Layout(double dipW)
    {
        // E.g. 1920 DIP gives 65.28; 1000 gives 34, clamped to 40; 4000 gives 136, clamped to 104.
        double glyph = Math.Clamp(dipW * 0.034, 40, 104);
        Headline.GlyphHeight = glyph;
        Subline.FontSize = Math.Clamp(glyph * 0.27, 15, 28);
        Subline.Margin = new Thickness(0, glyph * 0.45, 0, 0);
        Message.Margin = new Thickness(glyph);
        // Measuring against infinite space yields the content's natural size, margins included,
        // which becomes the window size.
        Root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Root.DesiredSize;
    }

    // Clears whatever the last break left animating.
    private void ResetMotion()
    {
        // Clearing each animation first lets the local values below take effect, since a held
        // animation would override them.
        Root.BeginAnimation(OpacityProperty, null);
        Root.Opacity = 1;
        Headline.BeginAnimation(OpacityProperty, null);
        Headline.Opacity = 0;
        Headline.Effect = null;
        Headline.RenderTransform = new ScaleTransform(1, 1);
        Subline.BeginAnimation(OpacityProperty, null);
        Subline.Opacity = 0;
        SublineShift.BeginAnimation(TranslateTransform.YProperty, null);
        // The starting offset Begin animates back to 0.
        SublineShift.Y = 12;
    }

    // The arrival the word is given: out of a blur, a little large, easing home.
    private static void FocusIn(UIElement e, int delay = 180, int ms = 700)
    {
        var blur = new BlurEffect { Radius = 30 };
        var scale = new ScaleTransform(1.08, 1.08);
        e.Effect = blur;
        e.RenderTransform = scale;
        var ease = new QuinticEase { EasingMode = EasingMode.EaseOut };
        // The effect is dropped on completion only if it is still this blur, so a TextOut that
        // started meanwhile keeps its own.
        Animate(blur, BlurEffect.RadiusProperty, 0, ms, ease, delay, () => { if (e.Effect == blur) e.Effect = null; });
        Animate(e, OpacityProperty, 1, ms, ease, delay);
        Animate(scale, ScaleTransform.ScaleXProperty, 1, ms, ease, delay);
        Animate(scale, ScaleTransform.ScaleYProperty, 1, ms, ease, delay);
    }

    /// <summary>
    /// Hides rather than closes so the same window serves the next Present; does nothing if no veil
    /// is up.
    /// </summary>
    private void End()
    {
        if (_veil == null) return;
        Hide();
        Headline.Effect = null;
        _veil.Dispose();
        _veil = null;
    }

    private void Place(MonitorArea m, Size dip, double dipH)
    {
        var r = m.Bounds;
        // DIP size back to pixels; e.g. 400 × 200 DIP at scale 1.5 is 600 × 300.
        int pw = (int)Math.Round(dip.Width * m.Scale);
        int ph = (int)Math.Round(dip.Height * m.Scale);
        int x = r.Left + (r.Width - pw) / 2;
        // Centred, then raised by 4% of the monitor's height; e.g. 1080 DIP at 1.5 lifts it
        // round(64.8) = 65 pixels.
        int y = r.Top + (r.Height - ph) / 2 - (int)Math.Round(dipH * 0.04 * m.Scale);
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, x, y, pw, ph, Native.SWP_NOACTIVATE);
    }

    /// <summary>
    /// Each maps progress 0..1 to 0..1; at 0.5 CubicOut gives 0.875, CubicIn 0.125 and SineInOut
    /// 0.5.
    /// </summary>
    private static double CubicOut(double p) => 1 - Math.Pow(1 - p, 3);
    private static double CubicIn(double p) => p * p * p;
    private static double SineInOut(double p) => (1 - Math.Cos(Math.PI * p)) / 2;

    // Design-time rendering: the message with its line up, detached from the window.
    internal FrameworkElement PreviewContent(double dipW)
    {
        // Content is cleared so Root loses its window parent and the caller can place it
        // elsewhere.
        Layout(dipW);
        Subline.Opacity = SublineOpacity;
        Content = null;
        return Root;
    }

    private static void Animate(IAnimatable target, DependencyProperty dp, double to, int ms,
        IEasingFunction? ease = null, int delay = 0, Action? done = null)
    {
        // Completed fires after delay plus duration; by default the end value is held afterwards,
        // which is why ResetMotion clears the animations.
        var a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease, BeginTime = TimeSpan.FromMilliseconds(delay) };
        if (done != null) a.Completed += (_, _) => done();
        target.BeginAnimation(dp, a);
    }

    // Closes for good: only this, or the app closing, gets past OnClosing.
    internal void Retire()
    {
        // A second call, or a Close reached through this one, does nothing more.
        if (_retiring) return;
        _retiring = true;
        End();
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Any other close is turned into a cancel fade and the window stays alive.
        if (!BreakWidget.AppClosing && !_retiring)
        {
            e.Cancel = true;
            Cancel();
        }
        else
        {
            // Shutting down for good disposes the veil at once, with no fade.
            _veil?.Dispose();
            _veil = null;
        }
        base.OnClosing(e);
    }
}

// The line for this break, never the same twice in a row.
internal static class BreakLines
{
    internal static readonly string[] Lines =
    {
        "Hope you've been blinking, buddy.",
        "Your eyes will thank you.",
        "Your eyes are priceless. Give them rest.",
        "Look at something farther than this screen.",
        "Be kind to your eyes...",
        "Blink like you mean it.",
        "Find a window. The pixels can wait.",
        "Soften your gaze. Nothing here is urgent.",
        "Rest those peepers. They earned it.",
        "This one's for your future eyes.",
        "Look far. Think of absolutely nothing.",
        "The tabs will wait. Your eyes won't.",
        "Give the screen the silent treatment.",
        "Somewhere out there, a tree misses you.",
        "A little blink never hurt a deadline.",
        "Your eyes called a meeting. You're in it.",
        "Count clouds, not notifications.",
        "Be someone who looks out the window.",
        "Unclench. That includes your eyes.",
        "Twenty seconds of nowhere. As prescribed.",
        "Wave at something that isn't a pixel.",
        "Let the focus go. It knows the way back.",
        "Your blinks have been on mute.",
        "Stare into the distance. It's nice there.",
        "The screen can hold its own gaze for a bit.",
        "Pick a spot past the monitor and stay.",
        "Congratulations. You get to look at a wall.",
        "Eyes off. Brain optional.",
    };

    /// <summary>
    /// -1 means no line has been shown yet, so the first pick draws from all of them.
    /// </summary>
    private static int _last = -1;

    internal static string Next()
    {
        int n = Lines.Length;
        // With one line a repeat cannot be avoided.
        if (n == 1) return Lines[0];
        // E.g. 28 lines after index 5: draw from 0..26, then 5..26 shift up to 6..27, so 5 is
        // skipped and every other line is equally likely.
        int i = Random.Shared.Next(n - (_last >= 0 ? 1 : 0));
        if (_last >= 0 && i >= _last) i++;
        _last = i;
        return Lines[i];
    }
}
