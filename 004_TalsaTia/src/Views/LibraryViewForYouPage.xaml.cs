/*
 * Shows the "for you" list of reviews through one static view model that all page instances share,
 * so InitPage and the shuffle handler can replace the reviews even when no page exists. On
 * appearing, the page shows a popup the first time only. Tapping an item opens ReadReviewPage, and
 * back returns to the main page.
 */
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Models;
using TalsaTia.Services;
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LibraryViewForYouPage: ContentPage, IBackButtonHandler
    {
        /// <summary>
        /// Because this is static, reviews set through InitPage before the page is built are
        /// already there when the constructor binds to it.
        /// </summary>
        public static LibraryViewForYouViewModel ViewModel { get; set; } = new LibraryViewForYouViewModel();
        public LibraryViewForYouPage()
        {
            InitializeComponent();
            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
            BindingContext = ViewModel;
        }
        [HandleExceptionsAlert(false)]
        static void ShowPopupOnFirstOpenningForYou()
        {
            // The stored flag limits the popup to one showing. The flag is saved only after Show
            // returns, so if Show throws, the popup appears again on the next visit.
            if (StorageUsers.Me.is_for_you_opened == true) return;

            PopupShuffleForYou.Show();

            StorageUsers.SaveTrackingFlags(null, null, isForYouSectionOpened: true);
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            ShowPopupOnFirstOpenningForYou();
        }

        [HandleExceptionsAlert(false)]
        public static void InitPage(ObservableCollection<ReviewModel> reviews)
        {
            ViewModel.Reviews = reviews;
        }

        public void BackButton_Clicked(Object s, EventArgs e)
        {
            AppShell.GotoMain();
        }

        [HandleExceptions]
        void LibraryItem_Clicked(Object s, EventArgs e)
        {
            var currentItem = (s as BindableObject).BindingContext as LibraryItem;
            // If InitPage returns false, navigation stops and the user stays on this page.
            if (!ReadReviewPage.InitPage(currentItem as ReviewModel)) return;
            AppShell.Goto<ReadReviewPage>("//viewLibraryForYou");
        }
        [HandleExceptions]
        void ShuffleButton_Clicked(Object sender, EventArgs e)
        {
            LibraryIssuesView.ViewModel.UpdateForYouReviews();
            // Takes the regenerated list from the issues view model, so both views show the same
            // shuffle.
            ViewModel.Reviews = LibraryIssuesView.ViewModel.ReviewsForYou;
        }
        [HandleExceptions]
        void IBackButtonHandler.Back()
        {
            // Passing nulls is harmless because BackButton_Clicked never reads its arguments.
            BackButton_Clicked(null, null);
        }
    }
}
