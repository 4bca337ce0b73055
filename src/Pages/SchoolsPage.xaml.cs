/*
 * Lets the user view and change an email and section pair kept through DuoApi as the observer. On
 * arrival the page loads the stored pair into the two text boxes, and a failed load just leaves
 * them as they were. Saving runs from the button or from Enter in the last input box. It disables
 * the button for the duration, sends both values, and on success leaves the page.
 */
namespace Taldeno.Pages
{
    using Common;
    using System;
    using Util;
    using Windows.UI.Xaml;
    using Windows.UI.Xaml.Controls;
    using Windows.UI.Xaml.Navigation;
    using Windows.UI.Xaml.Input;
    using Windows.System;
    
    public sealed partial class SchoolsPage : BasePage
    {
        public SchoolsPage()
        {
            this.InitializeComponent();

            this.navigationHelper = new NavigationHelper(this);
            this.navigationHelper.LoadState += this.NavigationHelper_LoadState;
            this.navigationHelper.SaveState += this.NavigationHelper_SaveState;
        }

        protected async override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            GraphicsUtils.SetChromeColors("DuoBlue", false);
            Utils.SetResource("ProgressBarIndeterminateForegroundThemeBrush", GraphicsUtils.GetThemeBrush("DuoWhite"));
            
            try
            {
                string[] observer = await DuoApi.GetObserver();
                // The result is read as email at index 0 and section at index 1. A null result
                // keeps the boxes' current text.
                if (null != observer)
                {
                    this.email.Text = observer[0];
                    this.section.Text = observer[1];
                }
            }
            catch { }
        }
        
        private void children_Loaded(object sender, RoutedEventArgs e)
        {
            GraphicsUtils.PopulateViewbox(sender, "children", false);
        }

        private void input_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != VirtualKey.Enter)
                return;
            // Enter only saves when no further input box takes focus, and not while a save is
            // pending.
            if (GraphicsUtils.FocusNextInputBox(sender as FrameworkElement) || !this.saveButton.IsEnabled)
                return;

            // The click handler ignores its sender and arguments, so passing nulls here is enough.
            this.saveButton.Focus(FocusState.Programmatic);
            this.saveButton_Click(null, null);
        }

        private async void saveButton_Click(object sender, RoutedEventArgs e)
        {
            this.loadingIndicator.Visibility = Visibility.Visible;
            this.blurTarget.Focus(FocusState.Programmatic); // Programmatically remove focus from the input boxes
            // The disabled button also makes input_KeyDown ignore Enter, so a second save cannot
            // start while one is pending.
            this.saveButton.IsEnabled = false;

            try
            {
                await DuoApi.SetObserver(this.email.Text, this.section.Text);

                // With no back stack, as when this page was the first shown, the user is sent to
                // HomePage instead.
                if (this.Frame.CanGoBack)
                    this.Frame.GoBack();
                else
                    this.Frame.Navigate(typeof(HomePage));
            }
            catch
            {
                Utils.Alert(Utils.GetString("registerError"), Utils.GetString("registerErrorHeader"));
            }

            // This is reached after a failure and also after a successful navigation, so the
            // button is usable again for a retry.
            this.loadingIndicator.Visibility = Visibility.Collapsed;
            this.saveButton.IsEnabled = true;
        }
    }
}
