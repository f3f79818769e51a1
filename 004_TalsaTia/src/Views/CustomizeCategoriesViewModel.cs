/*
 * Holds the state of the category customization page, which looks one way after login and another
 * when opened from settings. The computed properties have no setters, so the IsFromSettings and
 * IsButtonEnabled setters raise their names themselves.
 */
using TalsaTia.ViewModels;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class CustomizeCategoriesViewModel : ViewModelBase
    {
        private bool isFromSettings;
        /// <summary>
        /// Declared new, so code holding a ViewModelBase reference does not reach this property or
        /// its notifications.
        /// </summary>
        public new bool IsFromSettings
        {
            get => isFromSettings;
            set
            {
                if (isFromSettings == value)
                {
                    return;
                }

                isFromSettings = value;
                OnPropertyChanged(nameof(HeaderColor));
                OnPropertyChanged(nameof(SubtitleColor));
                OnPropertyChanged(nameof(IsAfterLoginPage));
                OnPropertyChanged(nameof(HeaderAlign));
                OnPropertyChanged(nameof(SubtitleAlign));
                OnPropertyChanged(nameof(IsFromSettings));
            }
        }

        /// <summary>
        /// The default false gives the after-login look: white, start-aligned text. From settings
        /// the text is black and grey, and centred.
        /// </summary>
        public Color HeaderColor => !IsFromSettings ? Color.White : Color.Black;
        public Color SubtitleColor => !IsFromSettings ? Color.White : Color.FromHex("#6B7587");
        public bool IsAfterLoginPage => !IsFromSettings;
        /// <summary>
        /// A disabled button shows at half opacity, 0.5.
        /// </summary>
        public double ButtonOpacity => IsButtonEnabled ? 1 : 0.5;
        public bool IsButtonEnabled
        {
            get => isButtonEnabled;
            set
            {
                if (isButtonEnabled == value)
                {
                    return;
                }

                isButtonEnabled = value;
                OnPropertyChanged(nameof(ButtonOpacity));
                OnPropertyChanged(nameof(IsButtonEnabled));
            }
        }

        public LayoutOptions HeaderAlign => !IsFromSettings ? LayoutOptions.Start : LayoutOptions.Center;
        public TextAlignment SubtitleAlign => !IsFromSettings ? TextAlignment.Start : TextAlignment.Center;

        bool isButtonEnabled = true;
    }
}
