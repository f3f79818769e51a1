using Newtonsoft.Json.Linq;
using TalsaTia.APIClient;
using TalsaTia.Models;
using TalsaTia.Services;
using Rg.Plugins.Popup.Services;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    public partial class PayAllPlansPopup : Rg.Plugins.Popup.Pages.PopupPage, IBackButtonHandler
    {
        public static PayAllPlansViewModel ViewModel { get; } = new PayAllPlansViewModel();

        public static async Task Show( bool isFromTrial = false, Action callbackAfterFinish = null)
        {
            try
            {
                // The trial flag and static state are set before any previous popup is hidden, so
                // a second call replaces the first instead of stacking on it.
                _isFromTrial = isFromTrial;                
                ViewModel.IsTrialAvailable = !StorageSubscriptions.Is_Any_SubscriptionStarted();
                Logger.Log($"PayAllPlansPage.Show: IsTrialAvailable={ViewModel.IsTrialAvailable}", level: "INFO");
                // Only one instance is shown at a time; an earlier one is closed before the new
                // one is created.
                if (_activePopup != null)
                    await Hide();
                _activePopup = new PayAllPlansPopup
                {
                    _callbackAfterFinish = callbackAfterFinish
                };
                // Prices are loaded before the popup is pushed, so it appears with either the
                // final prices or the loading state.
                await _activePopup.UpdatePriceLabel();
                await Device.InvokeOnMainThreadAsync(async () =>
                    {
                        try
                        {
                            await PopupNavigation.Instance.PushAsync(_activePopup);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("PayAllPlansPopup.Show", ex);
                        }
                    });
            }
            catch (Exception ex)
            {
                AsyncErrorHandler.HandleException(ex);
                Debug.WriteLine(ex.ToString());                
            }
        }


        public static async Task Hide()
        {
            try
            {
                // The static reference is cleared before popping, so a new Show never sees a popup
                // that is half closed.
                _activePopup = null;
                if (PopupNavigation.Instance.PopupStack.Count != 0)
                {
                    // PopAllAsync removes every popup on the stack, including any PayTrialPopup,
                    // so its static reference is cleared as well.
                    await PopupNavigation.Instance.PopAllAsync(false);

                    PayTrialPopup.ActivePopup = null;
                }
            }
            catch
            {
            }
        }

#if REPEATED_PIECE // kept out: the constructor built is PayAllPlansPopup.xaml.cs's, which also sets the binding context and the purchase manager
        public PayAllPlansPopup()
        {
            InitializeComponent();
        }
#endif

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void HandleBack()
        {
            CloseButton_Clicked(null,null);
        }


        async Task UpdatePriceLabel()
        {
            // Prices are fetched at most once per run, because the flag is never reset and also
            // gates the reuse branch.
            if (_isPriceUpdated)
                return;
            try
            {                
                await Device.InvokeOnMainThreadAsync(() => ViewModel.IsLoadingPrice = true);

                // Prices already loaded by PayTrialPopup are reused only when both strings are
                // non-empty; otherwise the store is queried.
                if (!string.IsNullOrEmpty(PayTrialPopup.ViewModel.PriceAndCurrencyYearly) && 
                    !string.IsNullOrEmpty(PayTrialPopup.ViewModel.PriceAndCurrencyMonthly) )
                {
                    _isPriceUpdated = true;
                    await Device.InvokeOnMainThreadAsync(() =>
                    {
                        ViewModel.PriceAndCurrencyYearly = PayTrialPopup.ViewModel.PriceAndCurrencyYearly;
                        ViewModel.PriceAndCurrencyMonthly = PayTrialPopup.ViewModel.PriceAndCurrencyMonthly;
                    });
                    return;
                }


                var data = await _purchaseManager.GetProductsInfo();
                if (data == null || !data.Any())
                {
                    Logger.Error("Can't get subscription prices from AppStore. Please try again later.");
                    return;
                }
                // Products are matched by a case-insensitive "year" or "month" in their names. The
                // first match wins, and both must be found or no price is shown.
                var yearly = data.FirstOrDefault(s => s.Name.ToLower().Contains("year"));
                var monthly = data.FirstOrDefault(s => s.Name.ToLower().Contains("month"));
                if (yearly == null || monthly == null)
                {
                    Logger.Error("Can't find prices for subscriptions. Please contact SoltaTix support.");
                    return;
                }
                // Both labels use the yearly product's currency code, on the assumption that the
                // store reports one currency for both plans.
                var currency = yearly.CurrencyCode;

                await Device.InvokeOnMainThreadAsync(() =>
                {
                    // MicrosPrice is in millionths of a currency unit, so dividing by 1000000
                    // gives the display price, e.g. 4990000 becomes "4.99" followed by the
                    // currency code.
                    ViewModel.PriceAndCurrencyMonthly = $"{((decimal)monthly.MicrosPrice / 1000000):0.00} {currency}";
                    ViewModel.PriceAndCurrencyYearly = $"{((decimal)yearly.MicrosPrice / 1000000):0.00} {currency}";

                });
                _isPriceUpdated = true;

            }
            catch (Exception)
            {
            }
            finally
            {
                // The loading flag is cleared only after prices are set. On any failure or early
                // return it stays true, so the popup keeps showing the loading state.
                if (_isPriceUpdated)
                Device.BeginInvokeOnMainThread(() => ViewModel.IsLoadingPrice = false);
            }
        }

        [LogCall]
        async Task<BasePurchaseManager.StateResult> CheckPurchasedState(bool showAlert = false, bool isUpgradeToYear = false)
        {
            // On UWP the store is never queried and the user is treated as having no subscription.
            if (Device.RuntimePlatform == "UWP")
                return BasePurchaseManager.NoSubscription;

            try
            {
                
                var state = await _purchaseManager.CheckPurchasedState();
                if (state.Subscription == BasePurchaseManager.SubscriptionType.Error)
                    throw new Exception(state.Data);


                if (state.Subscription == BasePurchaseManager.SubscriptionType.Yearly)
                {
                    Device.BeginInvokeOnMainThread(() => App.Alert("SoltaTix Yearly Subscription successfully restored.", "Information", "OK"));
                    return state;
                }

                if (state.Subscription == BasePurchaseManager.SubscriptionType.Monthly)
                {
                    // An existing monthly plan counts as an error when upgrading to yearly. That
                    // routes to the catch, which returns NoSubscription and, if showAlert is set,
                    // shows state.Data.
                    if (isUpgradeToYear)
                        throw new Exception(state.Data);

                    Device.BeginInvokeOnMainThread(() =>
                        App.Alert("SoltaTix Monthly Subscription successfully restored.", "Information", "OK"));
                    return state;
                }

                // The "nothing to restore" message appears only when the caller asked for alerts;
                // yearly and monthly results always alert.
                if (state.Subscription == BasePurchaseManager.SubscriptionType.None && showAlert)
                    Device.BeginInvokeOnMainThread(() => App.Alert("No subscriptions found to restore.", "Information", "OK"));

                return state;
            }
            catch (Exception ex)
            {
               
                if (showAlert)
                    Device.BeginInvokeOnMainThread(() => App.Alert(ex.Message, "Information", "OK"));
                return BasePurchaseManager.NoSubscription;
            }


        }


        /// <summary>
        /// Runs only after ProcessPayment has a purchase or a restored subscription from the store.
        /// </summary>
        [LogCall]
        async Task UnlockContent(bool isYearSubscription)
        {
            try
            {

                // The user is marked as paid before the callback runs and the popup hides, so
                // callers see the new state.
                StorageUsers.IsFreeUser = false;
                ProfilePage.ChangeMembershipPlanToPaid(isYearSubscription, false);
                _callbackAfterFinish?.Invoke();             

                await Hide();
            }
            catch (Exception ex)
            {
                App.AlertDebug("Unable to change membership on ProcessPayment" + ex.ToString(), "Information", "OK");
                
                Logger.Error("Unable to change membership on ProcessPayment", ex);

                
            }
        }
    }
}
