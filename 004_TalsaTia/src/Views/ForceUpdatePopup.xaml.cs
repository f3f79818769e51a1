/*
 * Shows an update prompt as a popup, kept in the static _activePopup so that repeated Show calls
 * push it only once. Both buttons end in Hide, which clears that field so a later Show can open
 * the popup again.
 */
using System;
using System.Threading.Tasks;
using TalsaTia.Services;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ForceUpdatePopup
    {
        public static ForceUpdatePopup _activePopup;

        private static string _url;
        public ForceUpdatePopup()
        {
            InitializeComponent();
        }

        public async static Task Show()
        {
            try
            {
                // While a popup is open, Show does nothing; failures from the push are logged
                // rather than thrown.
                if (_activePopup == null)
                {
                    _activePopup = new ForceUpdatePopup();
                    await PopupNavigation.Instance.PushAsync(_activePopup);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to open update popup", e);
            }
        }

        public static void Hide()
        {
            try
            {
                _activePopup = null;

                // PopAllAsync removes every popup on the stack, not only this one.
                if (PopupNavigation.Instance.PopupStack.Count == 0)
                    return;
                PopupNavigation.Instance.PopAllAsync();
            }
            catch
            {
            }
            
        }

        private async void UpdateButton_Clicked(object sender, EventArgs e)
        {
            try
            {

                // Any platform other than iOS gets the Android address.
                bool isIos = Device.RuntimePlatform == Device.iOS;

                var url = isIos
                    ? "https://www.clinicapp.example/ios"
                    : "https://www.clinicapp.example/android";

                var success = await Launcher.TryOpenAsync(url);
                // TryOpenAsync returns false rather than throwing when nothing can open the
                // address, so the user is told to visit it by hand.
                if (!success)
                {
                    App.Error(
                        $"Unable to open browser.\nPlease go to {url} for update",
                        "Oops!", "OK");
                }
            }
            catch (Exception exception)
            {
                Logger.Error("Unable to open browser", exception);
            }
            finally
            {
                // This runs even after a logged failure, so the popup closes either way.
                Hide();
            }


        }

        private void CloseButton_Clicked(object s, EventArgs e)
        {
            Hide();
        }
    }
}
