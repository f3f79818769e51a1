/*
 * First step of account registration: the page binds a shared view model, checks the email format
 * and password confirmation locally, then registers through the user store and moves to the second
 * registration page. Back navigation, from the button or the back handler, returns to the welcome
 * page.
 */
using TalsaTia.Models;
using TalsaTia.Services;
using System;
using System.ComponentModel.DataAnnotations;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views.Startup
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegisterPage1 : ContentPage, IBackButtonHandler
    {
        /// <summary>
        /// Static, so every instance of this page shares one view model and keeps the values
        /// entered earlier.
        /// </summary>
        public static RegisterPageViewModel ViewModel { get; } = new RegisterPageViewModel();

        public RegisterPage1()
        {
            InitializeComponent();

            BindingContext = ViewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Runs on every appearance of the page, not only the first.
            StorageSubscriptions.ResetSubscriptionChecked();
        }

        private bool ValidateInput()
        {
            // Collects every problem so that one dialog reports all of them together.
            var sb = new System.Text.StringBuilder();

            if (string.IsNullOrWhiteSpace(ViewModel.Email))
            {
                sb.AppendLine("Email is a required field");
            }
            else
            {
                if (!(new EmailAddressAttribute().IsValid(ViewModel.Email)))
                    sb.AppendLine("Email has incorrect format");
            }

            if (string.IsNullOrWhiteSpace(ViewModel.Password))
            {
                sb.AppendLine("Password is a required field");
            }
            else
            {
                // The confirmation is compared only when a password is present, so an empty
                // password reports just the required-field error.
                if (ViewModel.Password != ViewModel.ConfirmPassword)
                    sb.AppendLine("Password does not match Confirm Password");
            }

            if (sb.Length == 0)
                return true;

            App.Error(sb.ToString(), "Oops!", "OK");
            return false;
        }

        private void RegisterButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (!ValidateInput())
                    return;

                // A false result ends the handler with no message from this page, and there is no
                // navigation.
                if (!StorageUsers.Register(ViewModel.Email, ViewModel.Password))
                    return;

                AppShell.Goto<RegisterPage2>(null);
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, and the user stays on this page.
                Logger.Error("Unable to registaer on the first page", ex);
            }
        }

        private void BackButton_Clicked(object sender, EventArgs e)
        {
            AppShell.Goto<WelcomePage>(null);
        }

        [HandleExceptions]
        void IBackButtonHandler.Back() => BackButton_Clicked(null, null);
    }
}
