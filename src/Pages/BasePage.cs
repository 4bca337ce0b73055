using Taldeno.Common;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace Taldeno.Pages
{
    /// <summary>
    /// Root of every page: it hands navigation to the page's NavigationHelper, which keeps the
    /// page's state and takes the hardware Back button.
    /// </summary>
    public class BasePage : Page
    {
        protected NavigationHelper navigationHelper;

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            this.navigationHelper.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            this.navigationHelper.OnNavigatedFrom(e);
        }

        /// <summary>
        /// The pages keep no state of their own, so there is nothing to restore or save.
        /// </summary>
        protected void NavigationHelper_LoadState(object sender, LoadStateEventArgs e)
        {
        }

        protected void NavigationHelper_SaveState(object sender, SaveStateEventArgs e)
        {
        }
    }
}
