/*
 * Shows an offline notice whenever the shared view model reports no internet access, and removes
 * it once access returns. Init subscribes once to connectivity changes, and each change reruns
 * CheckInternet, which routes to Show or Hide. The displayed popup is held in a static field, and
 * changes to the popup stack are marshalled onto the main thread.
 */
using TalsaTia.Services;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OfflinePopup : PopupPage
    {
        /// <summary>
        /// Guards Init so the connectivity handler is attached only once.
        /// </summary>
        public static bool _isInitialized;
        /// <summary>
        /// Popup last scheduled by Show; while null, Hide does nothing.
        /// </summary>
        public static OfflinePopup _activePopup;
        public OfflinePopup()
        {
            InitializeComponent();
            BindingContext = ViewModel;
        }

        static void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            Logger.Log($"NETWORK CONNECTION CHANGED:\r\n\t{e}", null, "INFO");
            // Passing true lets a lost connection raise the notice without any caller asking.
            CheckInternet(true);
        }
        public static void Init()
        {
            if (_isInitialized)
            {
                return;
            }
            _isInitialized = true;
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            CheckInternet(true);
        }

        public static bool CheckInternet(bool showPopup = true)
        {
            if (!ViewModel.CheckInternetAccess())
            {
                if (showPopup)
                {
                    Show();
                }
                return false;
            }
            Hide();
            return true;
        }

        public static void Show()
        {
            if (_activePopup != null)
            {
                // Schedules removal of the earlier notice before the new push is queued.
                Hide();
            }
            Device.BeginInvokeOnMainThread(() => {
                _activePopup = new OfflinePopup();
                PopupNavigation.Instance.PushAsync(_activePopup);
            });
        }

        public static void Hide()
        {
            if (_activePopup == null)
            {
                return;
            }
            try
            {
                // Cleared before the queued pop runs, so repeated calls return early instead of
                // queueing more pops.
                _activePopup = null;
                Device.BeginInvokeOnMainThread(() => {
                    if (PopupNavigation.Instance.PopupStack.Count == 0)
                    {
                        return;
                    }
                    // Pops every popup on the stack, not only this one.
                    PopupNavigation.Instance.PopAllAsync();
                });
            }
            catch (Exception ex)
            {
                Logger.Error("OfflinePopup.Hide exception", ex);
            }
        }

        void Popup_Tapped(object sender, EventArgs e)
        {
            try
            {
                Hide();
            }
            catch (Exception ex)
            {
                Logger.Error("OfflinePopup.Popup_Tapped exception", ex);
            }
        }

        /// <summary>
        /// One shared instance, so every popup and CheckInternet read the same state.
        /// </summary>
        public static OfflinePopupViewModel ViewModel { get; } = new OfflinePopupViewModel();
    }
}
