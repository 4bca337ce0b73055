/*
 * Registration page that turns a trial user into a registered one. The submit handler checks the
 * email and password locally, sends name, email and password through DuoApi.EndTrial, stores the
 * returned user, clears the trial-wall setting and leaves the page. Server errors for invalid
 * identity become specific alerts; other failures raise the request-timeout notice. Pressing Enter
 * moves to the next input box or submits. Every text or password change passes the edited box to
 * GraphicsUtils.EnableDisableSubmit.
 */
using Taldeno.Common;
using Taldeno.Models;
using Taldeno.Util;
using Taldeno.Extensions;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;
using System;
using System.Text.RegularExpressions;

namespace Taldeno.Pages
{
	public sealed partial class CreateProfilePage : BasePage
	{
		public CreateProfilePage()
		{
			InitializeComponent();

			navigationHelper = new NavigationHelper(this);
			navigationHelper.LoadState +=
					new LoadStateEventHandler(NavigationHelper_LoadState);
			navigationHelper.SaveState +=
					new SaveStateEventHandler(NavigationHelper_SaveState);
		}

		protected override void OnNavigatedTo(NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);


			GraphicsUtils.SetChromeColors("DuoGray", true);
			Utils.SetResource("ProgressBarIndeterminateForegroundThemeBrush", GraphicsUtils.GetThemeBrush("DuoBlack"));
		}

		/// <summary>
		/// Blocks a second submission while one is awaiting; the Enter-key path calls the handler
		/// directly, so a disabled button alone does not stop it.
		/// </summary>
		private bool _requestInProgress = false;
		private async void registerOk_Click(object sender, RoutedEventArgs e)
		{
			if (_requestInProgress)
				return;
			_requestInProgress = true;

			blurTarget.Focus(FocusState.Programmatic);
			registerOk.IsEnabled = false;
			loadingIndicator.Visibility = Visibility.Visible;

			try
			{
				string email = registerEmail.Text ?? "";
				// Needs one character on each side of an @: "a@b" passes, "@b" and "a@" fail.
				if (!Regex.IsMatch(email, ".@."))
				{
					Utils.Alert(Utils.GetString("errorEmailInvalid"), Utils.GetString("registerErrorHeader"));
					return;
				}

				string password = registerPassword.Password ?? "";
				// Passwords under six characters are rejected, so "12345" fails and "123456"
				// passes.
				if (password.Length < 6)
				{
					Utils.Alert(Utils.GetString("errorPasswordInvalid"), Utils.GetString("registerErrorHeader"));
					return;
				}

				User user = await DuoApi.EndTrial(registerName.Text, email, password);

				DuoApp.User = user;
				DuoApp.UserTask = null;
				await DuoApp.Track("register");

				DuoApp.Settings.ShowTrialWall = false;
				// Returns to the previous page if there is one, otherwise opens HomePage.
				if (Frame.CanGoBack)
					Frame.GoBack();
				else
					Frame.Navigate(typeof(HomePage));
			}
			catch (HttpException ex)
			{
				if ((int)ex.StatusCode == 400 && ex.ErrorCode == "IDENTITY_INVALID")
				{
					string message = Utils.GetString("registerError");
					// The first entry of the error details picks the message; an unknown code
					// keeps the generic registerError text.
					switch ((string)((Newtonsoft.Json.Linq.JArray)ex.ErrorDetails)[0])
					{
						case "EMAIL_INVALID":
							message = Utils.GetString("errorEmailInvalid");
							break;
						case "EMAIL_TAKEN":
							message = Utils.GetString("errorEmailTaken");
							break;
						case "PASSWORD_INVALID":
							message = Utils.GetString("errorPasswordInvalid");
							break;
					}
					Utils.Alert(message, Utils.GetString("registerErrorHeader"));
				}
				else
				{
					// The timeout notice is started and not awaited, so the finally block still
					// resets the page straight away.
					NetworkUtils.NotifyRequestTimeout().FireAndForget();
				}
			}
			catch
			{
				NetworkUtils.NotifyRequestTimeout().FireAndForget();
			}
			finally
			{
				// This also runs on the early validation returns, so the indicator is hidden and
				// the submit state is re-checked from the email box.
				_requestInProgress = false;
				loadingIndicator.Visibility = Visibility.Collapsed;
				GraphicsUtils.EnableDisableSubmit(registerEmail);
			}
		}

		private void registerInput_KeyDown(object sender, KeyRoutedEventArgs e)
		{
			if (e.Key != Windows.System.VirtualKey.Enter)
				return;

			if (GraphicsUtils.FocusNextInputBox((FrameworkElement)sender))
				return;

			registerOk.Focus(FocusState.Programmatic);
			// Null sender and args are fine because the handler reads neither.
			registerOk_Click(null, null);
		}

		private void input_TextChanged(object sender, TextChangedEventArgs e)
		{
			GraphicsUtils.EnableDisableSubmit((FrameworkElement)sender);
		}

		private void input_PasswordChanged(object sender, RoutedEventArgs e)
		{
			GraphicsUtils.EnableDisableSubmit((FrameworkElement)sender);
		}
	}
}
