/*
 * Base code-behind for a session challenge control. It exposes the check button and the learner's
 * guess as dependency properties, holds the session, page and audio player that the host supplies,
 * and drives two speaker icons that play normal or slow audio and flash briefly. Pressing Enter
 * while the check button is enabled moves focus off the input, locks the button with a checking
 * label and queues the page's grading. The host must set CurrentSessionPage, AudioPlayer and the
 * audio sources before these events fire.
 */
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Shapes;
using System;
using System.Threading.Tasks;
using Taldeno.Extensions;
using Taldeno.Models;
using Taldeno.Pages;
using Taldeno.Util;
using Windows.System;

namespace Taldeno.Controls
{
    public partial class SessionChallenge
    {
        /// <summary>
        /// Registered with a null default, so CheckButton stays null until the host assigns a
        /// button, and challenge_KeyDown dereferences it whenever Enter is pressed.
        /// </summary>
        public static readonly DependencyProperty CheckButtonProperty =
            DependencyProperty.Register(
                "CheckButton",
                typeof(Button),
                typeof(SessionChallenge),
                new PropertyMetadata(null, OnPropertyChanged));

        public Button CheckButton
        {
            get { return (Button)GetValue(CheckButtonProperty); }
            set { SetValue(CheckButtonProperty, value); }
        }

        /// <summary>
        /// Typed as object, so any answer shape can be stored, and readers must cast it back.
        /// </summary>
        public static readonly DependencyProperty GuessProperty =
            DependencyProperty.Register(
                "Guess",
                typeof(object),
                typeof(SessionChallenge),
                new PropertyMetadata(null, OnPropertyChanged));

        public object Guess
        {
            get { return GetValue(GuessProperty); }
            set { SetValue(GuessProperty, value); }
        }

        public Session CurrentSession { get; set; }

        public SessionPage CurrentSessionPage { get; set; }

        public MediaElement AudioPlayer { get; set; }

        public string NormalAudioSource { get; set; }

        public string SlowAudioSource { get; set; }

        public SessionChallenge()
        {
            InitializeComponent();
        }

        private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
        }

        protected void ttsNormal_Loaded(object sender, RoutedEventArgs e)
        {
            GraphicsUtils.PopulateViewbox(sender, "tts-normal");
        }

        protected void ttsSlow_Loaded(object sender, RoutedEventArgs e)
        {
            GraphicsUtils.PopulateViewbox(sender, "tts-slow");
        }

        protected void challenge_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Checking IsEnabled stops a repeated Enter from grading twice, because the button is
            // disabled below before grading is queued.
            if (e.Key == VirtualKey.Enter && CheckButton.IsEnabled)
            {
                var blurTarget = (Button)CurrentSessionPage.FindName("blurTarget");
                blurTarget?.Focus(FocusState.Programmatic);

                CheckButton.IsEnabled = false;
                CheckButton.Content = Utils.GetString("sessionCheckingButton/content");

                // Queued for dispatcher idle time, so the disabled button and checking label can
                // render before GradeChallenge runs.
                Dispatcher.RunIdleAsync(_ => { CurrentSessionPage.GradeChallenge(); }).FireAndForget();
            }
        }

        protected async void ttsNormal_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            Utils.PlaySound(AudioPlayer, NormalAudioSource);

            // The icon stays highlighted for 200 milliseconds after playback starts and then
            // reverts. The handler is async void, so the delay does not block input.
            ColorSpeakerIcon("ttsNormal", true);
            await Task.Delay(200);
            ColorSpeakerIcon("ttsNormal", false);
        }

        protected async void ttsSlow_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            Utils.PlaySound(AudioPlayer, SlowAudioSource);

            ColorSpeakerIcon("ttsSlow", true);
            await Task.Delay(200);
            ColorSpeakerIcon("ttsSlow", false);
        }

        private void ColorSpeakerIcon(string ttsTag, bool active)
        {
            // Expects the tagged element to be a Viewbox whose parent is a Border, and either cast
            // throws otherwise. Active gets the gray brush and the active speaker style, inactive
            // gets the black brush and the plain style, and every Path inside is refilled.
            var vb = (Viewbox)Utils.FindTag(this, ttsTag);
            var border = (Border)vb.Parent;

            SolidColorBrush newColor;
            if (active)
            {
                newColor = GraphicsUtils.GetThemeBrush("DuoGray");
                border.Style = Utils.GetStyle("ListenChallengeSpeakerActive");
            }
            else
            {
                newColor = GraphicsUtils.GetThemeBrush("DuoBlack");
                border.Style = Utils.GetStyle("ListenChallengeSpeaker");
            }

            foreach (var b in Utils.FindElements<Path>(vb))
            {
                ((Path)b).Fill = newColor;
            }
        }
    }
}
