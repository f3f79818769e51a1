/*
 * Holds the bindable state for a payment popup: a busy flag, a price-loading flag, three price
 * strings, a title choice and a three-step image carousel with bullet colors. Each setter returns
 * early when the value is unchanged. Otherwise it raises PropertyChanged for itself and for every
 * computed property derived from it, so bound views refresh the inverse flags, the image and the
 * bullet colors together.
 */
using Xamarin.Forms;
using TalsaTia.Services;
using TalsaTia.ViewModels;

namespace TalsaTia.Views
{
    public class PayTrialViewModel : ViewModelBase
    {
        /// <summary>
        /// Initial price text, shown until PriceAndCurrency is assigned.
        /// </summary>
        private string _priceAndCurrency = "129.99 USD";
        private bool _isProcessPayment;

        public bool IsProcessPayment
        {
            get => _isProcessPayment;
            set
            {
                // Skipping equal values avoids redundant notifications; a change also notifies
                // IsSubscribeButtonVisible, which is always the inverse.
                if (_isProcessPayment == value)
                {
                    return;
                }
                _isProcessPayment = value;
                OnPropertyChanged(nameof(IsSubscribeButtonVisible));
                OnPropertyChanged(nameof(IsProcessPayment));
            }
        }

        public bool IsSubscribeButtonVisible => !IsProcessPayment;

        public string PriceAndCurrency
        {
            get => _priceAndCurrency;
            set
            {
                // Ordinal comparison means only an exact text match skips notification; two nulls
                // also count as equal.
                if (string.Equals(_priceAndCurrency, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                _priceAndCurrency = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts null, unlike the single price field, so bindings show nothing until a value is
        /// assigned.
        /// </summary>
        private string _priceAndCurrencyYearly;

        public string PriceAndCurrencyYearly
        {
            get => _priceAndCurrencyYearly;
            set
            {
                if (string.Equals(_priceAndCurrencyYearly, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                _priceAndCurrencyYearly = value;
                OnPropertyChanged();
            }
        }

        private string _priceAndCurrencyMonthly;

        public string PriceAndCurrencyMonthly
        {
            get => _priceAndCurrencyMonthly;
            set
            {
                if (string.Equals(_priceAndCurrencyMonthly, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                _priceAndCurrencyMonthly = value;
                OnPropertyChanged();
            }
        }

        private bool _isLoadingPrice;

        public bool IsLoadingPrice
        {
            get => _isLoadingPrice;
            set
            {
                if (_isLoadingPrice == value) return;
                _isLoadingPrice = value;
                // IsPriceLoaded has no backing field, so it is refreshed only through this
                // notification.
                OnPropertyChanged(nameof(IsPriceLoaded));
                OnPropertyChanged(nameof(IsLoadingPrice));
            }
        }

        public bool IsPriceLoaded => !IsLoadingPrice;

        /// <summary>
        /// Computed inverse of IsRegistrationTitle, kept current by that property's setter.
        /// </summary>
        public bool IsDefaultTitle => !IsRegistrationTitle;

        private bool _isRegistrationTitle;


        public bool IsRegistrationTitle
        {
            get => _isRegistrationTitle;
            set
            {
                if (_isRegistrationTitle == value)
                {
                    return;
                }

                _isRegistrationTitle = value;
                OnPropertyChanged(nameof(IsDefaultTitle));
                OnPropertyChanged(nameof(IsRegistrationTitle));
            }
        }

        /// <summary>
        /// Recomputed on every read, but no setter raises a notification for it, so a binding keeps
        /// the first value it reads.
        /// </summary>
        public string NumberOfReviews => $"{SharedRoutines.GetReviewsReleasedSinceStart()}";

        private static readonly Color BulletSelectedColor = Color.FromHex("#014D6E");
        private static readonly Color BulletDisabledColor = Color.FromHex("#E6EFF3");

        /// <summary>
        /// Starts at 1, so the first image and first bullet are selected initially.
        /// </summary>
        private int _activeImageNumber = 1;

        public int ActiveImageNumber
        {
            get => _activeImageNumber;
            set
            {
                if (_activeImageNumber == value)
                {
                    return;
                }

                _activeImageNumber = value;
                // One change raises five notifications; for example, moving from 1 to 2 makes
                // ActiveImage checkout_trial2, turns Bullet1 disabled and Bullet2 selected.
                OnPropertyChanged(nameof(ActiveImage));
                OnPropertyChanged(nameof(Bullet1Color));
                OnPropertyChanged(nameof(Bullet2Color));
                OnPropertyChanged(nameof(Bullet3Color));
                OnPropertyChanged(nameof(ActiveImageNumber));
            }
        }

        public ImageSource ActiveImage
        {
            get
            {
                // The strings convert implicitly to an ImageSource. Values outside 1–3, such as 0
                // or 4, fall back to the first image while no bullet shows as selected.
                switch (ActiveImageNumber)
                {
                    case 1:
                        return "checkout_trial1";
                    case 2:
                        return "checkout_trial2";
                    case 3:
                        return "checkout_trial3";
                    default:
                        return "checkout_trial1";
                }
            }
        }

        /// <summary>
        /// For values 1–3 exactly one of the three bullets gets the selected color.
        /// </summary>
        public Color Bullet1Color => (ActiveImageNumber == 1) ? BulletSelectedColor : BulletDisabledColor;

        public Color Bullet2Color => (ActiveImageNumber == 2) ? BulletSelectedColor : BulletDisabledColor;

        public Color Bullet3Color => (ActiveImageNumber == 3) ? BulletSelectedColor : BulletDisabledColor;


        /// <summary>
        /// Empty constructor; all initial state comes from the field initializers.
        /// </summary>
        public PayTrialViewModel()
        {
        }
    }
}
