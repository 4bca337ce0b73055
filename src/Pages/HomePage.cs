/*
 * Shows the signed-in user's courses as pivot tabs and draws the selected course's skill tree,
 * with an app bar for practice, pinning, settings, feedback and logout. Navigation may first
 * redirect to the trial wall or unsupported-course page, and may wait for a pending login task
 * before DrawPivot builds one tab per eligible course plus an add-course tab. When a tab for
 * another language loads, the server is asked to switch course, then GetTreeItems builds rows on
 * the dispatcher idle queue into _treeItemsSource. The tab's ProgressRing and ListView read that
 * field, so it also acts as the loading flag: null means loading. The static TreeCache keeps the
 * last built tree and is reused as-is whenever it is set.
 */
using Taldeno.Common;
using Taldeno.Controls;
using Taldeno.Extensions;
using Taldeno.Models;
using Taldeno.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel.Email;
using Windows.ApplicationModel.Store;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Notifications;
using Windows.UI.Popups;
using Windows.UI.StartScreen;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

namespace Taldeno.Pages
{
    public sealed partial class HomePage : BasePage
    {
        /// <summary>
        /// Static, so it outlives page instances. GetTreeItems writes it and PivotItemLoaded
        /// prefers it over rebuilding, so once set the same rows are shown until other code sets it
        /// back to null.
        /// </summary>
        public static ObservableCollection<object> TreeCache;
        /// <summary>
        /// Static, so the launch count, reminder scheduling, rating prompt and config fetch below
        /// run once per process rather than on every navigation to this page.
        /// </summary>
        private static bool _launchRecorded;

        /// <summary>
        /// Registers the NavigationHelper state handlers and publishes this instance through the
        /// static CurrentInstance, so code outside the page can reach the live page.
        /// </summary>
        public HomePage()
        {
            InitializeComponent();
            navigationHelper = new NavigationHelper(this);
            navigationHelper.LoadState += NavigationHelper_LoadState;
            navigationHelper.SaveState += NavigationHelper_SaveState;
            CurrentInstance = this;
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Makes this page the root of the frame, so Back cannot return to pages shown before
            // it.
            Frame.ClearBackStack();
            GraphicsUtils.SetChromeColors("DuoWhite", true);

            // If the user is trial, show trial wall
            if (DuoApp.User.IsTrialUser && DuoApp.Settings.ShowTrialWall)
            {
                //Hack to avoid hanging the app with this async trial wall page presentation.
                Dispatcher.RunIdleAsync((c) =>
                {
                    Frame.Navigate(typeof(TrialWallPage));
                }).FireAndForget();
                // Returning here skips drawing the pivot, the launch bookkeeping and tracking
                // while the trial wall is shown.
                return;
            }
            
            // Checked only after the trial-wall case, and redirects the same way.
            if (!DuoApp.IsSupportedCourse(DuoApp.User.LearningLanguage, DuoApp.User.FromLanguage))
            {
                //Hack to avoid hanging the app with this unsupported page presentation.
                Dispatcher.RunIdleAsync((c) =>
                {
                    Frame.Navigate(typeof(UnsupportedCoursePage));
                }).FireAndForget();
                return;
            }

            //Change indeterminate color.
            Utils.SetResource("ProgressBarIndeterminateForegroundThemeBrush", GraphicsUtils.GetThemeBrush("DuoBlack"));
            //If in the process of login, wait for it to be finished.
            if (DuoApp.UserTask != null)
            {
                if (!DuoApp.UserTask.IsCompleted)
                {
                    loadingIndicator.Visibility = Visibility.Visible;
                    Dispatcher.RunIdleAsync(async (c) =>
                    {
                        try
                        {
                            DuoApp.User = await DuoApp.UserTask;
                            DrawPivot();
                        }
                        catch {}
                        DuoApp.UserTask = null;
                        loadingIndicator.Visibility = Visibility.Collapsed;
                    }).FireAndForget();
                } else
                {
                    // The task is already finished, so awaiting it returns at once or rethrows its
                    // failure. On failure DuoApp.User keeps its previous value.
                    try
                    {
                        DuoApp.User = await DuoApp.UserTask;
                    }
                    catch {}
                    DuoApp.UserTask = null;
                }
            }

            DrawPivot();

            // Runs only on the first navigation in the process, because _launchRecorded is set
            // straight after the count is increased.
            if (!_launchRecorded)
            {
                DuoApp.Settings.LaunchCount += 1;
                _launchRecorded = true;
                if (DuoApp.Settings.RemindersOn) NotificationUtils.ScheduleReminders();

                // On 7 launches, prompt for ratings.
                if (DuoApp.Settings.LaunchCount == 7)
                {
                    // The check is an equality test, so the prompt appears only on exactly the
                    // seventh launch and never after. The command ids, not the localized labels,
                    // identify the choice, and a null result is treated as a refusal.
                    var ratingMessage = new MessageDialog(Utils.GetString("rateMessage"), Utils.GetString("rateTitle"));
                    ratingMessage.Commands.Add(new UICommand(Utils.GetString("rateYes"), null, "YES"));
                    ratingMessage.Commands.Add(new UICommand(Utils.GetString("rateNo"), null, "NO"));
                    var result = await ratingMessage.ShowAsync();
                    if (result != null && result.Id as string == "YES")
                    {
                        // Use reviewapp request param instead of guid in URI scheme (see docs)
                        await Launcher.LaunchUriAsync(new Uri("ms-windows-store:reviewapp?appid=" + CurrentApp.AppId));
                    }
                }
                // The config fetch is queued for idle time so it does not hold up the page. Any
                // failure is ignored and leaves the previous SavedVersionInfo in place.
                Dispatcher.RunIdleAsync(async c => {
                    try
                    {
                        DuoApp.Settings.SavedVersionInfo = await DuoApi.GetConfig();
                    }
                    catch
                    {
                        // Nop
                    }
                }).FireAndForget();
            }
            // Reached on every navigation that is not redirected, unlike the launch block above.
            DuoApp.Track("show home").FireAndForget();
        }

