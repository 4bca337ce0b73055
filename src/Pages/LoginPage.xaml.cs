/*
 * Runs the sign-in flow as four panels on one page (splash, course picker, login and password
 * reset) that slide in and out sideways. A stack records which panels were opened: the forward
 * buttons start a slide and then push the new panel, and the hardware back button pops the top
 * panel and slides back to the one below it. Registration, login and password reset share one busy
 * flag, so only one request runs at a time, and each handler clears that flag in a finally block.
 * Each arrival at the page clears the back stack, parks the panels and fetches config once the UI
 * is idle. A 410 Gone reply to that fetch sends the user to the disconnected page.
 */
using Taldeno.Common;
using Taldeno.Extensions;
using Taldeno.Models;
using Taldeno.Util;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Navigation;
using Windows.Web.Http;
using Windows.Phone.UI.Input;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace Taldeno.Pages
{
    public sealed partial class LoginPage : BasePage
    {
        /// <summary>
        /// Time for one pass of a cloud across the screen. It is multiplied by 1000 to get the
        /// animation length in milliseconds and also scales the starting seek offset.
        /// </summary>
        private const int CloudDurationSeconds = 20;
        /// <summary>
        /// Panels the user has opened, with the visible one on top. After OnNavigatedTo,
        /// SplashScreen is always at the bottom, and the handlers compare against it to block back
        /// and double taps.
        /// </summary>
        private Stack<Grid> _screenHistory;

        /// <summary>
        /// One row of the course list. Clicking a row whose From or To is null does nothing.
        /// </summary>
        public class CourseItem
        {
            public string Text { get; set; }
            public Style Style { get; set; }
            public string From { get; set; }
            public string To { get; set; }
        }

        public LoginPage()
        {
            this.InitializeComponent();

            this.navigationHelper = new NavigationHelper(this);
            this.navigationHelper.LoadState += NavigationHelper_LoadState;
            this.navigationHelper.SaveState += NavigationHelper_SaveState;

            // Sets the indeterminate progress bar foreground resource to the DuoWhite theme brush.
            var brand = GraphicsUtils.GetThemeBrush("DuoWhite");
            Utils.SetResource("ProgressBarIndeterminateForegroundThemeBrush", brand);
        }

        /// <summary>
        /// Busy flag shared by the three request handlers. Each handler checks and sets it before
        /// its first await, so a second tap during a request returns at once.
        /// </summary>
        bool _requestInProgress;

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            GraphicsUtils.ClearBackStack(Frame);
            GraphicsUtils.SetChromeColors("DuoBlue", transparent: false);

            // Only the splash panel starts on screen. The other panels are parked 65536 px to the
            // right, past any window width, until Slide moves them to 0.
            SplashTransform.X = 0;
            CourseTransform.X = 65536;
            LoginTransform.X = 65536;
            ForgotTransform.X = 65536;

            // A new stack on each arrival, so panels opened on an earlier visit are dropped.
            _screenHistory = new Stack<Grid>();
            _screenHistory.Push(SplashScreen);

            HardwareButtons.BackPressed += ShowPreviousLoginScreen;

            DuoApp.Settings.ShowTrialWall = false;
            DuoApp.Track("splash load").FireAndForget();

            // The config fetch waits until the UI is idle so it does not delay the first layout.
            // Any failure other than 410 Gone is ignored, and the saved version info is left as it
            // was.
            Dispatcher.RunIdleAsync(async _ =>
            {
                try
                {
                    var settings = DuoApp.Settings;

                    settings.SavedVersionInfo = await DuoApi.GetConfig();
                }
                catch (HttpException ex)
                {
                    if (ex.StatusCode == HttpStatusCode.Gone)
                    {
                        Frame.Navigate(typeof(DisconnectedPage), "KILL_SWITCH");
                    }
                }
                catch
                {
                    // ignore
                }
            }).FireAndForget();
        }

        /// <summary>
        /// Handles the phone back button for the panel stack. It sets e.Handled only when it
        /// actually slides back a panel.
        /// </summary>
        void ShowPreviousLoginScreen(object sender, BackPressedEventArgs e)
        {
            // our page isn't shown anymore
            if (Frame.Content != this)
            {
                // The handler removes itself the first time it fires after another page has taken
                // over the frame.
                HardwareButtons.BackPressed -= ShowPreviousLoginScreen;
                return;
            }
            // already at splash screen
            if (_screenHistory.Peek() == SplashScreen)
            {
                // At the splash panel, e.Handled stays false, so the system handles back in its
                // usual way.
                return;
            }

            // return to the previous screen
            var exit = _screenHistory.Pop();
            Slide(exit, _screenHistory.Peek(), forward: false);
            e.Handled = true;
        }

        private void register_Click(object sender, RoutedEventArgs e)
        {
            // ignore if tapped after transition has started
            if (_screenHistory.Peek() != SplashScreen) { return; }

            // Slide reads the current top before the push, so the exiting panel is SplashScreen.
            Slide(_screenHistory.Peek(), CourseScreen);

            _screenHistory.Push(CourseScreen);

            // The course list is rebuilt each time the picker opens.
            courses.ItemsSource = DuoApp.GetSupportedDirectionList(
                courseStyle: Utils.GetStyle("IntroCourseName"),
                categoryStyle: Utils.GetStyle("IntroCourseCategory")
            );
        }

        private void login_Click(object sender, RoutedEventArgs e)
        {
            // ignore if tapped after transition has started
            if (_screenHistory.Peek() != SplashScreen) { return; }

            Slide(_screenHistory.Peek(), LoginScreen);
            _screenHistory.Push(LoginScreen);
        }

        private void logo_Loaded(object sender, RoutedEventArgs e)
        {
            GraphicsUtils.PopulateViewbox(sender, "logo");
        }

        private void forgot_Click(object sender, RoutedEventArgs e)
        {
            // ignore if tapped after transition has started
            if (_screenHistory.Peek() != LoginScreen) { return; }

            Slide(_screenHistory.Peek(), ForgotScreen);
            _screenHistory.Push(ForgotScreen);
        }

        /// <summary>
        /// Moves both panels over 250 ms. Going forward with a width of 400, the exit panel goes
        /// from 0 to -400 and the entering panel from 400 to 0; going back, the signs flip. The
        /// exit panel stays visible until its storyboard completes and only then collapses.
        /// </summary>
        private void Slide(Grid exit, Grid enter, bool forward = true)
        {
            var width = Window.Current.Bounds.Width;
            var storyboard = GraphicsUtils.AnimateDouble(
                (TranslateTransform)exit.RenderTransform, "X",
                0, forward ? -width : width, 250);

            storyboard.Completed += (_, __) => exit.Visibility = Visibility.Collapsed;

            enter.Visibility = Visibility.Visible;

            if (DuoApp.DeviceFamily != "Windows.Desktop")
            {
                // Off desktop, focus moves to blurTarget so that no text box in the panel being
                // left keeps focus.
                blurTarget.Focus(FocusState.Programmatic);
            }

            GraphicsUtils.AnimateDouble(
                (TranslateTransform)enter.RenderTransform, "X",
                forward ? width : -width, 0, 250);
        }

        async private void courses_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (_requestInProgress)
            {
                return;
            }
            _requestInProgress = true;

            var item = (CourseItem)e.ClickedItem;
            // Rows that are not a course must clear the busy flag before returning, or every later
            // tap would be blocked.
            if (item.From == null || item.To == null) { _requestInProgress = false; return; }

            blurTarget.Focus(FocusState.Programmatic);
            loadingIndicator.Visibility = Windows.UI.Xaml.Visibility.Visible;
            // The list ignores taps while registration runs. The finally block turns them back on.
            courses.IsHitTestVisible = false;

            try
            {
                // A failure of the registration call itself lands in the outer catch and shows the
                // timeout notice. A failure in tracking or navigation after a user exists shows
                // the register error instead.
                var user = await DuoApi.TrialRegister(item.From, item.To);

                try
                {
                    await DuoApp.Track("$create_alias", new Dictionary<string, object>
                    {
                        { "alias", user.Id }
                    });

                    // The user is stored only after the alias event has been awaited.
                    DuoApp.User = user;

                    await DuoApp.Track("welcome");
                    await Task.Delay(200);

                    // A user with no XP goal yet goes to CoachPage. Any other user goes straight
                    // to HomePage.
                    Frame.Navigate(DuoApp.User.XpGoal == null ? typeof(CoachPage) : typeof(HomePage));
                }
                catch
                {
                    Utils.Alert(Utils.GetString("registerErrorHeader"));
                }
            }
            catch
            {
                NetworkUtils.NotifyRequestTimeout().FireAndForget();
            }
            finally
            {
                _requestInProgress = false;
                loadingIndicator.Visibility = Visibility.Collapsed;
                courses.IsHitTestVisible = true;
            }
        }

        async private void loginOk_Click(object sender, RoutedEventArgs e)
        {
            if (_requestInProgress)
            {
                return;
            }
            _requestInProgress = true;

            blurTarget.Focus(FocusState.Programmatic);
            loadingIndicator.Visibility = Visibility.Visible;
            loginOk.IsEnabled = false;
            // Forces a layout pass so the disabled button is drawn before the request is awaited.
            loginOk.UpdateLayout();

            try
            {
                var user = await DuoApi.Login(loginUsername.Text, loginPassword.Password);
                DuoApp.Track("login").FireAndForget();
                DuoApp.Track(
                    "login old id",
                    new Dictionary<string, object> { { "login_method", "email" } }
                ).FireAndForget();
                DuoApp.User = user;
                Frame.Navigate(user.XpGoal == null ? typeof(CoachPage) : typeof(HomePage));
            }
            catch (HttpException ex)
            {
                // 401 means wrong credentials and 404 shows the forgotFail string. Any other
                // status, like any non-HTTP failure, shows the timeout notice.
                switch (ex.StatusCode)
                {
                    case HttpStatusCode.Unauthorized:
                        Utils.Alert(Utils.GetString("incorrectCredentials"));
                        break;
                    case HttpStatusCode.NotFound:
                        Utils.Alert(Utils.GetString("forgotFail"));
                        break;
                    default:
                        NetworkUtils.NotifyRequestTimeout().FireAndForget();
                        break;
                }
            }
            catch
            {
                NetworkUtils.NotifyRequestTimeout().FireAndForget();
            }
            finally
            {
                _requestInProgress = false;
                loadingIndicator.Visibility = Visibility.Collapsed;
                loginOk.IsEnabled = true;
            }
        }

        async private void forgotOk_Click(object sender, RoutedEventArgs e)
        {
            if (_requestInProgress)
            {
                return;
            }
            _requestInProgress = true;

            blurTarget.Focus(FocusState.Programmatic);
            loadingIndicator.Visibility = Visibility.Visible;
            forgotOk.IsEnabled = false;

            // Set to 1 if the reset request fails. The dialogs are shown after the finally block,
            // so the busy flag, loading indicator and button are already reset while a dialog is
            // open.
            int dialog_message = 0;
            try
            {
                var response = await DuoApi.ForgotPassword(forgotEmail.Text);
            }
            catch
            {
                dialog_message = 1;
            }
            finally
            {
                _requestInProgress = false;
                loadingIndicator.Visibility = Visibility.Collapsed;
                forgotOk.IsEnabled = true;
            }

            if (dialog_message == 1)
            {
                await new MessageDialog(Utils.GetString("forgotFail")).ShowAsync();
                return;
            }

            await new MessageDialog(
                Utils.GetString("forgotSuccess"),
                Utils.GetString("forgotSuccessHeader")
            ).ShowAsync();

            // back to login screen on success
            var exit = _screenHistory.Pop();
            Slide(exit, _screenHistory.Peek(), forward: false);
        }

        /// <summary>
        /// On Enter, focus moves to the next input box. When there is none, the login is submitted.
        /// </summary>
        private void loginInput_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != Windows.System.VirtualKey.Enter)
            {
                return;
            }

            var nextFocus = GraphicsUtils.FocusNextInputBox((FrameworkElement)sender);
            if (nextFocus) { return; }

            loginOk.Focus(FocusState.Programmatic);
            // Both arguments can be null because loginOk_Click does not read them.
            loginOk_Click(null, null);
        }

        private void input_TextChanged(object sender, TextChangedEventArgs e)
        {
            // GraphicsUtils turns the submit button on or off based on the field that changed.
            GraphicsUtils.EnableDisableSubmit((FrameworkElement)sender);
        }

        private void input_PasswordChanged(object sender, RoutedEventArgs e)
        {
            GraphicsUtils.EnableDisableSubmit((FrameworkElement)sender);
        }

        private void cloud_Loaded(object sender, RoutedEventArgs e)
        {
            // Each cloud scrolls from the right edge to one window width past the left edge and
            // repeats. Tag holds a percentage of the period to seek to, so Tag "25" gives 20 × 25
            // × 0.01 = 5 s and the cloud starts a quarter of the way across. This keeps clouds
            // from moving in lockstep.
            GraphicsUtils.PopulateViewbox(sender, "cloud");

            var cloud = (Viewbox)sender;
            var width = Window.Current.Bounds.Width;
            var storyboard = GraphicsUtils.AnimateDouble(
                cloud.RenderTransform, "X", width, -width, CloudDurationSeconds * 1000,
                repeat: true
            );
            storyboard.Seek(TimeSpan.FromSeconds(
                (float)CloudDurationSeconds * Convert.ToSingle(cloud.Tag) * .01
            ));
            storyboard.RepeatBehavior = RepeatBehavior.Forever;
        }

        private void apiCloud_Tapped(object sender, TappedRoutedEventArgs e)
        {
        }

        private void screenshotCloud_Tapped(object sender, TappedRoutedEventArgs e)
        {
        }
    }
}
