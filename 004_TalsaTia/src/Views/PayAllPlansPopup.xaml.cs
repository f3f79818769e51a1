using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MediaManager;
using MethodBoundaryAspect.Fody.Attributes;
using Microsoft.AppCenter.Crashes;
using TalsaTia.Services;
using Rg.Plugins.Popup.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PayAllPlansPopup : PopupPage, IBackButtonHandler
    {
        private bool _isPriceUpdated;
        private static bool _isFromTrial;
        private Action _callbackAfterFinish;
        private static PayAllPlansPopup _activePopup;
        private double _width;
        private double _height;

        private BasePurchaseManager _purchaseManager;

        readonly Color Selected = Color.FromHex("#5694AE");
        readonly Color Gray = Color.FromHex("#E0E2E7");

        public PayAllPlansPopup()
        {
            InitializeComponent();
            BindingContext = ViewModel;

            _purchaseManager = App.IsiOS ? new IOSInAppPurchaseManager() : (BasePurchaseManager)new AndroidInAppPurchaseManager();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (Device.Idiom != TargetIdiom.Tablet)
                return;

            if (_width != width || _height != height)
            {
                _width = width;
                _height = height;

                if (width > height)
                {
                    Sizing.SetMargin(_yearlyGrid, "180,40,180,0");
                    Sizing.SetMargin(_monthlyGrid, "180,10,180,0");
                    Sizing.SetMargin(_imagePeopleSay, "220,70,220,0");
                }
                else
                {
                    Sizing.SetMargin(_yearlyGrid, "80,40,80,0");
                    Sizing.SetMargin(_monthlyGrid, "80,10,80,0");
                    Sizing.SetMargin(_imagePeopleSay, "120,70,120,0");
                }
            }
        }

#if REPEATED_PIECE // kept out: Show, Hide and UpdatePriceLabel are built from PayAllPlansPopup.Plans.cs
        public static Task Show(bool isFromTrial, Action callbackAfterFinish = null)
        {
            _isFromTrial = isFromTrial;
            _activePopup = new PayAllPlansPopup();
            _activePopup._callbackAfterFinish = callbackAfterFinish;
            return Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(_activePopup, true);
        }

        public static Task Hide()
        {
            if (_activePopup == null)
                return Task.CompletedTask;

            var popup = _activePopup;
            _activePopup = null;

            return Rg.Plugins.Popup.Services.PopupNavigation.Instance.RemovePageAsync(popup, true);
        }

        private async Task UpdatePriceLabel()
        {
            try
            {
                if (_isPriceUpdated) return;

                var isSuccessMonthly = await _purchaseManager.GetPriceAndCurrencyStrSkuMonthly();
                var isSuccessYear = await _purchaseManager.GetPriceAndCurrencyStrSkuYear();
                if (isSuccessMonthly && isSuccessYear)
                    _isPriceUpdated = true;
            }
            catch (Exception e)
            {
                App.Error("Can not get price and currency from app store", "Error!");
                Crashes.TrackError(e, new Dictionary<string, string> { { "Message", App.LogTitle + " - Get price and currency from app store" + e.Message } });
            }
        }
#endif

        private async void CloseButton_Clicked(object sender, EventArgs e)
        {
            if (ViewModel.IsProcessPayment) return;
            await Hide();
            _callbackAfterFinish?.Invoke();
        }

#if REPEATED_PIECE // kept out: CheckPurchasedState is built from PayAllPlansPopup.Plans.cs, ProcessPayment from PayAllPlansPopup.Payment.cs
        [LogCall]
        private async Task<BasePurchaseManager.StateResult> CheckPurchasedState(bool showAlert, bool isUpgradeToYear)
        {
            var checkResult = await _purchaseManager.CheckPurchasedStateAsync();
            AC.TrackVerifyReceipt(BasePurchaseManager.PurchaseType.General.ToString(), checkResult.Status.ToString(), checkResult.ExpirationDate.GetValueOrDefault());
            if (checkResult.Status == BasePurchaseManager.StateResult.ResultStatus.Purchased)
            {
                var dialogResult = showAlert && !isUpgradeToYear ? await App.Alert($"You are already subscribed. Your subscription last until {checkResult.ExpirationDate.GetValueOrDefault().LocalDateTime.ToString("MM/dd/yyyy hh:mm:ss tt")} [{TimeZoneInfo.Local.DisplayName}]. Do you want to subscribe to a new plan?", App.LogTitle + " - Payment", "OK", "Cancel") : DialogResult.Yes;

                if (dialogResult == DialogResult.Yes && !isUpgradeToYear)
                    dialogResult = await _purchaseManager.CancelSubscriptionDialog()
                        ? DialogResult.Yes
                        : DialogResult.No;

                checkResult = dialogResult == DialogResult.Yes ? new BasePurchaseManager.StateResult() : checkResult;
            }

            if (checkResult.Status == BasePurchaseManager.StateResult.ResultStatus.Error)
            {
                var dialogResult = await App.Alert("Can not get result of purchase", App.LogTitle + " - Payment", "OK", "Try Again");

                if (dialogResult == DialogResult.No)
                    checkResult = await CheckPurchasedState(showAlert, isUpgradeToYear);
            }

            return checkResult;
        }

        [LogCall]
        private async Task ProcessPayment(bool isYearSubscription)
        {
            try
            {
                if (ViewModel.IsProcessPayment) return;
                ViewModel.IsProcessPayment = true;

                CrossMediaManager.Current.Pause();

                var checkResult = await CheckPurchasedState(true, ViewModel.IsUpgradeToYear);

                if (checkResult.Status != BasePurchaseManager.StateResult.ResultStatus.None)
                {
                    ViewModel.IsProcessPayment = false;
                    return;
                }

                var result = await (isYearSubscription
                    ? _purchaseManager.BuyYearSubscriptionAsync()
                    : _purchaseManager.BuyMonthlySubscriptionAsync());

                if (result.Status == BasePurchaseManager.StateResult.ResultStatus.Purchased)
                {
                    Track(BasePurchaseManager.ProductIdMonthly, isYearSubscription, true, result.ReceiptPayload);
                    await ServiceManager.MyProfileResource.UpdateSubscription(isYearSubscription ? "Yearly" : "Monthly");
                    await Hide();

                    await SuccessPagePopup.Show();

                    _callbackAfterFinish?.Invoke();
                }
                else if (result.Status == BasePurchaseManager.StateResult.ResultStatus.Error)
                {
                    if (result.Message.Contains("already owned"))
                    {
                        checkResult = await CheckPurchasedState(true, ViewModel.IsUpgradeToYear);

                        if (checkResult.Status == BasePurchaseManager.StateResult.ResultStatus.Purchased)
                        {
                            Track(BasePurchaseManager.ProductIdMonthly, isYearSubscription, true, result.ReceiptPayload);
                            await ServiceManager.MyProfileResource.UpdateSubscription(isYearSubscription ? "Yearly" : "Monthly");
                            await Hide();
                            _callbackAfterFinish?.Invoke();
                        }
                        else
                        {
                            Track(BasePurchaseManager.ProductIdMonthly, isYearSubscription, false, result.ReceiptPayload);
                            await App.Alert(App.PaymentFailMessage + result.Message + "'", App.LogTitle, "OK");
                        }
                    }
                    else
                    {
                        Track(BasePurchaseManager.ProductIdMonthly, isYearSubscription, false, result.ReceiptPayload);

                        await App.Alert(message: App.PaymentFailMessage + result.Message + "'", title: App.LogTitle, "OK");
                        await Hide();
                    }
                }
                ViewModel.IsProcessPayment = false;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string> { { "Message", App.LogTitle + " - Process payment " + ex.Message } });
                ViewModel.IsProcessPayment = false;
            }
        }
