/*
 * A page offering two ways forward: create a profile or discard progress. Discarding first asks
 * for confirmation in a two-button dialog. Only the discard button leads on, and it logs out
 * before going to the login page. Creating a profile navigates forward and then clears the back
 * stack, so this page cannot be returned to.
 */
using System;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Taldeno.Util;

namespace Taldeno.Pages
{
    public sealed partial class TrialWallPage : BasePage
    {
        public TrialWallPage()
        {
            this.InitializeComponent();

            this.navigationHelper = new Taldeno.Common.NavigationHelper(this);
            this.navigationHelper.LoadState += this.NavigationHelper_LoadState;
            this.navigationHelper.SaveState += this.NavigationHelper_SaveState;
        }

        protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            GraphicsUtils.SetChromeColors("DuoGray", true);
        }

        private void duo_Loaded(object sender, RoutedEventArgs e)
        {
            GraphicsUtils.PopulateViewbox(sender, "duo", false);
        }

        private async void discard_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new MessageDialog(Utils.GetString("trialWallWarning"), Utils.GetString("trialWallWarningHeader"));
            // Command ids let the result be told apart no matter what the localized labels say.
            dialog.Commands.Add(new UICommand(Utils.GetString("trialWallWarningCancel"), null, "CANCEL"));
            dialog.Commands.Add(new UICommand(Utils.GetString("trialWallWarningDiscard"), null, "DISCARD"));
            var result = await dialog.ShowAsync();
            // A null result or the cancel command leaves the user on this page.
            if (result != null && (result.Id as string) == "DISCARD")
            {
                // Logout completes before the login page is shown.
                await DuoApp.Logout();
                Frame.Navigate(typeof (LoginPage));
            }
        }

        private void create_Click(object sender, RoutedEventArgs e)
        {
            Frame.Navigate(typeof (CreateProfilePage));
            // Cleared after navigating, so the new page has no back entry to this page or earlier
            // ones.
            GraphicsUtils.ClearBackStack(Frame);
        }
    }
}
