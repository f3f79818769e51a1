/*
 * Holds the bindable state of a subscription plan screen: payment progress, loading state, yearly
 * and monthly price text, and trial-dependent yearly wording. Each setter returns early when the
 * value is unchanged. Otherwise it raises change notifications for the property and for every
 * computed property derived from it. This lets bindings on the inverse flags and label texts
 * refresh together.
 */
using System;
using TalsaTia.Models;
using TalsaTia.Services;
using TalsaTia.ViewModels;

namespace TalsaTia.Views
{
    public class PayAllPlansViewModel : ViewModelBase
    {
        private bool _isProcessPayment;
        /// <summary>
        /// Shown as-is until a price string is assigned.
        /// </summary>
        private string _priceAndCurrencyYearly = "<Not loaded>";
        private string _priceAndCurrencyMonthly = "<Not loaded>";

        public bool IsProcessPayment
        {
            get => _isProcessPayment;

            set
            {
                if (_isProcessPayment == value)
                {
                    return;
                }

                _isProcessPayment = value;

                // The inverse flag is notified here because it has no setter of its own.
                OnPropertyChanged(nameof(IsSubscribeButtonVisible));
                OnPropertyChanged(nameof(IsProcessPayment));
            }
        }

        public bool IsSubscribeButtonVisible => !IsProcessPayment;

        public string PriceAndCurrencyYearly
        {
            get => _priceAndCurrencyYearly;

            set
            {
                // Ordinal comparison, so only an exact character match skips the notification.
                if (string.Equals(_priceAndCurrencyYearly, value, StringComparison.Ordinal))
                {
                    return;
                }

                _priceAndCurrencyYearly = value;

                OnPropertyChanged(nameof(PriceAndCurrencyYearly));
            }
        }

        public string PriceAndCurrencyMonthly
        {
            get => _priceAndCurrencyMonthly;

            set
            {
                if (string.Equals(_priceAndCurrencyMonthly, value, StringComparison.Ordinal))
                {
                    return;
                }

                _priceAndCurrencyMonthly = value;

                OnPropertyChanged(nameof(PriceAndCurrencyMonthly));
            }
        }

        private bool _isLoadingPrice;

        public bool IsLoadingPrice
        {
            get => _isLoadingPrice;

            set
            {
                if (_isLoadingPrice == value)
                {
                    return;
                }

                _isLoadingPrice = value;

                // IsPriceLoaded is derived, so it is notified alongside the flag it mirrors.
                OnPropertyChanged(nameof(IsPriceLoaded));
                OnPropertyChanged(nameof(IsLoadingPrice));
            }
        }

        public bool IsPriceLoaded => !IsLoadingPrice;


        /// <summary>
        /// Starts true, so the trial wording is shown until the flag is set false.
        /// </summary>
        private bool _isTrialAvailable = true;

        public bool IsTrialAvailable
        {
            get => _isTrialAvailable;

            set
            {
                if (_isTrialAvailable == value)
                {
                    return;
                }

                _isTrialAvailable = value;

                // Both yearly texts depend on this flag, so they are re-notified with it.
                OnPropertyChanged(nameof(YearlyBlockabel));
                OnPropertyChanged(nameof(YearlyCancelAnytimeText));
                OnPropertyChanged(nameof(IsTrialAvailable));
            }
        }

        public string YearlyBlockabel => IsTrialAvailable ? "Yearly (starts with 7-day free trial)" : "Yearly";

        public string YearlyCancelAnytimeText =>
            IsTrialAvailable
                ? "Cancel anytime during trial and you won't be charged."
                : "Recurring billing. Cancel anytime.";

        /// <summary>
        /// Recomputed on every read and never raised as changed, so bindings see only the value
        /// read at binding time.
        /// </summary>
        public int ReviewsCount => SharedRoutines.GetReviewsReleasedSinceStart();
    }
}
