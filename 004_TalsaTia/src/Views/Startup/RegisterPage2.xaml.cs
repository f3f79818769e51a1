/*
 * Runs the second step of sign-up. It checks the names and an optional referral PN-ID on the view
 * model it shares with RegisterPage1, then registers and logs the user in through the API. It then
 * tries to add them to the referral program before moving on to category customization. Static
 * flags carry the referral outcome into NavigateToCustomizeCategoriesPage, which decides from it
 * whether the start-trial popup is needed. The page also serves as the IUIBridge that API calls
 * use to block and unblock it.
 */
using TalsaTia.APIClient;
using TalsaTia.Controls;
using TalsaTia.Models;
using TalsaTia.Services;
using TalsaTia.ViewModels;
using System;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views.Startup
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegisterPage2 : ContentPage, IUIBridge
    {
        /// <summary>
        /// Returns the instance that RegisterPage1 holds, so the email and password entered on the
        /// first page are available here.
        /// </summary>
        public static RegisterPageViewModel ViewModel => RegisterPage1.ViewModel;

        public static bool IsStartTrialPopupRequired { get; set; } = false;
        public static bool IsReferralProgramActivated { get; set; } = false;
        public RegisterPage2()
        {
            InitializeComponent();
            BindingContext = ViewModel;
        }

        private bool ValidateInput()
        {
            // Collects every failing message first, so the user sees all problems in one App.Error
            // call; the method returns true only when no message was added.
            var _builder = new StringBuilder();
            if (string.IsNullOrWhiteSpace(ViewModel.FirstName))
                _builder.AppendLine("First Name is a required field");
            if (string.IsNullOrWhiteSpace(ViewModel.LastName))
                _builder.AppendLine("Last Name is a required field");
            if (!string.IsNullOrWhiteSpace(ViewModel.ReferralPNID))
            {
                // The PN-ID is uppercased and trimmed before checking, and this normalized form is
                // written back when valid, so later API calls receive it.
                var _pnid = ViewModel.ReferralPNID.ToUpper().Trim();
                if (!ValidatePNID(ref _pnid))
                {
                    _builder.AppendLine("PN-ID entered is invalid. Please try again.");
                }
                else
                {
                    ViewModel.ReferralPNID = _pnid;
                }
            }
            if (_builder.Length == 0)
                return true;
            App.Error(_builder.ToString());
            return false;
        }
        /// <summary>
        /// Normalizes the prefix in place through ref: "1234ABCD" and "PN1234ABCD" both become
        /// "PN-1234ABCD". It then accepts only a total length of 11, that is eight characters after
        /// "PN-". Any exception is logged and counts as invalid.
        /// </summary>
        private bool ValidatePNID(ref string pnid)
        {
            try
            {
                if(!pnid.StartsWith("PN-"))
                {
                    if(!pnid.StartsWith("PN"))
                    {
                        pnid = "PN-" + pnid;
                    }
                    else
                    {
                        pnid = "PN-" + pnid.Substring(2);
                    }
                }
                if (pnid.StartsWith("PN-") && pnid.Length == 11)
                {
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to ValidatePNID", ex);
                return false;
            }
        }
        private async void RegisterButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                await Device.InvokeOnMainThreadAsync(() => ViewModel.IsBusy = true);
                if (ValidateInput())
                {
                    var _result = await Api.Instance.Register(ViewModel.Email.Trim(), ViewModel.Password, ViewModel.FirstName, ViewModel.LastName, this);
                    // A null result or missing data returns the user to the first page, where the
                    // email and password can be changed.
                    if (_result == null || _result.data == null)
                    {
                        AppShell.Goto<RegisterPage1>();
                        return;
                    }
                    // Logs in with the lowercased, trimmed email; if login fails, the handler
                    // returns without navigating.
                    if(!await LoginPage.LoginUser(ViewModel.Email.ToLower().Trim(), ViewModel.Password, this, false))
                    {
                        return;
                    }
                    // The flag is static and keeps its value between attempts, so it is cleared
                    // before each referral try.
                    IsReferralProgramActivated = false;
                    if (!string.IsNullOrWhiteSpace(ViewModel.ReferralPNID))
                    {
                        try
                        {
                            var isValid = false;
                            // Repeats until the API accepts the PN-ID. On rejection, the prompt
                            // offers the current value for editing, and Cancel (a null result)
                            // leaves the loop with the referral not activated.
                            while (!isValid)
                            {
                                var referral = await Api.Instance.AddReferralUser(ViewModel.ReferralPNID);
                                if (referral?.data != null)
                                {
                                    Logger.Log($"CURRENT USER ADDED TO REFERRAL PROGRAM FOR PNID - {ViewModel.ReferralPNID}");
                                    IsReferralProgramActivated = true;
                                    isValid = true;
                                }
                                else
                                {
                                    var result = await Application.Current.MainPage.DisplayPromptAsync("Referral program", $"PN-ID entered is invalid. Please try again.", "OK", "Cancel", initialValue: ViewModel.ReferralPNID);
                                    if (result == null)
                                        break;
                                    else
                                        ViewModel.ReferralPNID = result;
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            Logger.Error("Unable to add user to referral program", ex);
                        }
                        finally
                        {
                            // Registration and login have already succeeded at this point, so
                            // navigation happens even when the referral call throws.
                            NavigateToCustomizeCategoriesPage();
                        }
                    }
                    else
                        NavigateToCustomizeCategoriesPage(); ;
                }
            }
            catch(Exception ex)
            {
                Logger.Error("Unable to register user", ex);
            }
            finally
            {
                // Clears the busy state on every path, including validation failure and
                // exceptions.
                await Device.InvokeOnMainThreadAsync(() => ViewModel.IsBusy = false);
            }
        }

        /// <summary>
        /// Blocks the page itself rather than the view model's busy flag. It waits for the main
        /// thread, whereas UnblockContent only queues its change.
        /// </summary>
        async void IUIBridge.BlockContent()
        {
            await Device.InvokeOnMainThreadAsync(() =>
            {
                IsBusy = true;
                IsEnabled = false;
            });
        }
        void IUIBridge.UnblockContent()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = false;
                IsEnabled = true;
            });
        }
        /// <summary>
        /// Marks the stored user as a newly registered free user and reports the registration to
        /// analytics. It then initializes and opens the category customization page.
        /// </summary>
        internal static void NavigateToCustomizeCategoriesPage()
        {            
            // registration done free user
            StorageUsers.UpdateDbOnRegistration();
            StorageUsers.IsFreeUser = true;
            // ie if referral program is activated then startrial popup display skipped
            IsStartTrialPopupRequired = !IsReferralProgramActivated;
            // A missing referral PN-ID is reported as an empty string.
            AC.TrackRegister(ViewModel.Email, ViewModel.FirstName, ViewModel.LastName, ViewModel.ReferralPNID ?? "");
            CustomizeCategoriesPage.Init(false);
            AppShell.Goto<CustomizeCategoriesPage>();
        }
    }
}
