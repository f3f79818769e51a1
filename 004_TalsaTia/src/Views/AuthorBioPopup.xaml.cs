/*
 * Shows an author bio in a popup bound to one shared static view model: Show resets that model,
 * fetches the bio on a background thread and pushes a new popup, and the OK handler pops every
 * open popup.
 */
using FFImageLoading.Forms;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AuthorBioPopup
    {
        public static AuthorBioViewModel ViewModel { get; set; } = new AuthorBioViewModel();
        public static AuthorBioPopup _activePopup = null;

        public AuthorBioPopup()
        {
            InitializeComponent();
            BindingContext = ViewModel;
        }

        public static void Show(string avatarUrl, string name, string bioUrl)
        {
            ViewModel.IsBusy = true;
            ViewModel.Init(avatarUrl, name, "", "");

            // The fetch is not awaited, so the popup can appear before the bio has loaded.
            System.Threading.Tasks.Task.Run(() =>
            {
                ViewModel.GetBioFromUrl(bioUrl);
            });

            _activePopup = new AuthorBioPopup();

            PopupNavigation.Instance.PushAsync(_activePopup);
        }

        void OkButton_Tapped(System.Object sender, System.EventArgs e)
        {
            _activePopup = null;
            // With no popups open, there is nothing to pop.
            if (PopupNavigation.Instance.PopupStack.Count == 0)
                return;

            PopupNavigation.Instance.PopAllAsync();
        }

    }
}
