/*
 * Shows a titled list of library items and opens the tapped item's issue or review page. A static
 * view model is shared by every instance of the page, so InitPage must fill it before the page is
 * shown. The back button and the back handler both return to the main page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Models;
using TalsaTia.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LibraryViewAllPage : ContentPage, IBackButtonHandler
	{
        /// <summary>
        /// Static so InitPage can fill the list before any page exists; every instance binds to
        /// this same object.
        /// </summary>
        public static LibraryViewAllViewModel ViewModel { get; set; } = new LibraryViewAllViewModel();

        public LibraryViewAllPage()
		{
			InitializeComponent();

            On<iOS>().SetUseSafeArea(true);

            BindingContext = ViewModel;
        }

		[HandleExceptions()]
		public static void InitPage(string title, IEnumerable<Object> libraryItems)
		{
            ViewModel.Title = title;
            ViewModel.LibraryItems.Clear();

			// Any element that is not a LibraryItem makes the cast throw.
			for (var i = 0; i < libraryItems.Count(); i++)
            {
				var item = (LibraryItem)libraryItems.ElementAt(i);
                var issue = item as IssueModel;
                // Issues marked coming soon are left out of the list.
                if (issue != null && issue.IsCommingSoon)
                {
                    continue;
                }

                ViewModel.LibraryItems.Add(item);
            }
        }

        public void BackButton_Clicked(object s, EventArgs e)
        {
            AppShell.GotoMain();
        }

        [HandleExceptions()]
        private void LibraryItem_Clicked(object s, EventArgs e)
        {
            var item = (s as BindableObject).BindingContext;
            var libraryItem = item as LibraryItem;

            // Items that are not issues are treated as reviews, and the page opens only if
            // ReadReviewPage.InitPage returns true.
            if (libraryItem.IsIssue)
            {
                IssuePage.InitPage(libraryItem as IssueModel);
                AppShell.Goto<IssuePage>("//viewLibraryItems");
                return;
            }

            if (!ReadReviewPage.InitPage(libraryItem as ReviewModel))
            {
                return;
            }

            AppShell.Goto<ReadReviewPage>("//viewLibraryItems");
        }

        [HandleExceptions()]
        void IBackButtonHandler.Back()
        {
            // The sender and arguments are not used, so nulls are passed.
            BackButton_Clicked(null, null);
        }
    }
}
