/*
 * Page shown when the app cannot go on. On arrival it clears the frame's back stack and sets the
 * chrome colours. It then picks a kill-switch or connection-error message from the navigation
 * parameter, and its OK button exits the application.
 */
using Taldeno.Common;
using Taldeno.Util;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace Taldeno.Pages
{
    public sealed partial class DisconnectedPage : BasePage
    {
        public DisconnectedPage()
        {
            this.InitializeComponent();

			navigationHelper = new NavigationHelper(this);
			navigationHelper.LoadState +=
					new LoadStateEventHandler(NavigationHelper_LoadState);
			navigationHelper.SaveState +=
					new SaveStateEventHandler(NavigationHelper_SaveState);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

			GraphicsUtils.ClearBackStack(Frame);
			GraphicsUtils.SetChromeColors("DuoWhite", true);

            // Only the exact "KILL_SWITCH" parameter shows the kill-switch text; any other value,
            // null included, shows connectionError.
            string parameter = (string)e.Parameter;
            if (parameter == "KILL_SWITCH")
                message.Text = Utils.GetString("killSwitch");
            else
                message.Text = Utils.GetString("connectionError");
        }

        private void duo_Loaded(object sender, RoutedEventArgs e)
        {
            GraphicsUtils.PopulateViewbox(sender, "duo-sad");
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Exit();
        }
    }
}
