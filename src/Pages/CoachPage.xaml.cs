using System;
using System.Collections.Generic;
using Taldeno.Common;
using Taldeno.Extensions;
using Taldeno.Util;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace Taldeno.Pages
{
    /// <summary>
    /// Asks a user without a daily goal to pick one, then opens the tree.
    /// </summary>
    public sealed partial class CoachPage : BasePage
    {
        public CoachPage()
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
        }

        /// <summary>
        /// Each goal button's Tag is its XP a day; the goals stay untouchable while the request runs.
        /// </summary>
        private async void goal_Click(object sender, RoutedEventArgs e)
        {
            this.loadingIndicator.Visibility = Visibility.Visible;
            this.goals.IsHitTestVisible = false;

            try
            {
                await DuoApi.UpdateUser(new Dictionary<string, object>
                {
                    { "xpGoal", Convert.ToInt32(((Button)sender).Tag) }
                });
                this.Frame.Navigate(typeof(HomePage));
            }
            catch
            {
                NetworkUtils.NotifyRequestTimeout().FireAndForget();
            }
            finally
            {
                this.loadingIndicator.Visibility = Visibility.Collapsed;
                this.goals.IsHitTestVisible = true;
            }
        }
    }
}
