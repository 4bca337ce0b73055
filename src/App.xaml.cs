using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Navigation;
using Taldeno.Common;
using Taldeno.Models;
using Taldeno.Pages;
using Taldeno.Util;
using HttpException = Taldeno.Util.HttpException;
using Windows.Networking.BackgroundTransfer;
using Newtonsoft.Json;
using Windows.UI.Xaml.Markup;
using Taldeno.Extensions;
using Taldeno.Taldeno_WindowsPhone_XamlTypeInfo;

// The Blank Application template is documented at http://go.microsoft.com/fwlink/?LinkId=234227

namespace Taldeno
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public sealed partial class App : IXamlMetadataProvider
    {
        private XamlTypeInfoProvider _provider;

        private TransitionCollection transitions;
		
		/// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            InitializeComponent();
            DuoApi.ApiHost = Environment.GetEnvironmentVariable("TALDENO_API_HOST") ?? DuoApi.ApiHost;
            Suspending += OnSuspending;
            try
            {
                TaskScheduler.UnobservedTaskException += (sender, e) =>
                {
                    // Unobserved task exceptions are marked observed so they do not escalate.
                    // Registration failures are ignored.
                    e.SetObserved();
                };
            }
            catch { }
        }

        /// <summary>
        /// Invoked when the application is launched normally by the end user.  Other entry points
        /// will be used such as when the application is launched to open a specific file.
        /// </summary>
        /// <param name="e">Details about the launch request and process.</param>
        protected override async void OnLaunched(LaunchActivatedEventArgs e)
        {
            // The device UI language is recorded once, on the first launch, and later launches
            // keep that value.
            if (string.IsNullOrEmpty(DuoApp.Settings.FirstLaunchDeviceUiLanguage))
            {
                DuoApp.Settings.FirstLaunchDeviceUiLanguage = Util.Utils.GetAppUiLanguage();
            }

            Frame rootFrame = Window.Current.Content as Frame;

            StatusBar.GetForCurrentView().HideAsync();
            // A user id of zero or less is treated as "not signed in".
            long userId = Util.NetworkUtils.GetLoggedInUserId();

            // Do not repeat app initialization when the Window already has content,
            // just ensure that the window is active
            if (rootFrame == null)
            {
                // Create a Frame to act as the navigation context and navigate to the first page
                rootFrame = new Frame();
                rootFrame.NavigationFailed += OnNavigationFailed;

                //Associate the frame with a SuspensionManager key                                
                SuspensionManager.RegisterFrame(rootFrame, "appFrame");

                // Only one page is kept in the frame's page cache.
                rootFrame.CacheSize = 1;

                // Restore the saved session state only when appropriate
                if (e.PreviousExecutionState == ApplicationExecutionState.Terminated)
                {
                    try
                    {
                        // Restore the saved session state only when appropriate
                        if (DuoApp.User == null && userId > 0)
                        {
                            DuoApp.User = await DuoApi.GetUser(userId);
                        }

                        // Any failure here, from the user request or the restore, is swallowed and
                        // startup continues as a fresh launch.
                        await SuspensionManager.RestoreAsync();
                    }
                    catch
                    {
                        // Something went wrong restoring state.
                        // Assume there is no state and continue
                    }
                }

                // Place the frame in the current Window
                Window.Current.Content = rootFrame;

            }

            // Empty launch arguments give a null dictionary, and every later use checks for null
            // first. Non-empty arguments must be a JSON object.
            Dictionary<string, object> args = e.Arguments.Length > 0 ? JsonConvert.DeserializeObject<Dictionary<string, Object>>(e.Arguments) : null;
            if (rootFrame.Content == null)
            {
                // Removes the turnstile navigation for startup.
                if (rootFrame.ContentTransitions != null)
                {
                    // The frame's existing transitions are copied before being cleared, so the
                    // first page appears without the turnstile animation.
                    this.transitions = new TransitionCollection();
                    foreach (var c in rootFrame.ContentTransitions)
                    {
                        this.transitions.Add(c);
                    }
                }

                rootFrame.ContentTransitions = null;
                // The copied transitions are kept in this.transitions for
                // RootFrame_FirstNavigated, which is attached only on this first-content path.
                rootFrame.Navigated += this.RootFrame_FirstNavigated;

                if (userId > 0)
                {
                    try
                    {
                        User user = await DuoApi.GetUser(userId);
                        DuoApp.User = user;

                        if (args != null && args.ContainsKey("startCourse"))
                        {
                            var startCourse = (string)args["startCourse"];
                            // startCourse is expected as "<learning>_<from>" using the
                            // LanguageAbbrevs codes, e.g. "xx_yy" means learning xx from yy. A
                            // switch happens only when it differs from the user's current course,
                            // so launching into the same course costs no extra request.
                            if (startCourse != Utils.LanguageAbbrevs[DuoApp.User.LearningLanguage] + "_" + Utils.LanguageAbbrevs[DuoApp.User.FromLanguage])
                            {
                                // After the split, langs[0] is the learning language and langs[1]
                                // is the from language, and both are mapped back through
                                // LanguageIds.
                                var langs = startCourse.Split('_');
                                DuoApp.User = await DuoApi.SwitchLanguage(Utils.LanguageIds[langs[0]], Utils.LanguageIds[langs[1]]);
                            }
                        }

                        // The course is checked after any startCourse switch, so it is the
                        // switched course that decides the page.
                        if (!DuoApp.IsSupportedCourse(DuoApp.User.LearningLanguage, DuoApp.User.FromLanguage))
                        {
                            rootFrame.Navigate(typeof(UnsupportedCoursePage), e.Arguments);
                        }
                        else
                        {
                            // A user without an XP goal is sent to CoachPage to pick one.
                            // Otherwise they go to HomePage. The launch arguments are passed on in
                            // both cases.
                            rootFrame.Navigate(user.XpGoal != null ? typeof(HomePage) : typeof(CoachPage), e.Arguments);
                        }
                    }
                    catch (HttpException ex)
                    {
                        // NotFound for the stored user id means the login is no longer usable, so
                        // the app logs out and shows the login page.
                        if (ex.StatusCode == Windows.Web.Http.HttpStatusCode.NotFound)
                        {
                            // re-authenticate
                            await DuoApp.Logout();
                            if (!rootFrame.Navigate(typeof(LoginPage), e.Arguments))
                            {
                                throw new Exception("Failed to create initial page");
                            }
                        }
                        else
                        {
                            // Gone is passed as "KILL_SWITCH" so DisconnectedPage can tell it
                            // apart from other HTTP failures, which pass an empty string.
                            rootFrame.Navigate(typeof(DisconnectedPage), ex.StatusCode == Windows.Web.Http.HttpStatusCode.Gone ? "KILL_SWITCH" : "");
                        }
                    }
                    catch
                    {
                        // Non-HTTP failures open DisconnectedPage with no parameter.
                        rootFrame.Navigate(typeof(DisconnectedPage));
                    }
                }
                else
                {
                    if (!rootFrame.Navigate(typeof(LoginPage), e.Arguments))
                    {
                        throw new Exception("Failed to create initial page");
                    }
                }
            }
            else
            {
                if (args != null && userId > 0)
                {
                    try
                    {
                        if (args.ContainsKey("startCourse"))
                        {
                            // HomePage.CurrentInstance is used below, so HomePage has to be the
                            // current page before the switch is requested.
                            if (rootFrame.CurrentSourcePageType != typeof(HomePage))
                            {
                                rootFrame.Navigate(typeof(HomePage));
                            }

                            var startCourse = (string)args["startCourse"];
                            // When the app is already running, the switch is handed to the live
                            // HomePage instead of replacing DuoApp.User here. It is skipped while
                            // no user is loaded yet.
                            if (DuoApp.User != null && startCourse != Utils.LanguageAbbrevs[DuoApp.User.LearningLanguage] + "_" + Utils.LanguageAbbrevs[DuoApp.User.FromLanguage])
                            {
                                var langs = startCourse.Split('_');
                                HomePage.CurrentInstance.SwitchLanguage(Utils.LanguageIds[langs[0]], Utils.LanguageIds[langs[1]], true).FireAndForget();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Ensure the current window is active
            Window.Current.Activate();
        }

        /// <summary>
        /// Puts back the content transitions once the first page is shown, and stops listening.
        /// </summary>
        private void RootFrame_FirstNavigated(object sender, NavigationEventArgs e)
        {
            var rootFrame = sender as Frame;
            rootFrame.ContentTransitions = this.transitions ?? new TransitionCollection() { new NavigationThemeTransition() };
            rootFrame.Navigated -= this.RootFrame_FirstNavigated;
        }

        /// <summary>
        /// Invoked when Navigation to a certain page fails
        /// </summary>
        /// <param name="sender">The Frame which failed navigation</param>
        /// <param name="e">Details about the navigation failure</param>
        void OnNavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            throw new Exception("Failed to load Page " + e.SourcePageType.FullName);
        }

        /// <summary>
        /// Invoked when application execution is being suspended.  Application state is saved
        /// without knowing whether the application will be terminated or resumed with the contents
        /// of memory still intact.
        /// </summary>
        /// <param name="sender">The source of the suspend request.</param>
        /// <param name="e">Details about the suspend request.</param>
        private async void OnSuspending(object sender, SuspendingEventArgs e)
        {
            // The deferral keeps suspension open until SaveAsync finishes. Complete must run only
            // after the await.
            SuspendingDeferral deferral = e.SuspendingOperation.GetDeferral();
            await SuspensionManager.SaveAsync();
            deferral.Complete();
        }

        #region Auto-generated method stub
        /// <summary>
        /// GetXamlType(String)
        /// </summary>
        public Windows.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            // The type-info provider is created on first lookup and shared by both GetXamlType
            // overloads.
            if (_provider == null)
            {
                _provider = new Taldeno_WindowsPhone_XamlTypeInfo.XamlTypeInfoProvider();
            }
            return _provider.GetXamlTypeByName(fullName);
        }

        /// <summary>
        /// GetXamlType(Type)
        /// </summary>
        public Windows.UI.Xaml.Markup.IXamlType GetXamlType(Type type)
        {
            if (_provider == null)
            {
                _provider = new Taldeno_WindowsPhone_XamlTypeInfo.XamlTypeInfoProvider();
            }
            return _provider.GetXamlTypeByType(type);
        }

        /// <summary>
        /// GetXmlnsDefinitions()
        /// </summary>
        public Windows.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            // No xmlns definitions are supplied.
            return new XmlnsDefinition[0];
        }
        #endregion //Auto-generated method stub
    }
}
