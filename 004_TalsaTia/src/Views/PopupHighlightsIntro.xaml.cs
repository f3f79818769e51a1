/*
 * Shows an intro popup through the Rg.Plugins.Popup navigation stack and closes it when OK is
 * tapped. Show builds a new instance, keeps it in the shared static _activePopup and pushes it;
 * the OK handler clears that reference and pops every popup on the stack, not only this one.
 */
using Microsoft.AppCenter.Crashes;
using TalsaTia.Services;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupHighlightsIntro : PopupPage
    {
        
        #region Fields

        /// <summary>
        /// Holds the latest shown instance; each Show replaces it and OK resets it to null.
        /// </summary>
        public static PopupHighlightsIntro _activePopup;

        #endregion Fields

        #region Constructors

        public PopupHighlightsIntro()
        {
            InitializeComponent();
        }

        #endregion Constructors

        #region Methods

        [HandleExceptionsAlert(true)]
        public static void Show()
        {
            ShowPopup();
        }

        [HandleExceptionsAlert(true)]
        void OkButton_Tapped(object sender, EventArgs e)
        {
            OkButton_TappedCommand(sender, e);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void ShowPopup()
        {
            _activePopup = new PopupHighlightsIntro();
            // The push is not awaited, so Show returns before the popup appears.
            PopupNavigation.Instance.PushAsync(_activePopup);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void OkButton_TappedCommand(object sender, EventArgs e)
        {
            // Cleared before the stack check, so it is null even when nothing is popped.
            _activePopup = null;
            if (PopupNavigation.Instance.PopupStack.Count == 0) return;

            // Hides popups
            PopupNavigation.Instance.PopAllAsync();
        }

        #endregion Methods
    }
}
