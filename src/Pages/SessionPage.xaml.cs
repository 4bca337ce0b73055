/*
 * Runs one practice session page: it loads a session of challenge elements chosen by a JSON
 * navigation parameter, then shows them one at a time and grades each answer. Grading and moving
 * on both go through one check button whose meaning is held in _submitAction. The button loops
 * between Check (GradeChallenge) and Continue (ShowNextChallenge). Hearts are spent on wrong
 * answers. When the last element is graded, or the hearts run out, the session is uploaded through
 * _putSessionTask. The next Continue then hands off to EndSession, which shows the fail or result
 * screen. Leaving early is guarded by a confirmation dialog unless _leaveConfirmed is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Phone.UI.Input;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Shapes;
using Windows.Storage;
using Windows.UI.Input;
using Windows.UI.Xaml.Input;
using System.Collections.ObjectModel;
using Taldeno.Common;
using Taldeno.Controls;
using Taldeno.Extensions;
using Taldeno.Models;
using Taldeno.Util;
using Newtonsoft.Json;

using Windows.Web.Http.Filters;
using Windows.UI.ViewManagement;
using Windows.Foundation.Collections;
using Windows.ApplicationModel.Store;

namespace Taldeno.Pages
{
	public sealed partial class SessionPage : BasePage
	{
		/// <summary>
		/// The loaded session; GradeChallenge swaps graded elements into its SessionElements, and
		/// EndSession replaces it with the server's reply.
		/// </summary>
		private Session _session;
		/// <summary>
		/// Index into _session.SessionElements of the challenge on screen; starts at -1 so the
		/// first ShowNextChallenge moves it to 0.
		/// </summary>
		private int _currentChallengeIndex;
		private SessionElement _currentElement;
		private SessionChallenge _currentChallenge;
		/// <summary>
		/// When true, OnNavigatingFrom lets navigation proceed without asking; set after a quit is
		/// confirmed, on load failure, or once the session has been saved.
		/// </summary>
		private bool _leaveConfirmed;
		/// <summary>
		/// Guards keyboard_Showing so the margin is adjusted once per keyboard appearance; cleared
		/// in keyboard_Hiding.
		/// </summary>
		private bool _showingKeyboard;
		/// <summary>
		/// Distance between the pointer and the ribbon's Y offset at press time, so dragging keeps
		/// the ribbon under the finger instead of jumping.
		/// </summary>
		private double _pressedY;
		/// <summary>
		/// What the next check button click does; see checkButton_Click for each state.
		/// </summary>
		private SubmitAction _submitAction;
		/// <summary>
		/// Kept so ShowNextChallenge can stop the ribbon slide-in before hiding the ribbon.
		/// </summary>
		private Storyboard _ribbonStoryboard;
		/// <summary>
		/// Non-null once the session has been submitted; ShowNextChallenge treats that as the end
		/// of the session.
		/// </summary>
		private Task<Session> _putSessionTask;

		/// <summary>
		/// Duration passed to both slide animations in ShowNextChallenge, outgoing and incoming, so
		/// the two challenges move in step.
		/// </summary>
		public const int ChallengeSlideDuration = 320;

		public SessionPage()
		{
			this.InitializeComponent();

			this.navigationHelper = new NavigationHelper(this);
			this.navigationHelper.LoadState += NavigationHelper_LoadState;
			this.navigationHelper.SaveState += NavigationHelper_SaveState;
		}

		protected async override void OnNavigatedTo(NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);

			//Intent comes in the paramenter as a serialized JSON.
			GraphicsUtils.SetChromeColors("DuoGray");

			// Handlers are removed again in OnNavigatedFrom so the page stops reacting to the
			// keyboard after it is left.
			var keyboard = InputPane.GetForCurrentView();
			keyboard.Showing += keyboard_Showing;
			keyboard.Hiding += keyboard_Hiding;

			if (DuoApp.NeedsScrollbars)
			{
				GraphicsUtils.InsertScrollViewer(this.scrollViewerContainer);
			}

			// The parameter is a JSON object whose "type" picks the API call, e.g.
			// {"type":"shortcutParameterType","index":2} calls GetShortcut(2); other keys are read
			// only by the matching case.
			var parameters = JsonConvert.DeserializeObject<Dictionary<string, object>>((string) e.Parameter);
			// An unknown type matches no case, leaves _session null and sends the user back below.
			switch (parameters["type"].ToString())
			{
				case "lessonParameterType":
					this._session =
						await
							DuoApi.GetLesson(parameters["id"].ToString(), Convert.ToInt32(parameters["lessonNumber"]));
					break;
				case "shortcutParameterType":
					this._session = await DuoApi.GetShortcut(Convert.ToInt32(parameters["index"]));
					break;
				case "skillPracticeParameterType":
					this._session = await DuoApi.GetSkillPractice(parameters["id"].ToString());
					break;
				case "skillTestParameterType":
					this._session = await DuoApi.GetSkillTest(parameters["id"].ToString());
					break;
				case "globalPracticeParameterType":
					this._session = await DuoApi.GetGlobalPractice();
					break;
			}

			// Without a session, leave the page
			if (this._session == null)
			{
				// Set first so OnNavigatingFrom does not show the quit dialog for this automatic
				// back navigation.
				_leaveConfirmed = true;
				if (this.Frame.CanGoBack) this.Frame.GoBack();
				return;
			}

			// Load current session elements to cache
			if (DuoApp.Settings.SoundEffectsOn && DuoApp.DeviceFamily == "Windows.Desktop")
			{
				await StorageUtils.ClearCache();
				// A set, so audio URLs shared by several elements are fetched once.
				var files = new HashSet<string>();
				foreach (var element in this._session.SessionElements)
				{
					switch (element.Type)
					{
						case "listen":
							var listenElement = (ListenElement)element;
							files.Add(listenElement.AudioSource);
							files.Add(listenElement.AudioSourceSlow);
							break;
						case "select":
							var selectElement = (SelectElement)element;
							foreach (var option in selectElement.Options)
							{
								files.Add(option.Tts);
							}
							break;
						case "translate":
							var translateElement = (TranslateElement)element;
							files.Add(translateElement.Tts);
							break;
					}
				}
				foreach (var source in files)
				{
					// Each distinct audio URL is passed to GetWebFile after the cache was cleared
					// above; EndSession clears the cache again when the session ends.
					StorageUtils.GetWebFile(new Uri(source));
				}
			}

			this._session.StartTime = Utils.GetUnixTimestamp();
			DuoApp.Track("session_start", this._session.TrackingProperties).FireAndForget();

			// Build progress bar
			this.sessionLoadingIndicator.Visibility = Visibility.Collapsed;
			this.sessionLoadingIndicator.IsActive = false;
			this.checkButton.Visibility = Visibility.Visible;

			var hearts = new List<object>();
			// One heart entry per remaining heart, tagged "heart0".."heartN-1"; GradeChallenge
			// finds the heart to animate by this tag, e.g. with 3 hearts a miss decrements to 2
			// and fades "heart2".
			for (int i = 0; i < this._session.HeartsLeft; i++)
			{
				var heartKey = "heart" + i;
				var lostHeartKey = "lostHeart" + i;

				hearts.Add(new
				{
					HeartKey = heartKey,
					LostHeartKey = lostHeartKey,
					Canvas = await GraphicsUtils.GetCanvas("heart"),
					EmptyCanvas = await GraphicsUtils.GetCanvas("heart_empty")
				});
			}
			heartsList.ItemsSource = hearts;

			// One equal star column and one segment per element; GradeChallenge restyles segment i
			// when element i is graded.
			for (int i = 0; i < this._session.SessionElements.Count(); i++)
			{
				var columnDefinition = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
				var border = new Border { Style = Utils.GetStyle("ProgressSegment") };
				Grid.SetColumn(border, i);

				this.progressBar.ColumnDefinitions.Add(columnDefinition);
				this.progressBar.Children.Add(border);
			}

			// Show first challenge
			this._currentChallengeIndex = -1;
			// Runs with no previous challenge, so the first challenge is added without the slide
			// animation.
			ShowNextChallenge();

			// A user fetch started by EndSession of an earlier session; its result becomes
			// DuoApp.User and the task is cleared, immediately if done, otherwise on the idle
			// dispatcher. Any fetch error is ignored.
			if (DuoApp.UserTask != null)
			{
				if (DuoApp.UserTask.IsCompleted)
				{
					try
					{
						DuoApp.User = await DuoApp.UserTask;
					}
					catch
					{
					}
					DuoApp.UserTask = null;
				}
				else
				{
					this.Dispatcher.RunIdleAsync(async (_) =>
					{
						try
						{
							DuoApp.User = await DuoApp.UserTask;
						}
						catch
						{
						}
						DuoApp.UserTask = null;
					}).FireAndForget();
				}
			}
		}

		protected override void OnNavigatedFrom(NavigationEventArgs e)
		{
			base.OnNavigatedFrom(e);

			var keyboard = InputPane.GetForCurrentView();
			keyboard.Showing -= keyboard_Showing;
			keyboard.Hiding -= keyboard_Hiding;
		}

		protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
		{
			// Lets navigation through when leaving was confirmed or there is no session; otherwise
			// it is cancelled and only repeated by the dialog's quit command.
			if (this._leaveConfirmed || _session == null) return;
			e.Cancel = true;

			var dialog = new MessageDialog(Utils.GetString("sessionEndConfirmation/text"),
										   Utils.GetString("sessionEndConfirmation/title"));
			dialog.Commands.Add(new UICommand(Utils.GetString("sessionEndConfirmation/quit")) { Id = 0 });
			dialog.Commands.Add(new UICommand(Utils.GetString("sessionEndConfirmation/stay")) { Id = 1 });
			// Both escape and Enter pick "stay" (Id 1), so only an explicit quit leaves.
			dialog.CancelCommandIndex = 1;
			dialog.DefaultCommandIndex = 1;
			dialog.Title = "";
			// The continuation runs on the UI context because it touches Frame and page state.
			dialog.ShowAsync().AsTask().ContinueWith(op =>
			{
				// Any result other than Id 0 (stay, or no command) keeps the user on the page.
				if (op.Result.Id as int? != 0) return;
				DuoApp.Track("session_end_quit", this._session.TrackingProperties).FireAndForget();
				this._leaveConfirmed = true;
				if (this.Frame.CanGoBack) this.Frame.GoBack();
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		private void keyboard_Hiding(InputPane sender, InputPaneVisibilityEventArgs args)
		{
			this._showingKeyboard = false;
			// Restores the fixed 30-unit margin that keyboard_Showing replaced.
			LayoutRoot.Margin = new Thickness
			{
				Left = 30,
				Top = 30,
				Right = 30,
				Bottom = 30
			};
		}

		private void keyboard_Showing(InputPane sender, InputPaneVisibilityEventArgs args)
		{
			if (this._showingKeyboard) return;
			this._showingKeyboard = true;

			// Listen challenges, and translate challenges whose prompt is taller than 100, keep
			// the normal bottom margin; others grow the bottom by the keyboard's occluded height.
			bool doNotAdjustByKeyboardHeight = this._currentElement is ListenElement ||
											   this._currentChallenge is TranslateChallenge &&
											   ((TranslateChallenge)this._currentChallenge).PromptHeight > 100;

			// The negative top margin pulls the page up by the session header, the challenge
			// header and 15 more, e.g. header 60 and challenge header 40 give Top = -115.
			LayoutRoot.Margin = new Thickness
			{
				Left = 30,
				Top = -(15 + sessionHeader.ActualHeight + Utils.FindTag(this._currentChallenge, "challengeHeader").ActualHeight),
				Right = 30,
				Bottom = doNotAdjustByKeyboardHeight ? 30 : 30 + sender.OccludedRect.Height
			};
		}

		/// <summary>
		/// Called at idle from checkButton_Click in Check state. It locks the inputs, grades the
		/// current element, plays feedback and updates hearts. It starts the upload on failure or
		/// on the last element, then builds and slides in the result ribbon. On a grading exception
		/// the inputs stay locked while the button returns to Check.
		/// </summary>
		public async void GradeChallenge()
		{
			// Time taken is measured from the StartTime set in ShowNextChallenge.
			this._currentElement.TimeTaken = Utils.GetUnixTimestamp() - this._currentElement.StartTime;

			foreach (TextBox input in Utils.FindElements<TextBox>(this._currentChallenge))
				input.IsEnabled = false;

			foreach (RadioButton input in Utils.FindElements<RadioButton>(this._currentChallenge))
				input.IsEnabled = false;

			foreach (CheckBox input in Utils.FindElements<CheckBox>(this._currentChallenge))
				input.IsEnabled = false;

			foreach (SelectChallengeCell input in Utils.FindElements<SelectChallengeCell>(this._currentChallenge))
				input.IsEnabled = false;

			// Buttons lose hit testing rather than being disabled.
			foreach (Button input in Utils.FindElements<Button>(this._currentChallenge))
				input.IsHitTestVisible = false;

			SessionElement gradedElement;
			try
			{
				gradedElement = await this._currentElement.Grade(this._currentChallenge.Guess);
			}
			catch (Exception)
			{
				NetworkUtils.NotifyRequestTimeout().FireAndForget();
				this.checkButton.IsEnabled = true;
				this.checkButton.Content = Utils.GetString("sessionCheckButton/content");
				this._submitAction = SubmitAction.Check;
				return;
			}

			this.checkButton.IsEnabled = true;
			this.checkButton.Content = Utils.GetString("sessionContinueButton/content");
			this.checkButton.Focus(FocusState.Programmatic);
			this._submitAction = SubmitAction.Continue;

			// The graded element replaces the original, so the uploaded session carries grading
			// results.
			this._session.SessionElements[this._currentChallengeIndex] = gradedElement;
			((Border)this.progressBar.Children[this._currentChallengeIndex]).Style = Utils.GetStyle("ProgressSegmentComplete");

			if (gradedElement.Correct)
			{
				if (DuoApp.Settings.SoundEffectsOn) Utils.PlaySound(this.audioPlayer, "right_answer");
			}
			else
			{
				if (DuoApp.Settings.SoundEffectsOn) Utils.PlaySound(this.audioPlayer, "wrong_answer");

				// A miss with no hearts left fails the session: elements after the current one are
				// dropped and the upload starts right away.
				if (this._session.HeartsLeft < 1)
				{
					this._session.Failed = true;
					this._session.EndTime = Utils.GetUnixTimestamp();
					this._session.SessionElements = this._session.SessionElements.Take(this._currentChallengeIndex + 1).ToArray();
					this._putSessionTask = DuoApi.PutSession(this._session);                    
				}
				else
				{
					this._session.HeartsLeft--;

					var heart = (Viewbox)Utils.FindTag(this.heartsList, "heart" + this._session.HeartsLeft);
					var heartTransform = new TranslateTransform();
					heart.RenderTransform = heartTransform;
					// Gives the transform a unique name, from its hash code, for AnimateDouble to
					// target.
					heartTransform.SetValue(FrameworkElement.NameProperty, "heartTransform" + heartTransform.GetHashCode());

					GraphicsUtils.AnimateDouble(heart, "Opacity", 1, 0, 500, autoReverse: false);
					GraphicsUtils.AnimateDouble(heartTransform, "Y", 0, 30, 500, autoReverse: false);
				}
			}

			// The last element ends the session normally, but only if a failure has not already
			// started the upload; e.g. with 10 elements this fires at index 9.
			if (this._currentChallengeIndex == this._session.SessionElements.Count() - 1 && this._putSessionTask == null)
			{
				this._session.EndTime = Utils.GetUnixTimestamp();
				this._session.SessionElements = this._session.SessionElements.Take(this._currentChallengeIndex + 1).ToArray();
				this._putSessionTask = DuoApi.PutSession(this._session);
			}

			var ribbonItems = new ObservableCollection<object>();
			Style ribbonHeaderStyle = null;
			Style ribbonTextStyle = null;
			string colorKey = "DuoGreenLightTranslucent";

			if (gradedElement.Correct)
			{
				this.ribbonBorder.Style = Utils.GetStyle("CorrectRibbonBorder");
				ribbonHeaderStyle = Utils.GetStyle("CorrectRibbonHeaderTextBlock");
				ribbonTextStyle = Utils.GetStyle("CorrectRibbonTextBlock");

				if (!String.IsNullOrEmpty(gradedElement.BlameMessage))
				{
					// Correct with a blame message: the message is the header and the text is the
					// closest translation or, failing that, the first correct solution.
					ribbonItems.Add(new
					{
						Header = gradedElement.BlameMessage,
						HeaderStyle = ribbonHeaderStyle,
						Text = gradedElement.ClosestTranslation ?? gradedElement.CorrectSolutions[0],
						TextStyle = ribbonTextStyle,
						HeaderVisibility = Visibility.Visible
					});
				}
				else if (!(this._currentElement is ListenElement))
				{
					ribbonItems.Add(new
					{
						Header = Utils.GetString("sessionRibbonCorrect"),
						HeaderStyle = ribbonHeaderStyle,
						Text = "",
						TextStyle = ribbonTextStyle,
						HeaderVisibility = Visibility.Collapsed
					});
				}
			}
			else
			{
				this.ribbonBorder.Style = Utils.GetStyle("IncorrectRibbonBorder");
				colorKey = "DuoRedLightTranslucent";
				ribbonHeaderStyle = Utils.GetStyle("IncorrectRibbonHeaderTextBlock");
				ribbonTextStyle = Utils.GetStyle("IncorrectRibbonTextBlock");

				string correctTapString = null;
				string headerOverride = null;
				// For tap-style translate challenges the correct tokens joined by spaces replace
				// the shown answer, and the header becomes the correct-answer label.
				if (this._currentElement is TranslateElement && ((TranslateElement)this._currentElement).IsTap)
				{
					correctTapString = String.Join(" ", ((TranslateElement) this._currentElement).CorrectTokens).Clean();
					headerOverride = Utils.GetString("sessionRibbonCorrectAnswer");
				}

				if (!String.IsNullOrEmpty(gradedElement.BlameMessage))
				{
					ribbonItems.Add(new
					{
						Header = headerOverride ?? gradedElement.BlameMessage,
						HeaderStyle = ribbonHeaderStyle,
						Text = correctTapString ?? gradedElement.ClosestTranslation ?? gradedElement.CorrectSolutions[0],
						TextStyle = ribbonTextStyle,
						HeaderVisibility = Visibility.Visible
					});
				}
				else if (gradedElement.CorrectSolutions != null)
				{
					ribbonItems.Add(new
					{
						Header = Utils.GetString("sessionRibbonCorrectAnswer"),
						HeaderStyle = ribbonHeaderStyle,
						Text = correctTapString ?? String.Join("\r\n", gradedElement.CorrectSolutions),
						TextStyle = ribbonTextStyle,
						HeaderVisibility = Visibility.Visible
					});
				}
			}

			if (this._currentElement is ListenElement)
			{
				ribbonItems.Add(new
				{
					Header = Utils.GetString("sessionRibbonTranslation"),
					HeaderStyle = ribbonHeaderStyle,
					Text = gradedElement.SolutionTranslation,
					TextStyle = ribbonTextStyle,
					HeaderVisibility = Visibility.Visible
				});
			}

			this.ribbonList.ItemsSource = ribbonItems;
			// Measures the ribbon at the window width minus 15 so its height is known before the
			// background is drawn.
			GraphicsUtils.Measure(this.ribbonBorder, Window.Current.Bounds.Width - 15);
			var ribbonHeight = this.ribbonBorder.DesiredSize.Height;

			// Polygon through (0,0), (W,0), (0,h/2), (W,h), (0,h) with W the canvas width and h
			// the ribbon height; e.g. h = 120 gives a middle point at (0,60).
			var ribbonPoints = new PointCollection();
			ribbonPoints.Add(new Point(0, 0));
			ribbonPoints.Add(new Point(this.ribbonCanvas.Width, 0));
			ribbonPoints.Add(new Point(0, 0.5 * ribbonHeight));
			ribbonPoints.Add(new Point(this.ribbonCanvas.Width, ribbonHeight));
			ribbonPoints.Add(new Point(0, ribbonHeight));

			this.ribbonCanvas.Height = ribbonHeight;
			this.ribbonCanvas.Children.Clear();
			this.ribbonCanvas.Children.Add(new Polygon
			{
				Fill = GraphicsUtils.GetThemeBrush(colorKey),
				Points = ribbonPoints
			});

			// Slides the ribbon up from Y 130 to 0; ShowNextChallenge stops this storyboard before
			// moving on.
			this._ribbonStoryboard = GraphicsUtils.AnimateDouble(this.ribbon.RenderTransform, "Y", 130, 0, 200, autoReverse: false);
		}

		/// <summary>
		/// Runs from the Continue click or once at load. It hides the ribbon, then either ends the
		/// session if an upload exists or advances to the next element. It builds the matching
		/// challenge control and slides it in over the old one. It resets the button to Check.
		/// </summary>
		private async void ShowNextChallenge()
		{
			this._ribbonStoryboard?.Stop();
			// Stopping the storyboard lets this large Y offset stick, moving the ribbon well away
			// until the next grade slides it back in.
			this.ribbonTransform.Y = 65536;

			if (this._putSessionTask != null)
			{
				// An upload task means the graded element was the last one, or a failure, so there
				// is no next element.
				EndSession(this._session.Failed);
				return;
			}

			this._currentChallengeIndex++;
			this._currentElement = this._session.SessionElements[this._currentChallengeIndex];

			if (this._currentElement.Type == "listen")
			{
				var currentElement = (ListenElement)this._currentElement;
				// In beginner sessions, except when the learning language is "ga", only the slow
				// audio autoplays; otherwise only the normal audio does.
				bool isRosettaSentence = this._session.Beginner && DuoApp.User.LearningLanguage != "ga";

				currentElement.AutoPlayAudioSource = !isRosettaSentence;
				currentElement.AutoPlayAudioSourceSlow = isRosettaSentence;
			}

			var oldChallenge = this._currentChallenge;
			// Element type picks the challenge control; an unknown type throws.
			switch (this._currentElement.Type)
			{
				case "form":
					this._currentChallenge = new FormChallenge();
					break;

				case "judge":
					this._currentChallenge = new JudgeChallenge();
					break;

				case "listen":
					this._currentChallenge = new ListenChallenge();
					break;

				case "name":
					this._currentChallenge = new NameChallenge();
					break;

				case "select":
					this._currentChallenge = new SelectChallenge();
					break;

				case "translate":
					this._currentChallenge = new TranslateChallenge();
					break;

				default:
					throw new NotSupportedException(this._currentElement.Type);
			}

			this._currentChallenge.RenderTransform = new TranslateTransform();
			this._currentChallenge.DataContext = this._currentElement;
			// The challenge gets the shared button, session, page and audio player so it can work
			// with them directly.
			this._currentChallenge.CheckButton = this.checkButton;
			this._currentChallenge.CurrentSession = this._session;
			this._currentChallenge.CurrentSessionPage = this;
			this._currentChallenge.AudioPlayer = this.audioPlayer;

			if (this.challengeGrid.Children.Count == 0)
			{
				this.challengeGrid.Children.Add(this._currentChallenge);
			}
			else
			{
				// The new challenge starts one window width to the right and slides to 0 while the
				// old one slides to minus that width.
				var animateDistance = Window.Current.Bounds.Width;

				this._currentChallenge.RenderTransform = new TranslateTransform { X = animateDistance };
				this.challengeGrid.Children.Add(this._currentChallenge);

				GraphicsUtils.AnimateDouble(oldChallenge.RenderTransform, "X", 0, -animateDistance, ChallengeSlideDuration, autoReverse: false);
				var storyboard = GraphicsUtils.AnimateDouble(this._currentChallenge.RenderTransform, "X", animateDistance, 0, ChallengeSlideDuration, autoReverse: false);
				// When the slide ends all children but the newest are removed, so the grid holds
				// only the current challenge.
				storyboard.Completed += delegate {
					while (this.challengeGrid.Children.Count > 1) this.challengeGrid.Children.RemoveAt(0);
				};
			}

			this._submitAction = SubmitAction.Check;
			this._currentElement.StartTime = Utils.GetUnixTimestamp();

			await Task.FromResult(0);
		}

		/// <summary>
		/// Called from ShowNextChallenge once the upload has started. It waits for the upload, then
		/// shows either the fail screen or the results screen. The result screen shows XP, daily
		/// goal progress and streak, and the method then starts a user refresh.
		/// </summary>
		private async void EndSession(bool failed)
		{
			this.checkButton.IsEnabled = false;
			this.checkButton.Content = Utils.GetString("sessionPleaseWaitButton/content");

			try
			{
				this._session = await this._putSessionTask;
			}
			catch
			{
				// On upload error a new upload starts and the button goes back to Continue, so the
				// next click runs ShowNextChallenge and comes back here to await the new task.
				this._putSessionTask = DuoApi.PutSession(this._session);
				NetworkUtils.NotifyRequestTimeout().FireAndForget();
				this.checkButton.IsEnabled = true;
				this.checkButton.Content = Utils.GetString("sessionContinueButton/content");
				this._submitAction = SubmitAction.Continue;
				return;
			}            

			StorageUtils.ClearCache().FireAndForget();
			this._leaveConfirmed = true;
			this.checkButton.IsEnabled = true;
			// Save-progress is offered only for a passed lesson by a trial user; other cases exit,
			// unless the trial wall check below overrides it.
			this._submitAction = (this._session.Type == SessionType.Lesson && DuoApp.User.IsTrialUser && !failed) ? SubmitAction.SaveProgress : SubmitAction.Exit;
			this.checkButton.Content = Utils.GetString("sessionContinueButton/content");

			this.sessionHeader.Visibility = Visibility.Collapsed;
			this.challengeGrid.Visibility = Visibility.Collapsed;

			if (failed)
			{
				this.failScreen.Visibility = Visibility.Visible;
				if (DuoApp.Settings.SoundEffectsOn) Utils.PlaySound(this.audioPlayer, "lesson_failed");

				DuoApp.Track("session_end", this._session.TrackingProperties).FireAndForget();
				return;
			}
            
            // Remove previous SkillPage from BackStack
			if (this._session.LearnedSkills != null && this._session.LearnedSkills.Any() && this.Frame.BackStack.Count > 0)
			{
			    try
			    {
			        var skillPageEntry = this.Frame.BackStack.ElementAt(this.Frame.BackStack.Count - 1);
			        if (skillPageEntry.SourcePageType == typeof (SkillPage))
			        {
			            this.Frame.BackStack.Remove(skillPageEntry);
			        }
			    }
			    catch
			    {
			    }

                if (DuoApp.User.IsTrialUser && (this._session.Type == SessionType.Lesson || this._session.Type == SessionType.SkillTest))
                {
                    this._submitAction = SubmitAction.ShowTrialWall;
                    DuoApp.Settings.ShowTrialWall = true;
                }
			}
            
			// Lesson XP excludes the heart bonus, which is appended separately, e.g. XpGain 13 and
			// HeartBonus 3 give the lesson text for 10 plus the heart text for 3.
			var xpGainString = Utils.GetString("sessionEndLessonXp", new Dictionary<string, object> { { "exp_points", this._session.XpGain - this._session.HeartBonus }});
			if (this._session.HeartBonus > 0)
			{
				xpGainString += " + " + Utils.GetString("sessionEndHeartXp", new Dictionary<string, object> { { "exp_points", this._session.HeartBonus } });
			}
			this.gainedPoints.Text = xpGainString;

			var xpSweep = 360d;
			if (DuoApp.User.XpGoalMetToday)
			{
				this.xpToGoal.Text = Utils.GetString("sessionEndGoalMet/text");
				this.fromGoal.Visibility = Visibility.Collapsed;
			}
			else
			{
				// Despite its name this holds today's points including this session; e.g. 5
				// earned, XpGain 10 and XpGoal 20 give 15, so 5 remain and the sweep is 360 * 15 /
				// 20 = 270.
				var pointsLeftToGoal = DuoApp.User.PointsEarnedToday + this._session.XpGain;
				var xpToGoal = DuoApp.User.XpGoal - pointsLeftToGoal;

				if (xpToGoal > 0)
				{
					this.xpToGoal.Text = Utils.GetString("sessionEndLessonXp", new Dictionary<string, object> { {"exp_points", xpToGoal} });
					// A null XpGoal divides by the points themselves, giving a full 360 sweep.
					xpSweep = 360 * pointsLeftToGoal / (double)(DuoApp.User.XpGoal ?? pointsLeftToGoal);
				}
				else
				{
					// Reaching the goal here counts today toward the streak locally and marks the
					// goal met.
					DuoApp.User.Streak++;
					DuoApp.User.XpGoalMetToday = true;
					this.xpToGoal.Text = Utils.GetString("sessionEndGoalMet/text");
					this.fromGoal.Visibility = Visibility.Collapsed;
				}
			}
			if (DuoApp.User.Streak > 0)
			{
				this.streak.Text = Utils.GetString("sessionEndDayStreak/text", new Dictionary<string, object> {{"streak_days" , DuoApp.User.Streak}});
			}
			else
			{
				this.streak.Text = Utils.GetString("sessionEndGoalUnmet/text");
			}

			this.endScreen.Visibility = Visibility.Visible;
			if (DuoApp.Settings.SoundEffectsOn) Utils.PlaySound(this.audioPlayer, "lesson_complete");

			DuoApp.Track("session_end", this._session.TrackingProperties).FireAndForget();
			NotificationUtils.UnscheduleReminderForToday();
			// Short pause so the result screen is visible before the XP arc animates from 0 to
			// xpSweep.
			await Task.Delay(250);
			GraphicsUtils.AnimateDouble(this.xpBar, "Angle", 0, xpSweep, 1000, autoReverse: false);

			try
			{
				// Stored for OnNavigatedTo of the next session page, which awaits it and replaces
				// DuoApp.User.
				DuoApp.UserTask = DuoApi.GetUser(DuoApp.User.Id);
			}
			catch
			{
				// do nothing
			}
		}

		private void sad_Loaded(object sender, RoutedEventArgs e)
		{
			GraphicsUtils.PopulateViewbox(sender, "duo-sad");
		}

		private void coach_Loaded(object sender, RoutedEventArgs e)
		{
			GraphicsUtils.PopulateViewbox(sender, "duo-coach");
		}

		private void duo_Loaded(object sender, RoutedEventArgs e)
		{
			GraphicsUtils.PopulateViewbox(sender, "duo");
		}

		/// <summary>
		/// Dispatches by _submitAction: Check grades and Continue advances, both at dispatcher idle
		/// after disabling the button. SaveProgress swaps to the save screen and arms
		/// CreateProfile. CreateProfile and ShowTrialWall navigate away. Exit goes back.
		/// </summary>
		private void checkButton_Click(object sender, RoutedEventArgs e)
		{
			switch (this._submitAction)
			{
				case SubmitAction.Check:
					this.checkButton.IsEnabled = false;
					this.checkButton.Content = Utils.GetString("sessionCheckingButton/content");
					this.Dispatcher.RunIdleAsync((_) => GradeChallenge()).FireAndForget();
					break;

				case SubmitAction.Continue:
					this.checkButton.Content = Utils.GetString("sessionCheckButton/content");
					this.checkButton.IsEnabled = false;
					this.Dispatcher.RunIdleAsync((_) => ShowNextChallenge()).FireAndForget();
					break;

				case SubmitAction.SaveProgress:
					this.endScreen.Visibility = Visibility.Collapsed;
					this.saveScreen.Visibility = Visibility.Visible;
					this._submitAction = SubmitAction.CreateProfile;
					this.checkButton.Content = Utils.GetString("saveProgressCreate/content");
					break;

				case SubmitAction.CreateProfile:
				    Frame.Navigate(typeof(CreateProfilePage));
				    // After navigating, the newest back-stack entry is removed so Back from the
				    // profile page skips it.
				    this.Frame.BackStack.RemoveAt(this.Frame.BackStack.Count - 1);
					break;

				case SubmitAction.ShowTrialWall:
					Frame.Navigate(typeof(TrialWallPage));
					// The trial wall is shown with an emptied back stack.
					GraphicsUtils.ClearBackStack(this.Frame);
					break;

				case SubmitAction.Exit:
					if (this.Frame.CanGoBack) this.Frame.GoBack();
					break;
			}
		}

		private void later_Click(object sender, RoutedEventArgs e)
		{
			if (this.Frame.CanGoBack) this.Frame.GoBack();
		}

		private void LayoutRoot_Tapped(object sender, TappedRoutedEventArgs e)
		{
			// Any tap on the page closes an open hint popover of a translate challenge.
			if (_currentChallenge is TranslateChallenge)
			{
				((TranslateChallenge)_currentChallenge).HideHintPopover();
			}
		}

		private void ribbon_PointerPressed(object sender, PointerRoutedEventArgs e)
		{
			// Stores the offset between finger and ribbon, e.g. a press at Y 400 with the ribbon
			// at 100 stores 300, so moving to 450 sets the ribbon to 150.
			_pressedY = e.GetCurrentPoint(this).Position.Y - ribbonTransform.Y;
			// Capture keeps the release coming to the ribbon even if the finger slides off it.
			this.ribbon.CapturePointer(e.Pointer);
			// PointerMoved is attached only for the drag and detached in ribbon_PointerReleased.
			this.ribbon.PointerMoved += ribbon_PointerMoved;
			e.Handled = true;
		}

		private void ribbon_PointerReleased(object sender, PointerRoutedEventArgs e)
		{
			// Ends the drag that ribbon_PointerPressed began.
			this.ribbon.PointerMoved -= ribbon_PointerMoved;
			e.Handled = true;
		}

		private void ribbon_PointerMoved(object sender, PointerRoutedEventArgs e)
		{
			// Follows the finger vertically with the offset taken at press time.
			ribbonTransform.Y = e.GetCurrentPoint(this).Position.Y - _pressedY;
			e.Handled = true;
		}

		/// <summary>
		/// States of the check button, advanced by GradeChallenge, ShowNextChallenge, EndSession
		/// and checkButton_Click.
		/// </summary>
		private enum SubmitAction
		{
			Check = 0,
			Continue = 1,
			SaveProgress = 2,
			CreateProfile = 3,
			ShowTrialWall = 4,
			Exit = 5
		}
	}
}
