/*
 * Shows a popup whose OK button calls two setup methods on its view model and then closes every
 * open popup. Show first runs Close, then builds a new page whose constructor replaces the shared
 * static view model, and binds the page to it. The static _activePopup tracks the page and is
 * cleared on each close.
 */
using MethodBoundaryAspect.Fody.Attributes;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupAchievementsSetupTest : PopupPage
    {
        //--------------------------------------------------------------------------------------------------------

        #region MEMBERS

        // Kind of a MVVM violation, but as it's a developer only extra popup, I won't bother doing it correctly.
        static PopupAchievementsSetupTestViewModel _viewModel;

        // public members
        public static PopupAchievementsSetupTest _activePopup;

        #endregion

        //--------------------------------------------------------------------------------------------------------

        public PopupAchievementsSetupTest()
        {
            InitializeComponent();

            // A new view model is made on every construction, so each Show binds a fresh one.
            _viewModel = new PopupAchievementsSetupTestViewModel();            
        }

        //--------------------------------------------------------------------------------------------------------

        #region INITIALIZATION

        public static async Task Show()
        {
            PopupAchievementsSetupTest.Close();

            // The object initializer runs after the constructor, so BindingContext receives the
            // view model just created there.
            _activePopup = new PopupAchievementsSetupTest
            {
                BindingContext = _viewModel
            };
            await PopupNavigation.Instance.PushAsync(_activePopup, true);
        }

        #endregion

        //--------------------------------------------------------------------------------------------------------

        #region CLEAN UP

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [HandleExceptionsAlert(false)]
        public static void Close()
        {
            // Cleared before the stack check, so the reference is dropped even when nothing is
            // open.
            _activePopup = null;

            // With no popups on the stack there is nothing to pop.
            if (PopupNavigation.Instance.PopupStack.Count == 0)
                return;

            // Try Catch somewhat redundant, seeing as we do cover the case where we are not supposed to close.
            try
            {
                // Pops every popup, not only this one, and is not awaited, so Close returns before
                // they finish closing.
                PopupNavigation.Instance.PopAllAsync(false);
            }
            catch { }
        }

        #endregion

        //--------------------------------------------------------------------------------------------------------

        #region TAP EVENTS

        void OkButton_Tapped(object sender, EventArgs e)
        {
            // Both view model calls run before the popup is closed.
            _viewModel.SetReviewsRead();
            _viewModel.SetQuizzesPassed();
            Close();
        }

        void CloseButton_Clicked(object sender, EventArgs e)
        {
            Close();
        }

        #endregion
    }
}