        /// <summary>
        /// Builds the tabs in a fixed order: the current course first, then other courses, then
        /// AddTab last. TileId joins the mapped names of the learning and base languages with an
        /// underscore. For example, if LanguageAbbrevs maps "es" to "Spanish" and "en" to
        /// "English", the id is "Spanish_English".
        /// </summary>
        private void DrawPivot()
        {
            var items = new ObservableCollection<object>();
            
            items.Add(new TreeTab
            {
                Header = Utils.GetString("language_course_name", new Dictionary<string, object>{{"language_name", Utils.LanguageAbbrevs[DuoApp.User.LearningLanguage]}}),
                // This is slightly redundant, in case LanguageAbbreviation is something we don't know about e.g. from a tile.
                LanguageAbbreviation = DuoApp.CurrentCourse.LearningLanguage,
                TileId = Utils.LanguageAbbrevs[DuoApp.CurrentCourse.LearningLanguage] + "_" + Utils.LanguageAbbrevs[DuoApp.User.FromLanguage]
            });
            
            // A course gets a tab only if it shares the user's base language, is not the current
            // learning language (already the first tab), and is a supported pair.
            foreach (var course in DuoApp.User.Courses)
            {
                if (course.FromLanguage == DuoApp.User.FromLanguage &&
                    course.LearningLanguage != DuoApp.User.LearningLanguage &&
                    DuoApp.IsSupportedCourse(course.LearningLanguage, DuoApp.User.FromLanguage))
                {
                    items.Add(new TreeTab
                    {
                        Header = Utils.GetString("language_course_name", new Dictionary<string, object>{{"language_name", Utils.LanguageAbbrevs[course.LearningLanguage]}}),
                        LanguageAbbreviation = course.LearningLanguage,
                        TileId = Utils.LanguageAbbrevs[course.LearningLanguage] + "_" + Utils.LanguageAbbrevs[DuoApp.User.FromLanguage]
                    });
                }
            }
            items.Add(new AddTab());
            
            // Replacing ItemsSource discards the old tabs. The pin button's visibility is then
            // decided by the total course count, not by how many tabs passed the filter.
            homePivot.ItemsSource = items;
            
            if (DuoApp.User.Courses.Count > 1)
            {
                pin.Visibility = Visibility.Visible;
            } else {
                pin.Visibility = Visibility.Collapsed;
            }
        }


