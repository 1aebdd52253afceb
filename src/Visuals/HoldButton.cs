/*
 * A button that must be held. A press raises HoldStarted and runs a bar across the bottom over
 * HoldTime; if the press is kept that long, Held is raised. Letting go, or leaving the button,
 * ends the press (WPF clears IsPressed) and drops the hold with nothing more raised.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace EyeRest.Visuals;

public sealed class HoldButton : Button
{
    private static readonly TimeSpan HoldTime = TimeSpan.FromSeconds(1);
    private readonly ScaleTransform _progress = new(0, 1);
    /// <summary>Counts holds, so a dropped hold's animation can never raise Held.</summary>
    private int _hold;

    public event EventHandler? HoldStarted;
    public event EventHandler? Held;

    public HoldButton()
    {
        var bar = new Rectangle { Height = 2, VerticalAlignment = VerticalAlignment.Bottom, RenderTransform = _progress };
        bar.SetBinding(Shape.FillProperty, new Binding(nameof(Foreground)) { Source = this });
        Content = bar;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
    }

    protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnIsPressedChanged(e);
        if (!IsPressed)
        {
            Reset();
            return;
        }
        var hold = ++_hold;
        HoldStarted?.Invoke(this, EventArgs.Empty);
        var fill = new DoubleAnimation(0, 1, HoldTime);
        fill.Completed += (_, _) => { if (hold == _hold) Held?.Invoke(this, EventArgs.Empty); };
        _progress.BeginAnimation(ScaleTransform.ScaleXProperty, fill);
    }

    /// <summary>Drops a hold under way and empties the bar.</summary>
    public void Reset()
    {
        _hold++;
        _progress.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _progress.ScaleX = 0;
    }
}
