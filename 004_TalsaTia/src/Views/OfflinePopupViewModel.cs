/*
 * Reads the device's network state for an offline popup. CheckInternetAccess sets IsConnected and
 * a user-facing Message, and both setters raise change notifications only when the value really
 * changes. When the device is online, Message is left as it was.
 */
using Xamarin.Essentials;
using TalsaTia.ViewModels;

namespace TalsaTia.Views
{
    public class OfflinePopupViewModel : ViewModelBase
    {
        public bool IsConnected
        {
            get => isConnected;
            private set
            {
                if (isConnected == value) return;
                isConnected = value;
                OnPropertyChanged(nameof(IsConnected));
            }
        }

        /// <summary>
        /// Starts true, so the popup counts as connected until CheckInternetAccess first runs.
        /// </summary>
        bool isConnected = true;

        public string Message
        {
            get => _message;
            set
            {
                if (string.Equals(_message, value, System.StringComparison.Ordinal)) return;
                _message = value;
                OnPropertyChanged(nameof(Message));
            }

        }

        string _message = "You're offline now";

        public bool CheckInternetAccess()
        {
            // Resetting to false first means only the Internet case ends connected. For example,
            // Local leaves false with "Please connect to the Internet".
            IsConnected = false;
            switch (Xamarin.Essentials.Connectivity.NetworkAccess)
            {
                case NetworkAccess.ConstrainedInternet:
                    Message = "Limited Internet access";
                    break;
                case NetworkAccess.Local:
                    Message = "Please connect to the Internet";
                    break;
                case NetworkAccess.None:
                case NetworkAccess.Unknown:
                    Message = "You're offline now";
                    break;
                case NetworkAccess.Internet:
                    IsConnected = true;
                    break;
                default:
                    Message = "Unknown network access type";
                    break;
            }

            return IsConnected;
        }
    }
}
