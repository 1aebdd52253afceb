/*
 * Drives the Timer background page. It builds the choice radios on the first visit, keeps the
 * swatches, the Photo row and the sample tile in step with the stored background id and mono
 * setting, and saves a picked background. Saving always goes through SelectBackground, and
 * redrawing runs from RefreshBackgrounds to RefreshPhotoChoice and UpdateSample.
 */
using System.Windows;
using EyeRest.Audio;
using EyeRest.Core;

namespace EyeRest.UI;

public partial class SettingsWindow
{
    void SelectBackground(TimerBackground item)
    {
        _app.Settings.Update(s => s.TimerBackground = item.Id);
        UpdateSample();
    }

    /// <summary>Keeps the Photo row in step with whether there is an image, and its swatch mono-matched.</summary>
    void RefreshPhotoChoice()
    {
        TimerBackground? photo = TimerBackground.Custom;
        var s = _app.Settings.Current;
        ChooseImage.Content = photo is null ? "Choose image" : "Replace";
        ImageHint.Visibility = photo is null ? Visibility.Visible : Visibility.Collapsed;
        // The Photo row and the Remove button appear only when a saved photo exists; otherwise the
        // hint is shown.
        PhotoChoice.Visibility = RemoveImage.Visibility = photo is null ? Visibility.Collapsed : Visibility.Visible;
        PhotoChoice.Background = photo?.Swatch(s.MonochromeBackground);
        PhotoChoice.IsChecked = photo is not null && s.TimerBackground == photo.Id;
    }

    /// <summary>Shows the General page or the Timer background page, inside one scrolling view.</summary>
    internal void ShowBackgrounds(bool show)
    {
        // Hidden, not Collapsed, keeps the General page's size in the shared Grid cell, so the
        // window does not shrink while the background page is shown.
        GeneralPage.Visibility = show ? Visibility.Hidden : Visibility.Visible;
        BackgroundPage.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

        // The radios are built only once, on the first opening.
        if (show && Choices.Children.Count == 0)
        {
            Sample.BackdropImage.Source = TimerBackground.SampleGlass();
            Sample.Enso.Progress = 0.045;
            Sample.Enso.Seed = 5;
            foreach (var item in TimerBackground.All.Prepend(TimerBackground.Glass))
            {
                var radio = new System.Windows.Controls.RadioButton
                {
                    Content = item.Name,
                    Tag = item,
                    GroupName = "TimerBackgrounds",
                    Style = (Style)FindResource("BackgroundChoice"),
                    IsChecked = item == TimerBackground.Find(_app.Settings.Current.TimerBackground),
                };
                radio.Checked += (_, _) => SelectBackground(item);
                Choices.Children.Add(radio);
            }
            // Now that Choices is filled, this paints the swatches and lets UpdateSample set the
            // sample tile.
            RefreshBackgrounds();
        }

        if (show)
        {
            Sample.ResetNumerals(_app.Settings.Current.BreakSeconds.ToString(), BreakWidget.NumeralHeight, visible: true);
            BackButton.Focus();
        }
        else
        {
            BackgroundButton.Focus();
        }
        Pages.ScrollToTop();
    }

    /// <summary>Recolours every swatch to match the current mono setting; called when either changes.</summary>
    void RefreshBackgrounds()
    {
        bool mono = _app.Settings.Current.MonochromeBackground;
        MonoToggle.IsChecked = mono;
        RefreshPhotoChoice();
        foreach (System.Windows.Controls.RadioButton radio in Choices.Children)
            radio.Background = ((TimerBackground)radio.Tag).Swatch(mono);
        UpdateSample();
    }

    void UpdateSample()
    {
        var s = _app.Settings.Current;
        var item = TimerBackground.Find(s.TimerBackground);
        CurrentSwatch.Background = item.Swatch(s.MonochromeBackground);
        CurrentName.Text = SampleName.Text = item.Name;
        SampleDescription.Text = item.Description;
        // The sample tile is set only after the page has been built.
        if (Choices.Children.Count > 0) Sample.SetBackground(item, s.MonochromeBackground);
    }
}
