/*
 * Listening challenge control. When the slow-audio border loads, it copies the element's normal
 * and slow audio sources and hides the border for Irish learners. If sound effects are on, it then
 * auto-plays one of the two sources after a short delay. Typed text becomes the Guess and enables
 * checking when it is not blank. On desktop, the text box takes focus when it loads.
 */
using Taldeno.Models;
using System;
using Windows.Globalization;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using System.Threading.Tasks;
using Taldeno.Util;
using Windows.Media.Playback;
using Windows.Media.Core;

// The User Control item template is documented at http://go.microsoft.com/fwlink/?LinkId=234236

namespace Taldeno.Controls
{
    public sealed partial class ListenChallenge : SessionChallenge
    {
        public ListenChallenge()
        {
            this.InitializeComponent();
        }

        private async void ttsSlowBorder_Loaded(object sender, RoutedEventArgs e)
        {
            ListenElement ele = (ListenElement)this.DataContext;
            // Hidden for Irish
            if (DuoApp.User.LearningLanguage == "ga")
            {
                ((Border)sender).Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            }
            // The sources are stored even when the border is collapsed, so the audio playback
            // fields are set whether or not the slow control is visible.
            this.NormalAudioSource = ele.AudioSource;
            this.SlowAudioSource = ele.AudioSourceSlow;
            if (DuoApp.Settings.SoundEffectsOn)
            {
                await Task.Delay(320); // Wait a bit before the sound effect so it doesn't feel too rushed
                // Normal speed takes precedence. Slow audio auto-plays only when the normal
                // auto-play flag is off, and nothing plays if both flags are off.
                if (ele.AutoPlayAudioSource)
                {
                    Utils.PlaySound(this.AudioPlayer, this.NormalAudioSource);
                }
                else if (ele.AutoPlayAudioSourceSlow)
                {
                    Utils.PlaySound(this.AudioPlayer, this.SlowAudioSource);
                }
            }
        }

        private void listen_TextChanged(object sender, TextChangedEventArgs e)
        {
            var guess = ((TextBox)sender).Text;
            this.Guess = guess;
            // Whitespace-only input leaves the button disabled, but Guess still receives the raw,
            // untrimmed text.
            this.CheckButton.IsEnabled = !String.IsNullOrEmpty(guess?.Trim());
        }

        private void listenInput_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus is taken only on the desktop device family, so other device families wait for
            // the user to tap the box.
            if (DuoApp.DeviceFamily == "Windows.Desktop")
            {
                this.listenInput.Focus(Windows.UI.Xaml.FocusState.Programmatic);
            }
        }
    }
}
