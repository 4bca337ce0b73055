/*
 * A page inviting the user to switch away from the current learning language to another course. On
 * arrival it clears the back stack, names the current language in the header and fills the course
 * list. Clicking a course that has both languages switches the user's course through DuoApi. It
 * then goes to the home page if an XP goal exists, or to the coach page otherwise. While the
 * switch runs, the list is disabled and a loading indicator is shown.
 */
using System;
using System.Collections.Generic;
using Taldeno.Models;
using Taldeno.Util;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Taldeno.Extensions;

namespace Taldeno.Pages
{
    public sealed partial class UnsupportedCoursePage : BasePage
    {
        public UnsupportedCoursePage()
        {
            this.InitializeComponent();

            this.navigationHelper = new Taldeno.Common.NavigationHelper(this);
            this.navigationHelper.LoadState += this.NavigationHelper_LoadState;
            this.navigationHelper.SaveState += this.NavigationHelper_SaveState;
        }

        protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            GraphicsUtils.ClearBackStack(Frame);
            GraphicsUtils.SetChromeColors("DuoGray", true);
            // Maps the user's learning-language code to a name through LanguageAbbrevs and inserts
            // it into the localized header via the language_name placeholder.
            this.unsupportedCourseHeader.Text = Utils.GetString("unsupportedCourseHeader/text", new Dictionary<string, object> { { "language_name", Utils.LanguageAbbrevs[DuoApp.User.LearningLanguage] } });

            // Sets the theme brush used by indeterminate progress bars, which gives the loading
            // indicator its dark color.
            Utils.SetResource("ProgressBarIndeterminateForegroundThemeBrush", GraphicsUtils.GetThemeBrush("DuoBlack"));
        }

        private void addCourse_Loaded(object sender, RoutedEventArgs e)
        {
            ((ListView)sender).ItemsSource = DuoApp.GetSupportedDirectionList(Utils.GetStyle("AddCourseName"), Utils.GetStyle("AddCourseCategory"));
        }

        private async void courses_ItemClick(object sender, ItemClickEventArgs e)
        {
            LoginPage.CourseItem courseItem = (LoginPage.CourseItem)e.ClickedItem;
            // Clicked entries missing either language are ignored.
            if (courseItem.From != null && courseItem.To != null)
            {
                loadingIndicator.Visibility = Visibility.Visible;
                addCourse.IsEnabled = false;
                try
                {
                    DuoApp.User = await DuoApi.SwitchLanguage(courseItem.To, courseItem.From);
                }
                catch
                {
                    // On any failure the list is re-enabled and a timeout notice is fired without
                    // awaiting, so the user stays on this page to try again.
                    addCourse.IsEnabled = true;
                    NetworkUtils.NotifyRequestTimeout().FireAndForget();
                    return;
                }
                finally
                {
                    // Runs on both success and failure, including the early return, so the
                    // indicator never stays visible.
                    loadingIndicator.Visibility = Visibility.Collapsed;
                }

                // A user whose XpGoal has no value goes to CoachPage instead of HomePage.
                Frame.Navigate(DuoApp.User.XpGoal.HasValue ? typeof(HomePage) : typeof(CoachPage));
            }
        }
    }
}
