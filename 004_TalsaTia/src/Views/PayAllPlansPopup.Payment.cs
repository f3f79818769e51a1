/*
 * Runs a subscription purchase from the popup. It first asks CheckPurchasedState whether a
 * subscription already exists, and starts a yearly or monthly store purchase only when that check
 * reports Error or None. A non-null result is tracked, saved through StorageSubscriptions and used
 * to unlock content on the main thread. A null result is tracked as unsuccessful and ends the
 * call. ViewModel.IsProcessPayment acts as a busy flag: it is checked on entry, set on iOS and
 * cleared on the main thread in finally, and UWP skips the store flow entirely.
 */
using System;
using System.Threading.Tasks;
using Plugin.StoreReview;
using Rg.Plugins.Popup.Extensions;
using Plugin.InAppBilling;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TalsaTia.Services;
using TalsaTia.Models;
using TalsaTia.ViewModels;

namespace TalsaTia.Views
{
    public partial class PayAllPlansPopup : PopupPage, IBackButtonHandler
    {
        public async Task ProcessPayment(bool isYearSubscription)
        {
            try
            {
                Logger.SubmitEvent("ProcessPayment-PayTrialAndAllPlansPopup-start");
                // While the busy flag is set, the call returns at once instead of starting another
                // store request.
                if (ViewModel.IsProcessPayment)
                {
                    Logger.SubmitEvent("ProcessPayment-PayTrialAndAllPlansPopup-ViewModelIsProcessPayment = true");
                    return;
                }
                if (Device.RuntimePlatform == "UWP")
                {
                    new PayTrialPopup().TestUnlockContentForUWP(false);
                    Logger.SubmitEvent("ProcessPayment-PayTrialAndAllPlansPopup-RuntimePlatform-UWP");
                    return;
                }

                // The flag is written on the UI thread because its setter raises PropertyChanged
                // for bound controls, and it is set only when running on iOS.
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    if (App.IsiOS)
                    {
                        ViewModel.IsProcessPayment = true;
                    }
                });
                
                var stateResult = await CheckPurchasedState(false, isYearSubscription);

                var subscriptionType = stateResult.Subscription;
                // Any other reported type, such as Yearly, skips buying and reuses the existing
                // state as the purchase result.
                if (subscriptionType == BasePurchaseManager.SubscriptionType.Error ||
                    subscriptionType == BasePurchaseManager.SubscriptionType.None)
                {
                    if (isYearSubscription)
                    {
                        stateResult = await _purchaseManager.BuyYearlySubscription();
                    }
                    else
                    {
                        stateResult = await _purchaseManager.BuyMonthlySubscription();
                    }
                }

                // Reached when the store purchase returns nothing; Track then records the plan
                // tapped with empty id, empty payload and false for success.
                if (stateResult == null)
                {
                    Logger.Error("ProcessPayment: subscription buying process canceled");
                    Logger.SubmitEvent("ProcessPayment-PayTrialAndAllPlansPopup-SubscriptionTypeIsNull");
                    Track("", isYearSubscription, false, "");
                    return;
                }

                Logger.Log($"{nameof(ProcessPayment)}: {stateResult}");
                Logger.SubmitEvent("ProcessPayment-PayTrialAndAllPlansPopup-SubscriptionTypeIsNull-NO");
                // A restored subscription may be the other plan than the one tapped: the store's plan is saved.
                var isYearly = stateResult.Subscription == BasePurchaseManager.SubscriptionType.Yearly;
                Track(stateResult.SubscriptionId, isYearly, true, stateResult.ReceiptPayload);

                // A missing purchase date falls back to the current time and a missing receipt to
                // an empty string.
                StorageSubscriptions.Save_InApp_Subscription(isYearly,
                    stateResult.SubscriptionId, stateResult.PurchasedDate ?? DateTime.Now, stateResult.ReceiptPayload ?? "");

                await Device.InvokeOnMainThreadAsync(() => UnlockContent(isYearly));
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed here, so the caller never sees them, and
                // finally still clears the flag.
                App.AlertDebug("Unable to process payment in ViewAllPlans", "Information", "OK");
                Logger.Error("Unable to process payment in ViewAllPlans", ex);
                Logger.SubmitEvent("ProcessPayment-PayTrialAndAllPlansPopup-Exception");
            }
            finally
            {
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    // Any failure while clearing the flag is ignored so the finally block cannot
                    // throw out of the method.
                    try
                    {
                        ViewModel.IsProcessPayment = false;
                    }
                    catch
                    {
                        // ignored
                    }
                });
            }
        }
    }
}
