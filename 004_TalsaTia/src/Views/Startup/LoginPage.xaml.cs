/*
 * Runs the login screen: it checks the typed email and password, authenticates through the API,
 * saves the returned user, and then opens the categories page, the notifications prompt or the
 * main screen. Static fields keep the last typed credentials and a category-reset flag across page
 * instances, so a new page can refill its fields. The page also serves as the UI bridge that the
 * API call uses to block and unblock the screen while a request runs.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using TalsaTia.ViewModels;
using TalsaTia.APIClient;
using TalsaTia.Models;
using TalsaTia.Services;
using SolvaVan.DAL;

namespace TalsaTia.Views.Startup
{
	public partial class LoginPage : ContentPage, IUIBridge, IBackButtonHandler
	{
		/// <summary>
		/// Points at the most recently constructed page and is what Backdoor_EnterCredentials
		/// writes through, so a page must exist before that call.
		/// </summary>
		public static LoginPage Instance;
		/// <summary>
		/// Captured in OnDisappearing; AutofillLogin falls back to these when storage holds no
		/// credentials.
		/// </summary>
		private static string _lastEmail;
		private static string _lastPassword;
		/// <summary>
		/// Only ever set to true here, so once set, every later LoginUser call in the process
		/// forces the categories page.
		/// </summary>
		private static bool _isResetCategories;

		/// <summary>
		/// Replaced on each construction, so OnAppearing and the click handler act on the newest
		/// page's view model.
		/// </summary>
		private static LoginViewModel _viewModel;

		public LoginPage()
		{
			InitializeComponent();
			
			Instance = this;

			BindingContext = _viewModel = new LoginViewModel();
		}

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Clears any busy state left over from an earlier visit before the fields are
            // refilled.
            _viewModel.IsBusy = false;
            AutofillLogin();
            StorageSubscriptions.ResetSubscriptionChecked();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Keeps the typed text so a later visit can restore it when storage has no saved
            // credentials.
            _lastEmail = _email.Text;
            _lastPassword = _password.Text;
        }

        /// <summary>
        /// Checks run in order and only the first failure is alerted: "a.example" passes the empty
        /// check, then fails the "@" check; a lone "@" passes.
        /// </summary>
        private static bool ValidateInput(string email, string password)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                App.Alert("Email is empty", "Error", "OK");
                return false;
            }

            if (!email.Contains("@"))
            {
                App.Alert("Email has incorrect format", "Error", "OK");
                return false;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                App.Alert("Password is empty", "Error", "OK");
                return false;
            }
            return true;
        }

        public static async Task<bool> LoginUser(string email, string password, Page page, bool checkSubscription = true)
        {
            try
            {
                // A null email throws here, and the catch below turns that into an error alert
                // with a false result.
                email = email.Trim();
                if (!ValidateInput(email, password))
                {
                    return false;
                }

                // When the page does not implement IUIBridge, this passes null.
                var response = await Api.Instance.Auth(email, password, page as IUIBridge);

                // A missing response, data or user at any level counts as a failed login; no alert
                // is shown at this point.
                var user = response?.data?.user;
                if (user == null)
                {
                    AC.TrackLogin(email, false);
                    return false;
                }

                var localUser = user.ToRegisteredUser();
                StoragePodcasts.SetLatestPodcastFromProfile(user);

                if (_isResetCategories)
                {
                    // A single space counts as blank for IsNullOrWhiteSpace below, so the
                    // categories page opens.
                    localUser.categories = " "; // Forcing reset of categories page
                }

                if (!StorageUsers.SaveLoginAndCheckSubscription(localUser, checkSubscription))
                {
                    return false;
                }

                AC.TrackLogin(email, true);

                // Reads the stored current user rather than localUser, so it sees whatever the
                // save step left in storage.
                if (string.IsNullOrWhiteSpace(StorageUsers.Me?.categories))
                {
                    CustomizeCategoriesPage.Init(false);
                    await AppShell.GotoAsync<CustomizeCategoriesPage>();

                    return true;
                }

                // On iOS, when the notification check returns false, the prompt is pushed modally
                // in place of the main screen.
                if (Device.RuntimePlatform == Device.iOS && !PlatformDelegates.CheckNotifications(true))
                {
                    await page.Navigation.PushModalAsync(new EnableNotificationsPage());
                }
                else
                {
                    await AppShell.GotoMainAsync();
                }

                return true;
            }
            catch (Exception exc)
            {
                Logger.Error(exc);
                App.Error("Unable to login - " + exc.Message, "Oops!", "OK");
                return false;
            }
            finally
            {
                // Runs on every exit path, including validation failures, so the subscription
                // check always happens when requested.
                if (checkSubscription)
                {
                    StorageSubscriptions.EnsureSubscriptionChecked();
                }
            }
        }

        public async void LoginButton_Clicked(object sender, EventArgs e)
        {
            _viewModel.IsBusy = true;
            try
            {
                await LoginUser(_email.Text.Trim(), _password.Text, this);
            }
            finally
            {
                _viewModel.IsBusy = false;
            }
        }

        private void OnForgotPasswordTap(object sender, EventArgs e)
        {
            WebPage.Show("https://www.clinic-portal.example/lost-password/", "Forgot Password?");
        }

        private void RegisterButton_Clicked(object sender, EventArgs e)
        {
            AppShell.Goto<RegisterPage1>();
        }

        private void BackButton_Clicked(object sender, EventArgs e)
        {
            AppShell.Goto<WelcomePage>();
        }

        /// <summary>
        /// Waits until the main thread has applied the change.
        /// </summary>
        async void IUIBridge.BlockContent()
        {
            await Device.InvokeOnMainThreadAsync(() =>
            {
                IsBusy = true;
                IsEnabled = false;
            });
        }

        /// <summary>
        /// Queues the change without waiting for it.
        /// </summary>
        void IUIBridge.UnblockContent()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = false;
                IsEnabled = true;
            });
        }

        [HandleExceptions]
        void IBackButtonHandler.Back() => BackButton_Clicked(null, null);

        public class LoginViewModel : ViewModelBase { }

        [HandleExceptions]
        public void AutofillLogin()
        {
            // Skips filling while the named fields do not exist yet.
            if (_email is null || _password is null) 
            {
                return;
            }

            var email = StorageUsers.CurrentEmail;
            var password = StorageUsers.CurrentPassword;

            // Stored credentials win, then the last typed values, and "" keeps the fields from
            // being set to null.
            if (string.IsNullOrWhiteSpace(email))
            {
                email = _lastEmail ?? "";
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                password = _lastPassword ?? "";
            }

            _email.Text = email;
            _password.Text = password;
        }

        public static void Backdoor_EnterCredentials(string email, string password)
        {
            Instance._email.Text = email;
            Instance._password.Text = password;
        }

        public static void Backdoor_ResetCategories()
        {
            _isResetCategories = true;
        }
    }
}
