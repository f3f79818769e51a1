/*
 * Pushes a single instance of this popup page through the Rg.Plugins.Popup navigation stack and,
 * on tapping OK, closes every open popup.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Services;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupQuizCertificateSent : PopupPage
    {

        /// <summary>
        /// Holds the instance most recently created by Show; the OK handler resets it to null.
        /// </summary>
        public static PopupQuizCertificateSent _activePopup;

        public PopupQuizCertificateSent()
        {
            InitializeComponent();
        }

        public static void Show()
        {
            _activePopup = new PopupQuizCertificateSent();
            // PushAsync is not awaited, so Show returns before the popup appears.
            PopupNavigation.Instance.PushAsync(_activePopup);
        }

        private void OkButton_Tapped(object sender, EventArgs e)
        {
            _activePopup = null;
            // With an empty popup stack there is nothing to close, so PopAllAsync is skipped.
            if (PopupNavigation.Instance.PopupStack.Count == 0) return;
            // Closes all stacked popups, not only this one.
            PopupNavigation.Instance.PopAllAsync();
        }
    }
}
