/*
 * Builds the settings window, wires each control to the shared settings store, and handles
 * importing and removing the custom background photo. Each General-page control writes through
 * Step or Save. Those update _app.Settings and then call Load, which redraws every control from
 * the stored values, so the screen always shows what was saved. The Photo row shares the
 * TimerBackgrounds radio group with the background choices, so checking any of them saves its id
 * through SelectBackground. Subscriptions to ThemeManager and to the stats service are removed on
 * Closed.
 */
using System.Windows;
using System.Windows.Input;
using EyeRest.Audio;
using EyeRest.Core;
using EyeRest.Interop;

namespace EyeRest.UI;

public partial class SettingsWindow : Window
{
    readonly AppServices _app;
    /// <summary>
    /// True while Load pushes stored values into the controls. Save and the volume handler ignore
    /// the change events this raises, so loading never writes back to settings.
    /// </summary>
    bool _loading;

    public SettingsWindow(AppServices app)
    {
        _app = app;
        InitializeComponent();

        // SizeToContent sizes the height, so this caps the window at the screen work area and the
        // ScrollViewer scrolls instead of the window growing past the screen.
        MaxHeight = SystemParameters.WorkArea.Height;

        // Runs before any handler below is attached, so setting the initial control values
        // triggers none of them.
        Load();
        CloseButton.Click += (_, _) => Close();
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            // On the background page, Escape returns to General instead of closing the window.
            if (BackgroundPage.Visibility == Visibility.Visible) ShowBackgrounds(false);
            else Close();
        };
        BackgroundButton.Click += (_, _) => ShowBackgrounds(true);
        BackButton.Click += (_, _) => ShowBackgrounds(false);
        ChooseImage.Click += ChooseImage_Click;
        RemoveImage.Click += RemoveImage_Click;
        PhotoChoice.Checked += (_, _) =>
        {
            // RefreshPhotoChoice checks this row in code when the photo is already selected, and
            // the id comparison keeps that from saving the same value again.
            if (TimerBackground.Custom is { } photo && _app.Settings.Current.TimerBackground != photo.Id)
                SelectBackground(photo);
        };
        MonoToggle.Click += (_, _) =>
        {
            _app.Settings.Update(s => s.MonochromeBackground = MonoToggle.IsChecked == true);
            RefreshBackgrounds();
        };
        ThemeManager.Changed += RefreshBackgrounds;
        // Unsubscribing on close stops ThemeManager from keeping this window reachable and
        // repainting it after it is gone.
        Closed += (_, _) => ThemeManager.Changed -= RefreshBackgrounds;
        RefreshBackgrounds();

        // The interval moves through Next within 5 to 90 minutes. The break length moves in plain
        // steps of 5 seconds within 10 to 60, so 60 + 5 clamps back to 60.
        IntervalDown.Click += (_, _) => Step(s => s.IntervalMinutes = Next(s.IntervalMinutes, -1, AppSettings.MinInterval, AppSettings.MaxInterval));
        IntervalUp.Click   += (_, _) => Step(s => s.IntervalMinutes = Next(s.IntervalMinutes,  1, AppSettings.MinInterval, AppSettings.MaxInterval));
        BreakDown.Click    += (_, _) => Step(s => s.BreakSeconds    = Math.Clamp(s.BreakSeconds - 5, AppSettings.MinBreak, AppSettings.MaxBreak));
        BreakUp.Click      += (_, _) => Step(s => s.BreakSeconds    = Math.Clamp(s.BreakSeconds + 5, AppSettings.MinBreak, AppSettings.MaxBreak));

