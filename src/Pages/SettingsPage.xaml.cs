using Taldeno.Common;
using Taldeno.Util;
using Windows.UI.Xaml.Navigation;

namespace Taldeno.Pages
{
    /// <summary>
    /// Sound effects, listening challenges and daily reminders, each written to the settings as
    /// soon as it is switched.
    /// </summary>
    public sealed partial class SettingsPage : BasePage
    {
        public SettingsPage()
        {
            this.InitializeComponent();

            this.navigationHelper = new NavigationHelper(this);
            this.navigationHelper.LoadState += this.NavigationHelper_LoadState;
            this.navigationHelper.SaveState += this.NavigationHelper_SaveState;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            GraphicsUtils.SetChromeColors("DuoGray", true);

            // The switches show the saved settings before they listen, so opening the page writes
            // nothing; RemindersOn schedules or removes the reminders on every write.
            this.soundEffects.IsOn = DuoApp.Settings.SoundEffectsOn;
            this.listenChallenges.IsOn = DuoApp.Settings.ListenChallengesOn;
            this.reminders.IsOn = DuoApp.Settings.RemindersOn;

            this.soundEffects.Toggled += (sender, args) => DuoApp.Settings.SoundEffectsOn = this.soundEffects.IsOn;
            this.listenChallenges.Toggled += (sender, args) => DuoApp.Settings.ListenChallengesOn = this.listenChallenges.IsOn;
            this.reminders.Toggled += (sender, args) => DuoApp.Settings.RemindersOn = this.reminders.IsOn;
        }
    }
}