        //Get items in tree.
        private ObservableCollection<object> GetTreeItems()
        {
            // Row order is an optional welcome row, then for each skill group an optional shortcut
            // row followed by its skill row, and a trophy row last if the course is conquered. The
            // result is also stored in TreeCache.
            var treeItems = new ObservableCollection<object>();

            // If this is the first time the user is viewing this tree, add a welcome message
            if (DuoApp.CurrentCourse.FirstTime)
            {
                treeItems.Add(new WelcomeRow());
            }

            //Foreach sublist of skills, add a row.
            var skillNumbers = 0;
            // skillNumbers counts only groups that produce at least one node, starting at 1, so
            // shortcut positions refer to visible rows. For example, if the first group holds only
            // bonus skills, the second group becomes row 1.
            foreach (var skillList in DuoApp.CurrentCourse.Skills)
            {
                //Go through skills and change them to nodes.
                var skillNodes = new List<SkillNode>();
                foreach (var skill in skillList)
                {
                    // Bonus skills never appear in the tree.
                    if (skill.Bonus) continue;

                    FrameworkElement progress;
                    // A finished skill shows strength bars: Strength is scaled to 0–4 and rounded
                    // with Math.Round's default to-even rule, so 0.6 gives round(2.4)=2 and 0.625
                    // gives round(2.5)=2. An unfinished skill shows a count such as "3/5" instead.
                    if (skill.FinishedLessons == skill.Lessons)
                    {
                        progress = new StrengthBar
                        {
                            Bars = Convert.ToInt32(Math.Round(4 * skill.Strength))
                        };
                    } else
                    {
                        progress = new TextBlock
                        {
                            Text = skill.FinishedLessons + "/" + skill.Lessons,
                            Style = Utils.GetStyle("TreeSkillNameLocked")
                        };
                    }

                    // Accessible decides both the name style and Locked.
                    skillNodes.Add(new SkillNode
                    {
                        Name = skill.ShortName.ToDesignCase(),
                        NameStyle = Utils.GetStyle(skill.Accessible ? "TreeSkillName" : "TreeSkillNameLocked"),
                        IconFilename = skill.IconName,
                        BackgroundColor = skill.Color,
                        Skill = skill,
                        Locked = !skill.Accessible,

                        Progress = progress
                    });
                }

                //Add a new row with a SkillRow object in it.
                if (skillNodes.Count == 0)
                {
                    // An all-bonus group is skipped before skillNumbers is increased, so it takes
                    // no row number.
                    continue;
                }

                // Add a shortcut row above this row if one is defined
                skillNumbers++;
                // Shortcuts holds row numbers. If any node in the row is unlocked, the shortcut
                // counts as passed: it is disabled and given Index -1. Otherwise Index is the
                // row's position in the Shortcuts array, so with Shortcuts {3, 6}, row 6 gives
                // index 1.
                if (DuoApp.CurrentCourse.Shortcuts.Contains(skillNumbers))
                {

                    // If first skill is locked, shortcut is not passed
                    var completed = skillNodes.Any(n => !n.Locked);
                    treeItems.Add(new ShortcutRow
                    {
                        Content = Utils.GetString(completed ? "shortcutPassed" : "shortcutOpen"),
                        Enabled = !completed,
                        Index = completed ? -1 : Array.IndexOf(DuoApp.CurrentCourse.Shortcuts, skillNumbers)
                    });
                }

                treeItems.Add(new SkillRow
                {
                    Skills = skillNodes
                });

            }

            // The trophy row always comes after every skill row.
            if (DuoApp.CurrentCourse.Conquered)
            {
                treeItems.Add(new TrophyRow());
            }

            TreeCache = treeItems;

            return treeItems;
        }