        FullScreenWarning.Checked += (_, _) => Save(s => s.CornerWarning = false, Cue.Click);
        CornerWarning.Checked     += (_, _) => Save(s => s.CornerWarning = true,  Cue.Click);
        SoundToggle.Click    += (_, _) => Save(s => s.SoundEnabled = SoundToggle.IsChecked == true, Cue.Click);
        IdleToggle.Click     += (_, _) => Save(s => s.IdleCountsAsBreak = IdleToggle.IsChecked == true, Cue.Click);
        DeferToggle.Click    += (_, _) => Save(s =>
        {
            s.DeferDuringFullscreen = DeferToggle.IsChecked == true;
            // One toggle drives both deferral settings, and Load shows it as on if either setting
            // is set.
            s.DeferDuringCalls = DeferToggle.IsChecked == true;
        }, Cue.Click);
        StartupToggle.Click  += (_, _) =>
        {
            Save(s => s.StartWithWindows = StartupToggle.IsChecked == true, Cue.Click);
            // Runs after Save so that it reads the value just stored.
            StartupManager.Apply(_app.Settings.Current.StartWithWindows);
        };
        VolumeSlider.ValueChanged += (_, _) =>
        {
            // Saves directly, without a click or Load. The chime plays once when the button is
            // released, not on every value change.
            if (!_loading) _app.Settings.Update(s => s.Volume = VolumeSlider.Value);
        };
        VolumeSlider.PreviewMouseLeftButtonUp += (_, _) => _app.Sound.Preview(Cue.Chime);
        PreviewButton.Click += PreviewBreak;
        TryButton.Click += PreviewBreak;

        _app.Stats.Changed += LoadStats;
        Closed += (_, _) => _app.Stats.Changed -= LoadStats;

        // Rounded window corners.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int v = 2;                       // DWMWCP_ROUND
            Native.DwmSetWindowAttribute(hwnd, 33, ref v, sizeof(int));
        };

        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = version is null ? "" : $"Version {version.Major}.{version.Minor}.{version.Build}";
    }

    void PreviewBreak(object sender, RoutedEventArgs e)
    {
        // Closes the settings first and then starts a break at once. Both the General button and
        // the Try it button use this.
        Close();
        _app.Scheduler.TakeBreakNow();
    }

    /// <summary>Imports an image off the UI thread and makes it the timer background.</summary>
    async void ChooseImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a timer background",
            Filter = "Images (*.jpg, *.jpeg, *.png, *.bmp)|*.jpg;*.jpeg;*.png;*.bmp",
        };
        if (dialog.ShowDialog(this) != true) return;

        string path = dialog.FileName;
        // Disabling the page blocks a second import or a removal while this one runs.
        BackgroundPage.IsEnabled = false;
        ChooseImage.Content = "Importing…";
        try
        {
            // Decoding runs on a worker thread, and after the await the code is back on the UI
            // thread.
            byte[] png = await Task.Run(() => CustomImage.Prepare(path));
            // If the window was closed during the import, the result is dropped and not applied.
            if (!IsVisible) return;                 // closed while importing
            UseImage(png);
        }
        catch (Exception ex) when (CustomImage.IsImageError(ex))
        {
            if (IsVisible)
                MessageBox.Show(this, "Eye Rest couldn’t read or save that image. Try another JPG, PNG or BMP up to 100 megapixels.",
                    "Image import failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BackgroundPage.IsEnabled = true;
            // The label follows whether a photo exists now, so a failed replace still reads
            // Replace.
            ChooseImage.Content = TimerBackground.Custom is null ? "Choose image" : "Replace";
        }
    }

    void RemoveImage_Click(object sender, RoutedEventArgs e)
    {
        // No is the default button, so pressing Enter does not remove the photo.
        if (MessageBox.Show(this, "Remove the copy saved in Eye Rest? Your original file will stay where it is.",
                "Remove saved image", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            != MessageBoxResult.Yes) return;
        try { ForgetImage(); }
        catch (Exception ex) when (CustomImage.IsImageError(ex))
        {
            MessageBox.Show(this, "Eye Rest couldn’t remove the saved copy. Please try again.",
                "Remove saved image", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    internal void UseImage(byte[] png)
    {
        // ReplacePhoto returns the photo entry. Selecting it saves its id, then RefreshPhotoChoice
        // shows and checks the Photo row.
        SelectBackground(TimerBackground.ReplacePhoto(png));
        RefreshPhotoChoice();
    }

    internal void ForgetImage()
    {
        TimerBackground.RemovePhoto();
        // If the removed photo was the chosen background, checking the Glass radio runs that
        // radio's Checked handler, which saves Glass, so settings never point at the removed
        // photo. Choices must already hold the radios built by ShowBackgrounds, or First throws.
        if (PhotoChoice.IsChecked == true)
            Choices.Children.OfType<System.Windows.Controls.RadioButton>()
                .First(b => Equals(b.Tag, TimerBackground.Glass)).IsChecked = true;
        RefreshPhotoChoice();
    }
}
