/*
 * Runs a paywall popup that offers a yearly subscription, shows store prices, lets the user
 * subscribe or close, and cycles through three promo images. ShowAsync creates the page, stores it
 * in the static ActivePopup, resets the shared static view model and calls InitPage. InitPage may
 * send the user to the all-plans popup instead of showing this one. Subscribe_Clicked sets
 * IsProcessPayment, checks for an existing purchase or buys the yearly plan, then saves it,
 * changes the membership, invokes the finish callback and calls Hide. While IsProcessPayment is
 * true, closing and opening the plans popup are both blocked.
 */
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Models;
using TalsaTia.Services;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using TalsaTia.Controls;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using System.Runtime.CompilerServices;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PayTrialPopup : PopupPage, IBackButtonHandler
    {
        /// <summary>
        /// Static flag that is set once both prices have been fetched. After that, every later
        /// popup skips the store query, and nothing here resets it.
        /// </summary>
        public static bool IsPriceUpdated;

        /// <summary>
        /// Set by ShowAsync. It is invoked before Hide on close, on a successful subscribe and on
        /// the UWP unlock, and it is passed on to the all-plans popup.
        /// </summary>
        private Action _callbackAfterFinish;

        /// <summary>
        /// Holds the popup most recently built by ShowAsync; Hide sets it back to null.
        /// </summary>
        public static PayTrialPopup ActivePopup { get; set; }

        /// <summary>
        /// Last size seen by OnSizeAllocated, so margins are reapplied only when the size changes.
        /// Both start at 0, so the first allocation always applies margins.
        /// </summary>
        private double _width;
        private double _height;

        /// <summary>
        /// Static, so every instance shares it, and prices and image state carry over between
        /// openings. ShowAsync resets only the title flag and the image number.
        /// </summary>
        public static PayTrialViewModel ViewModel { get; } = new PayTrialViewModel();

        private BasePurchaseManager _purchaseManager;

        public PayTrialPopup()
        {
            InitializeComponent();

            BindingContext = ViewModel;

            // Screens narrower than 375 points get 18-point text in both labels. Any failure while
            // setting the size is ignored, so construction carries on.
            if (Sizing.WidthInPoints < 375)
            {
                try
                {
                    _label1.FontSize = _label2.FontSize = 18;
                }
                catch { }
            }

            // Any platform where App.IsiOS is false gets the Android manager; the UWP branches
            // below return before they use it.
            _purchaseManager = App.IsiOS ? (BasePurchaseManager)new IOSInAppPurchaseManager() : new AndroidInAppPurchaseManager();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Only tablets change margins; other idioms keep the margins set in XAML.
            if (Device.Idiom != TargetIdiom.Tablet)
            {
                return;
            }

            // For example, 1024x768 applies the landscape margins, and turning the device to
            // 768x1024 applies the portrait ones. A repeated size does nothing.
            if (this._width != width || this._height != height)
            {
                this._width = width;
                this._height = height;

                // A square size counts as portrait, because width must be strictly greater than
                // height.
                if (width > height)
                {
                    //We are on Landscape
                    Sizing.SetMargin(_imageMain, "300,50,300,0");
                    Sizing.SetMargin(_startTrialFrame, "100,0,100,0");
                    Sizing.SetMargin(_tocButton, "0,10,0,30");
                    Sizing.SetMargin(_ppButton, "0,10,0,30");
                }
                else
                {
                    //We are on Portrait
                    Sizing.SetMargin(_imageMain, "130,50,130,30");
                    Sizing.SetMargin(_startTrialFrame, "100,0,100,0");
                    Sizing.SetMargin(_tocButton, "0,30,0,30");
                    Sizing.SetMargin(_ppButton, "0,30,0,30");
                }
            }
        }

        /// <summary>
        /// Returns whether the popup should be pushed. If a subscription has started and this is
        /// not after registration, it opens the all-plans popup with no way back and returns false.
        /// If opening it throws, it logs and returns false. After registration, prices are loaded
        /// even for subscribed users.
        /// </summary>
        private async Task<bool> InitPage(bool isAfterRegistration)
        {
            if (StorageSubscriptions.Is_Any_SubscriptionStarted())
            {
                try
                {
                    if (!isAfterRegistration)
                    {
                        await GoToViewAllPlans(false);   //If user don't have free trial we just go to the view plans screen.
                        return false;
                    }
                }
                catch (Exception exc)
                {
                    Logger.Error("Pay trial page - error", exc);
                    return false;
                }
            }

            // UpdatePriceLabel catches its own exceptions, so a failed price fetch still lets the
            // popup open.
            await UpdatePriceLabel();

            return true;
        }

        /// <summary>
        /// Fire-and-forget wrapper for callers that cannot await; ShowAsync already catches and
        /// logs its own exceptions.
        /// </summary>
        public static async void Show(bool isAfterRegistration = false, Action callbackAfterFinish = null)
        {
            await ShowAsync(isAfterRegistration, callbackAfterFinish);
        }

        public static async Task ShowAsync(bool isAfterRegistration = false, Action callbackAfterFinish = null)
        {
            try
            {
                // Replaces ActivePopup even if an earlier instance is still on the popup stack.
                ActivePopup = new PayTrialPopup();
                ActivePopup._callbackAfterFinish = callbackAfterFinish;

                ViewModel.IsRegistrationTitle = isAfterRegistration;
                ViewModel.ActiveImageNumber = 1;

                if (!await ActivePopup.InitPage(isAfterRegistration))
                    return;

                // The second argument turns animation on only when the popup is not opened after
                // registration.
                await PopupNavigation.Instance.PushAsync(ActivePopup, !isAfterRegistration);
            }
            catch (Exception exc)
            {
                Logger.Error("Unable to open Trial Popup", exc);
            }
        }

        /// <summary>
        /// Clears ActivePopup first, then pops whatever is on top of the popup stack without
        /// animation. An empty stack returns early, and errors are ignored.
        /// </summary>
        public static async Task Hide()
        {
            ActivePopup = null;

            try
            {
                if (PopupNavigation.Instance.PopupStack.Count == 0)
                    return;

                await PopupNavigation.Instance.PopAsync(false);
            }
            catch { }
        }

        /// <summary>
        /// The loading flag is set before the fetch and cleared in finally only after success, so
        /// on any failure it stays true.
        /// </summary>
        private async Task UpdatePriceLabel()
        {
            if (IsPriceUpdated)
                return;

            try
            {
                ViewModel.IsLoadingPrice = true;

                var products = await _purchaseManager.GetProductsInfo();

                if (products == null || !products.Any())
                {
                    Logger.Error("Can't get prices from AppStore. Try again later.", null);
                    return;
                }

                // Products are matched by a case-insensitive substring of their name, and the
                // first match wins; for example, a name such as "Premium Yearly" matches "year".
                var yearlyInfo = products.FirstOrDefault(s => s.Name.ToLower().Contains("year"));
                var monthlyInfo = products.FirstOrDefault(s => s.Name.ToLower().Contains("month"));

                if (yearlyInfo == null || monthlyInfo == null)
                {
                    Logger.Error("Can't find prices for subscriptions. Please contact SoltaTix support.", null);
                    return;
                }

                // The yearly product's currency labels both prices.
                var currency = yearlyInfo.CurrencyCode;

                await Device.InvokeOnMainThreadAsync(() =>
                {
                    try
                    {
                        // MicrosPrice is in millionths, so 49990000 becomes 49.99 and, with
                        // currency code USD, is shown as "49.99 USD", using the current culture's
                        // decimal separator.
                        ViewModel.PriceAndCurrency = $"{(decimal)yearlyInfo.MicrosPrice / 1000000:0.00} {currency}";
                        ViewModel.PriceAndCurrencyYearly = ViewModel.PriceAndCurrency;
                        ViewModel.PriceAndCurrencyMonthly = $"{(decimal)monthlyInfo.MicrosPrice / 1000000:0.00} {currency}";
                    }
                    catch (Exception exc)
                    {
                        Logger.Error("Unable to set prices", exc);
                    }
                });
                // Set once the main-thread update has finished, even if the formatting inside it
                // failed, because that exception is caught within the lambda.
                IsPriceUpdated = true;
            }
            catch (Exception exc)
            {
                // Any other failure shows the full exception text in an alert.
                App.Alert(exc.ToString(), "Information", "OK");
            }
            finally
            {
                if (IsPriceUpdated)
                    ViewModel.IsLoadingPrice = false;
            }
        }

        /// <summary>
        /// canBackToTrial is passed to the all-plans popup. The request is ignored while a payment
        /// is in progress.
        /// </summary>
        private async Task GoToViewAllPlans(bool canBackToTrial)
        {
            try
            {
                if (ViewModel.IsProcessPayment)   //Don't allow user to open view plans page during process
                    return;

                await PayAllPlansPopup.Show(canBackToTrial, _callbackAfterFinish);
            }
            catch (Exception exc)
            {
                App.Error("Unable to open View all plans popup - " + exc.Message, "Oops!", "OK");
            }
        }

        async void ViewPlans_Tapped(object sender, EventArgs e)
        {
            await GoToViewAllPlans(true);
        }

        async void CloseButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The callback runs before Hide, so it fires while this popup is still on the
                // stack.
                if (ViewModel.IsProcessPayment)     //Block close while process payment in progress
                    return;

                _callbackAfterFinish?.Invoke();
                await Hide();
            }
            catch (Exception exc)
            {
                Logger.Error("Unable to close Pay trial page", exc);
            }
        }

        [HandleExceptions]
        void ActiveImage_Tapped(object sender, EventArgs e)
        {
            // Tapping cycles 1, 2, 3, then back to 1.
            if (ViewModel.ActiveImageNumber == 3)
            {
                ViewModel.ActiveImageNumber = 1;
            }
            else
            {
                ViewModel.ActiveImageNumber++;
            }
        }

        [HandleExceptions]
        void ActiveImage_SwipedLeft(object sender, SwipedEventArgs e)
        {
            // Swiping left moves forward and stops at 3 without wrapping; swiping right moves back
            // and stops at 1.
            if (ViewModel.ActiveImageNumber < 3)
            {
                ViewModel.ActiveImageNumber++;
            }
        }

        void ActiveImage_SwipedRight(object sender, SwipedEventArgs e)
        {
            if (ViewModel.ActiveImageNumber > 1)
            {
                ViewModel.ActiveImageNumber--;
            }
        }

        //Return Subscribed or not and subscriptionId
        private async Task<BasePurchaseManager.StateResult> CheckPurchasedState(bool showAlert)
        {
            // On UWP, no store call is made, so no subscription is reported.
            if (Device.RuntimePlatform == "UWP")
                return BasePurchaseManager.NoSubscription;

            try
            {
                var result = await _purchaseManager.CheckPurchasedState();
                // An Error result is turned into an exception so that it ends in the catch block,
                // which returns NoSubscription.
                if (result.Subscription == BasePurchaseManager.SubscriptionType.Error)
                    throw new Exception(result.Data);

                // Restored yearly and monthly plans are always announced; "none found" is shown
                // only when showAlert is true.
                if (result.Subscription == BasePurchaseManager.SubscriptionType.Yearly)
                    Device.BeginInvokeOnMainThread(() => { App.Alert("SoltaTix Yearly Subscription successfully restored.", "Information", "OK"); });
                else if (result.Subscription == BasePurchaseManager.SubscriptionType.Monthly)
                    Device.BeginInvokeOnMainThread(() => { App.Alert("SoltaTix Monthly Subscription successfully restored.", "Information", "OK"); });
                else if (result.Subscription == BasePurchaseManager.SubscriptionType.None && showAlert)
                    Device.BeginInvokeOnMainThread(() => { App.Alert("No subscriptions found to restore.", "Information", "OK"); });

                return result;
            }
            catch (Exception exc)
            {
                // Copied into a local so the lambda can capture it.
                var e = exc;

                if (showAlert)
                    Device.BeginInvokeOnMainThread(() => { App.Alert(e.Message, "Information", "OK"); });

                return BasePurchaseManager.NoSubscription;
            }
        }

        async void Subscribe_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (Device.RuntimePlatform == "UWP")
                {
                    // UWP unlocks without any purchase and passes isYearly false.
                    TestUnlockContentForUWP(false);
                    return;
                }

                // Set on the main thread before any store call, so Close and View Plans are
                // blocked at once.
                await Device.InvokeOnMainThreadAsync(() => { return ViewModel.IsProcessPayment = true; });

                BasePurchaseManager.StateResult result = null;
                //If any subscription was bought from another device H restore it
                result = await CheckPurchasedState(false);
                // A subscription already owned, perhaps bought on another device, is used as is;
                // only Error or None leads to buying the yearly plan.
                if (result.Subscription == BasePurchaseManager.SubscriptionType.Error || result.Subscription == BasePurchaseManager.SubscriptionType.None)
                    result = await _purchaseManager.BuyYearlySubscription();
                // A null result, such as from a cancelled purchase, is tracked as a failed
                // checkout with empty values.
                if (result == null)
                {
                    Logger.Error("Subscribe_Clicked: subscription buying process canceled", null);
                    Track("", false, "");
                    return;
                }

                Logger.Log("Subscribe_Clicked: " + result.ToString());
                Track(result.SubscriptionId, true, result.ReceiptPayload);

                // A restored subscription may be monthly: the store's plan is saved.
                var isYearly = result.Subscription == BasePurchaseManager.SubscriptionType.Yearly;
                // The current time and an empty receipt are used when the store gives no date or
                // payload.
                StorageSubscriptions.Save_InApp_Subscription(isYearly, result?.SubscriptionId, result.PurchasedDate ?? DateTime.Now, result.ReceiptPayload ?? "");
                LocalPushNotificationsService.Instance?.OnTrialStarted_SetupLocalNotification();

                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        StorageUsers.IsFreeUser = false;

                        // Passes the same plan flag for both parameters.
                        ProfilePage.ChangeMembershipPlanToPaid(isYearly, isYearly);

                        _callbackAfterFinish?.Invoke();
                        await Hide();
                    }
                    catch (Exception exc)
                    {
                        App.Alert("Error on change membership. Please restart the app.", "Error", "OK");
                        Logger.Error("Error on change membership", exc);
                    }
                });
            }
            catch (Exception exc)
            {
                App.AlertDebug("Unable to process payment", "Information", "OK");
                Logger.Error("Unable to process payment", exc);
            }
            finally
            {
                // Runs on every path, including the UWP and cancellation returns.
                Device.BeginInvokeOnMainThread(() => { ViewModel.IsProcessPayment = false; });
            }
        }

        private async void TermsAndConditionsButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Opens the page in the external browser; if that fails, an error alert with the
                // message is shown.
                await Launcher.OpenAsync("https://www.clinic-portal.example/terms-and-conditions/");
            }
            catch (Exception exc)
            {
                App.Error("Can't open web browser - " + exc.Message, "Oops!", "OK");
            }
        }

        private async void PrivacyPolicyButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                await Launcher.OpenAsync("https://www.clinic-portal.example/privacy-policy/");
            }
            catch (Exception exc)
            {
                App.Error("Can't open web browser - " + exc.Message, "Oops!", "OK");
            }
        }

        /// <summary>
        /// Public and needs no purchase: it marks the user as paid, invokes the callback and hides.
        /// Unlike a purchase, it passes false as the second membership argument.
        /// </summary>
        public void TestUnlockContentForUWP(bool isYearly = true)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                StorageUsers.IsFreeUser = false;

                ProfilePage.ChangeMembershipPlanToPaid(isYearly, false);

                _callbackAfterFinish?.Invoke();
                await Hide();
            });
        }
         
        void Track(string subscriptionId, bool success, string receiptPayload)
        {
            // Always reports the Yearly type and the yearly price string, even when a monthly plan
            // was restored.
            AC.TrackCheckout(subscriptionId, BasePurchaseManager.SubscriptionType.Yearly.ToString(), success, ViewModel.PriceAndCurrencyYearly, receiptPayload);
        }

        [HandleExceptions]
        void IBackButtonHandler.Back()
        {
            CloseButton_Clicked(null, null);
        }
    }
}