#endif

        private async void TermsAndConditionsButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (ViewModel.IsProcessPayment) return;
                await Launcher.OpenAsync("https://www.provider.example/terms-and-conditions/");
            }
            catch (Exception exception)
            {
                App.Error("Can't open web browser - " + exception.Message, "Oops!", "OK");
            }
        }

        private async void PrivacyPolicyButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (ViewModel.IsProcessPayment) return;
                await Launcher.OpenAsync("https://www.provider.example/privacy-policy/");
            }
            catch (Exception exception)
            {
                App.Error("Can't open web browser - " + exception.Message, "Oops!", "OK");
            }
        }

        private async void MonthlySubscribe_Tapped(object sender, EventArgs e)
        {
            await ProcessPayment(false);
        }

        private async void YearlySubscribe_Tapped(object sender, EventArgs e)
        {
            await ProcessPayment(true);
        }

        void Track(string subscriptionId, bool isYearSubscription, bool success, string receiptPayload)
        {
            if (isYearSubscription)
                AC.TrackCheckout(subscriptionId, BasePurchaseManager.SubscriptionType.Yearly.ToString(), success, ViewModel.PriceAndCurrencyYearly, receiptPayload);
            else
                AC.TrackCheckout(subscriptionId, BasePurchaseManager.SubscriptionType.Monthly.ToString(), success, ViewModel.PriceAndCurrencyMonthly, receiptPayload);
        }

        [HandleExceptions]
        void IBackButtonHandler.Back()
        {
            HandleBack();
        }
    }
}