        /// <summary>
        /// Clears _treeItemsSource and hides practice first, so the newly shown tab starts in its
        /// loading state. The add-course tab hides the pin button and stops here.
        /// </summary>
        private async void homePivot_PivotItemLoaded(Pivot sender, PivotItemEventArgs args)
        {
            _treeItemsSource = null;
            practice.Visibility = Visibility.Collapsed;
            var tab = args.Item.DataContext;
            if (!(tab is TreeTab))
            {
                pin.Visibility = Visibility.Collapsed;
                return;
            }


            var treeTab = (TreeTab) tab;
            _currentTab = treeTab;
            // Only a tab whose language differs from the current course triggers a server switch.
            // The pivot stops taking input during the call, and finally turns it back on on every
            // path, including the early returns.
            if (_currentTab.LanguageAbbreviation != DuoApp.CurrentCourse.LearningLanguage)
            {
                try
                {
                    //Wait a bit while the animation finishes on the client side or the servers choke.
                    await Task.Delay(1000);
                    homePivot.IsHitTestVisible = false;

                    // _currentTab is overwritten whenever another tab loads, so a swipe during the
                    // delay turns this into a stale request, which is dropped.
                    if (_currentTab.LanguageAbbreviation != treeTab.LanguageAbbreviation)
                    {
                        return;
                    }

                    // This request switches the language server side.
                    var user = await DuoApi.SwitchLanguage(treeTab.LanguageAbbreviation, DuoApp.User.FromLanguage);

                    // The same check after the server call keeps a late response from replacing
                    // DuoApp.User after the user has moved to another tab.
                    if (_currentTab.LanguageAbbreviation != treeTab.LanguageAbbreviation)
                    {
                        return;
                    }

                    DuoApp.User = user;
                }
                catch
                {
                    NetworkUtils.NotifyRequestTimeout().FireAndForget();
                    return;
                }
                finally
                {
                    homePivot.IsHitTestVisible = true;
                }
            }
            
            // Reached both after a successful switch and when the tab already matches the current
            // course. RefreshAppBar needs _currentTab set above.
            RefreshAppBar();
            pin.Visibility = Visibility.Visible;
            
            // Update tree stuff.
            // ReSharper disable once PossibleNullReferenceException
            Dispatcher.RunIdleAsync(
                c =>
                {
                    // Uses TreeCache when present, otherwise builds the rows. If the item's ring
                    // or list is not found, the resulting NullReferenceException is ignored, and
                    // their own Loaded handlers apply the state later.
                    _treeItemsSource = TreeCache ?? GetTreeItems();
                    try
                    {
                        UpdateProgressRingVisibility(args.Item.FindElement<ProgressRing>());
                        treeListView_Loaded(args.Item.FindElement<ListView>(), null);
                    }
                    catch (NullReferenceException)
                    {
                        
                    }
                }).FireAndForget();
            
            // Practice is shown if any skill in any group has every lesson finished, bonus skills
            // included. The break leaves only the inner loop, so the outer loop keeps going, but
            // the result is the same.
            foreach (var i in DuoApp.CurrentCourse.Skills)
            {
                foreach (var skill in i)
                {
                    if (skill.FinishedLessons == skill.Lessons)
                    {
                        practice.Visibility = Visibility.Visible;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Puts a course tab back into its loading state (list hidden, ring spinning), so a
        /// revisited tab shows the ring until the idle work in PivotItemLoaded fills the list.
        /// </summary>
        private void homePivot_PivotItemUnloaded(Pivot sender, PivotItemEventArgs args)
        {
            var item = args.Item.DataContext;
            if (!(item is TreeTab))
            {
                return;
            }

            var listView = (ListView) args.Item.FindElement<ListView>();
            var progressRing = (ProgressRing) args.Item.FindElement<ProgressRing>();

            listView.Visibility = Visibility.Collapsed;
            progressRing.IsActive = true;
            progressRing.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The 500 ms delay gives the idle-queue work time to set _treeItemsSource. If it is still
        /// null, the ring keeps spinning.
        /// </summary>
        private async void treeProgressRing_Loaded(object sender, RoutedEventArgs e)
        {
            await Task.Delay(500);
            UpdateProgressRingVisibility(sender);
        }

        /// <summary>
        /// The ring is visible and active exactly while _treeItemsSource is null, which is the
        /// reverse of treeListView_Loaded.
        /// </summary>
        private void UpdateProgressRingVisibility(object sender)
        {
            var ring = (ProgressRing) sender;
            ring.Visibility = _treeItemsSource == null ? Visibility.Visible : Visibility.Collapsed;
            ring.IsActive = _treeItemsSource == null;
        }

        /// <summary>
        /// Binds whatever rows are current. A null source leaves the list collapsed.
        /// </summary>
        private void treeListView_Loaded(object sender, RoutedEventArgs e)
        {
            var treeListView = (ListView) sender;
            treeListView.ItemsSource = _treeItemsSource;
            treeListView.Visibility = _treeItemsSource == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Fills the add-course list with supported course directions, styled with separate name
        /// and category styles.
        /// </summary>
        private void addCourse_Loaded(object sender, RoutedEventArgs e)
        {
            var list = (ListView) sender;
            list.ItemsSource = DuoApp.GetSupportedDirectionList(Utils.GetStyle("AddCourseName"), Utils.GetStyle("AddCourseCategory"));
        }

        /// <summary>
        /// Items that lack either language are ignored. Otherwise the switch goes through
        /// SwitchLanguage with the add-course list disabled.
        /// </summary>
        private async void courses_ItemClick(object sender, ItemClickEventArgs e)
        {
            var item = (LoginPage.CourseItem) e.ClickedItem;
            if (item.From == null || item.To == null) return;
            await SwitchLanguage(item.To, item.From);
        }

        /// <summary>
        /// Trial users see create-profile instead of progress sharing, and the logout button reads
        /// as discard.
        /// </summary>
        private void RefreshAppBar()
        {
            practice.Label = Utils.GetString("homePractice/label");
            UpdatePinButton(_currentTab.TileId);
            settings.Label = Utils.GetString("homeSettings/label");
            feedback.Label = Utils.GetString("homeFeedback/label");
            progressSharing.Visibility = DuoApp.User.IsTrialUser ? Visibility.Collapsed : Visibility.Visible;
            createProfile.Visibility = DuoApp.User.IsTrialUser ? Visibility.Visible : Visibility.Collapsed;
            logout.Label = Utils.GetString(DuoApp.User.IsTrialUser ? "homeDiscard/label" : "homeLogout/label");
        }

        /// <summary>
        /// The whole Skill is serialized to JSON as SkillPage's navigation parameter. Clicking a
        /// locked skill does nothing.
        /// </summary>
        private void node_Click(object sender, ItemClickEventArgs e)
        {
            //Get associated skill.
            var item = (SkillNode)e.ClickedItem;
            var skill = item.Skill;

            if (skill.Accessible)
            {
                Frame.Navigate(typeof(SkillPage), JsonConvert.SerializeObject(skill));
            }
        }

        /// <summary>
        /// The index sent to the session comes from the clicked button's Tag, alongside the current
        /// course language.
        /// </summary>
        private void shortcut_Click(object sender, RoutedEventArgs e)
        {
            Frame.Navigate(typeof (SessionPage), JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                {"type", "shortcutParameterType"},
                {"index", ((Button)sender).Tag},
                {"language", DuoApp.CurrentCourse.LearningLanguage}
            }));
        }

        /// <summary>
        /// Each skill icon's Viewbox carries its icon name in Tag.
        /// </summary>
        private void skillViewbox_Loaded(object sender, RoutedEventArgs e)
        {
            GraphicsUtils.PopulateViewbox(sender, (string) ((Viewbox) sender).Tag);
        }

        private void welcomeDuo_Loaded(object sender, RoutedEventArgs e)
        {
            GraphicsUtils.PopulateViewbox(sender, "duo");
        }

        private void trophy_Loaded(object sender, RoutedEventArgs e)
        {
            // Uses a separate trophy graphic for each learning language.
            GraphicsUtils.PopulateViewbox(sender, "trophy-" + DuoApp.CurrentCourse.LearningLanguage);
        }

        /// <summary>
        /// Data context of a course tab. PivotItemLoaded tells course tabs from the add tab by this
        /// type.
        /// </summary>
        public class TreeTab
        {
            public string Header { get; set; }
            public string LanguageAbbreviation { get; set; }
            public string TileId { get; set; }
        }

        public class AddTab
        {
            public AddTab()
            {
                Header = Utils.GetString("homeAddCourse/text");
            }
            public string Header { get; set; }
        }

        /// <summary>
        /// Carries no data; its type alone marks the row's kind.
        /// </summary>
        public class WelcomeRow
        {
        }

        public class SkillRow
        {
            public List<SkillNode> Skills { get; set; }
        }


        public class SkillNode
        {
            public string Name { get; set; }
            public string IconFilename { get; set; }
            public SolidColorBrush BackgroundColor { get; set; }
            public Skill Skill { get; set; }
            public bool Locked { get; set; }
            public Style NameStyle { get; set; }
            public FrameworkElement Progress { get; set; }
        }

        /// <summary>
        /// Index is -1 when the shortcut is already passed. Otherwise it is the position in the
        /// course's Shortcuts array.
        /// </summary>
        public class ShortcutRow
        {
            public string Content { get; set; }
            public bool Enabled { get; set; }
            public int Index { get; set; }
        }

        public class TrophyRow
        {
        }

        /// <summary>
        /// Starts a practice session that is not tied to any skill.
        /// </summary>
        private void practice_Click(object sender, RoutedEventArgs e)
        {
            Frame.Navigate(typeof (SessionPage),
                JsonConvert.SerializeObject(new Dictionary<string, object>
                {
                    {"type", "globalPracticeParameterType"}
                }));
        }

        /// <summary>
        /// Toggles the Start tile for the current tab: it deletes the tile if one exists, or
        /// creates one whose arguments are {"startCourse": tileId}. The button is then refreshed
        /// from whether the tile actually exists, so a cancelled request leaves the button correct.
        /// </summary>
        private async void pin_Click(object sender, RoutedEventArgs e)
        {
            var tileId = _currentTab.TileId;
            if (SecondaryTile.Exists(tileId))
            {
                await new SecondaryTile(tileId).RequestDeleteAsync();
            }
            else
            {
                var tile = new SecondaryTile();
                tile.TileId = tileId;
                tile.DisplayName = Utils.GetString("language_course_name", new Dictionary<string, object>{{"language_name", Utils.LanguageAbbrevs[_currentTab.LanguageAbbreviation]}});
                tile.Arguments = NetworkUtils.ToJson(new Dictionary<string, object>{{"startCourse", tileId}});
                tile.VisualElements.ShowNameOnSquare150x150Logo = true;
                tile.VisualElements.Square150x150Logo = new Uri("ms-appx:///Assets/360x360.scale-240.png");
                await tile.RequestCreateAsync();
            }
            UpdatePinButton(tileId);
        }

        /// <summary>
        /// With fromTile set, the add-course list is left alone, since that path does not come from
        /// it. After the server switch and a 400 ms pause, the tabs and app bar are rebuilt from
        /// the new user. On failure the list is enabled again and a timeout notice is shown.
        /// finally always hides the indicator and turns the pivot's input back on.
        /// </summary>
        public async Task SwitchLanguage(string to, string from, bool fromTile = false)
        {
            //Show progress thing.
            loadingIndicator.Visibility = Visibility.Visible;
            homePivot.IsHitTestVisible = false;
            ListView courseListView = null;
            if (!fromTile)
            {
                courseListView = (ListView)homePivot.FindTag("addCourse");
                courseListView.IsEnabled = false;
            }

            try
            {
                // Make request.
                var user = await DuoApi.SwitchLanguage(to, from);

                DuoApp.User = user;

                //Wait a bit; the server doesn't switch instantaneously.
                await Task.Delay(400);

                DrawPivot();
                RefreshAppBar();
            }
            catch
            {
                if (!fromTile)
                {
                    courseListView.IsEnabled = true;
                }
                NetworkUtils.NotifyRequestTimeout().FireAndForget();
            } finally
            {
                loadingIndicator.Visibility = Visibility.Collapsed;
                homePivot.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Label and icon reflect whether a tile with this id exists right now.
        /// </summary>
        private void UpdatePinButton(string tileId)
        {
            if (SecondaryTile.Exists(tileId))
            {

                pin.Label = Utils.GetString("unpinFromStart");
                pin.Icon = new SymbolIcon(Windows.UI.Xaml.Controls.Symbol.UnPin);
            }
            else
            {
                pin.Label = Utils.GetString("pinToStart");
                pin.Icon = new SymbolIcon(Windows.UI.Xaml.Controls.Symbol.Pin);
            }
            pin.UpdateLayout();
        }

        private void settings_Click(object sender, RoutedEventArgs e)
        {
            Frame.Navigate(typeof(SettingsPage));
        }

        private void debugSettings_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The body is a bracketed prompt, a separator line, then the metadata as "key: value"
        /// lines sorted alphabetically. Aggregate without a seed needs at least one metadata entry.
        /// </summary>
        private async void feedback_Click(object sender, RoutedEventArgs e)
        {
            var feedback = "[" + Utils.GetString("feedbackEmailBody") + "]\n\n-------------------\n" +
                           LoggingUtils.GetMetadata().Select(kvp => kvp.Key + ": " + kvp.Value).OrderBy(k => k).Aggregate((i, j) => i + "\n" + j);
            var message = new EmailMessage();
            message.Subject = Utils.GetString("feedbackEmailSubject");
            message.Body = feedback;
            message.To.Add(new EmailRecipient() { Address = "windows@feedback.example" });

            await EmailManager.ShowComposeNewEmailAsync(message);
        }

        private void progressSharing_Click(object sender, RoutedEventArgs e)
        {
            Frame.Navigate(typeof(SchoolsPage));
        }

        private void createProfile_Click(object sender, RoutedEventArgs e)
        {
            Frame.Navigate(typeof(CreateProfilePage));
        }

        /// <summary>
        /// Trial users must confirm in a dialog, and only the DISCARD command logs out. Everyone
        /// else is logged out at once. Both paths end on LoginPage.
        /// </summary>
        private async void logout_Click(object sender, RoutedEventArgs e)
        {
            if (DuoApp.User.IsTrialUser)
            {
                var warning = new MessageDialog(Utils.GetString("trialWallWarningHeader"));

                //Include cancel and discard functionality.
                warning.Commands.Add(new UICommand(Utils.GetString("trialWallWarningCancel"), null, "CANCEL"));
                warning.Commands.Add(new UICommand(Utils.GetString("trialWallWarningDiscard"), null, "DISCARD"));

                var result = await warning.ShowAsync();
                if (result != null && result.Id as string == "DISCARD")
                {
                    await DuoApp.Logout();
                    Frame.Navigate(typeof(LoginPage));
                }
            }
            else
            {
                await DuoApp.Logout();
                Frame.Navigate(typeof(LoginPage));
            }
        }

        /// <summary>
        /// Set by the constructor, so it points to the most recently created page.
        /// </summary>
        public static HomePage CurrentInstance { get; set; }
        /// <summary>
        /// Set when a course tab loads. RefreshAppBar and pin_Click read its TileId.
        /// </summary>
        private TreeTab _currentTab;
        /// <summary>
        /// null while a tree is loading. The ring and list handlers both read it.
        /// </summary>
        private ObservableCollection<object> _treeItemsSource;
    }
}
