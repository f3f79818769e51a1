namespace TalsaTia.Views
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading.Tasks;
    using MethodBoundaryAspect.Fody.Attributes;
    using TalsaTia.Services;
    using Xamarin.Forms;
    using Xamarin.Forms.PlatformConfiguration;
    using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
    using TalsaTia.Models;
    using FFImageLoading.Forms;

	[DesignTimeVisible(true)]
	public partial class SearchRootPage : ContentPage
	{
		/// <summary>
		/// Static, so the position outlives this page instance and is restored on any later
		/// appearance.
		/// </summary>
		private static double? _lastScrollPositionY;

		private string _prevSearchText;
		private bool _prevIsLoadMoreVisible;

		/// <summary>
		/// Holds the last page built, for the static scroll helper at the end of the class.
		/// </summary>
		private static SearchRootPage _instance;

		public SearchRootPage()
		{
            InitializeComponent();
            _instance = this;
            this.BindingContext = ViewModel;
            BindableLayout.SetItemTemplate(_searchResultsList, CreateSearchResultTemplate());
            this.On<iOS>().SetUseSafeArea(true);

            if ( Device.Idiom == TargetIdiom.Tablet )
            {
                this.ArrangeTopicButtonsForTablets();
            }
        }

        /// <summary>
        /// Restore the vertical position of the scroll back to the last value used.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            this.RestoreScrollPosition();
        }

        /// <summary>
        /// Saves the vertical position of the scroll element for when the page
        /// next appears.
        /// </summary>
        protected override void OnDisappearing ()
        {
            base.OnDisappearing();

            try
            {
                _lastScrollPositionY = this._scrollSearchResults.ScrollY;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the vertical scroll position back to the last value used.
        /// </summary>
        private void RestoreScrollPosition()
        {
            // A null or zero position is skipped, since the comparison with a null double is
            // false.
            if (_lastScrollPositionY > 0)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        // The delay gives the results time to lay out first; scrolling past
                        // content that has no height yet would not reach the saved position.
                        await Task.Delay(500);
                        await this._scrollSearchResults.ScrollToAsync(0, (double)_lastScrollPositionY, false);
                    }
                    catch
                    {
                    }
                });
            }
        }

        /// <summary>
        /// Set to show all topics on one row, so lower half of buttons
        /// are hidden on the tablet.
        /// </summary>
		[HandleExceptions]
		private void ArrangeTopicButtonsForTablets()
		{
            // hide the bottom row
            this._topicsRow1.IsVisible = true;
            // On tablets the later rows are hidden and their buttons are moved into the first row,
            // so every topic sits on one row.
            this._topicsRow2.IsVisible = false;
            this._topicsRow3.IsVisible = false;

            // move the buttons into the top row to fill the space and adjust sizes
            this._topic1.HeightRequest = 87;
            this._topic2.HeightRequest = 87;
            this._topic4.HeightRequest = 87;
            this._topic5.HeightRequest = 87;

            this.topic_load_management.HeightRequest = 87;

            this._topicsRow1.Children.Add(this._topic7);
            this._topicsRow1.Children.Add(this._topic8);
            this._topicsRow1.Children.Add(this._topic12);
            this._topicsRow1.Children.Add(this._topic14);

            this._topic7.HeightRequest = 87;
            this._topic8.HeightRequest = 87;
            this._topic12.HeightRequest = 87;
            this._topic14.HeightRequest = 87;

            this.topic_surgical_interventions.HeightRequest = 87;

            this._topicsRow1.Children.Add(this._topic9);
            this._topicsRow1.Children.Add(this._topic10);
            this._topicsRow1.Children.Add(this._topic11);
            this._topicsRow1.Children.Add(this._topic13);
            this._topicsRow1.Children.Add(this._topic16);

            this._topic9.HeightRequest = 87;
            this._topic10.HeightRequest = 87;
            this._topic11.HeightRequest = 87;
            this._topic13.HeightRequest = 87;
            this._topic16.HeightRequest = 87;

            this.topic_tendons.HeightRequest = 87;
        }

        /// <summary>
        /// This fires when the focus goes to the search input.
        /// </summary>
        private void Entry_Focused(object sender, FocusEventArgs e)
        {
		}

        /// <summary>
        /// This fires when the focus leaves the search input.
        /// </summary>
        private void Entry_Unfocused(object sender, FocusEventArgs e)
        {
		}

        /// <summary>
        /// This fires when text changes in the seach box.
        /// </summary>
        private void Entry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The clear button shows only while the box holds text.
            ViewModel.IsCloseImageVisible = !String.IsNullOrEmpty(ViewModel.SearchText);
        }
        
        /// <summary>
        /// This fires when the user has finished entering the words they want
        /// to search for.
        /// </summary>
        private void Entry_Completed(object sender, EventArgs e)
		{
			DoSearch();
		}
        
        /// <summary>
        /// Perform search based on what the user has entered.
        /// Includes both a search term from the search box and from the category buttons.
        /// Also the paging number is included in the search
        /// </summary>
		private void DoSearch(int page = 1)
		{
			// Lower-casing and turning curly apostrophes into straight ones make "Don’t" and
			// "don't" the same term, so the repeat check below matches them and a single form is
			// tracked.
			var searchText = ViewModel.SearchText.Trim().Replace("’", "'").ToLower();

			if (string.IsNullOrWhiteSpace(searchText))
			{
				// ignore searches without text
				return;
			}

            // Only a fresh first-page search of the same text can reuse the results on screen;
            // paging and an empty result list always go back to the library.
            if (this._prevSearchText == searchText
                && page == 1 &&
                ViewModel.SearchResults.Any())
            {
                // we already have these results so don't bother reloading them
                ViewModel.IsCategoriesVisible = false;
                ViewModel.IsSearchResultsVisible = true;
                ViewModel.IsSearchProgessVisible = false;
                // Without the saved flag, a reused search would hide the 'load more' button that
                // its last page had shown.
                ViewModel.IsLoadMoreVisible = _prevIsLoadMoreVisible;
                return;
            }

            AC.TrackSearch(searchText);

            // The text and flag are stored before the background search runs, so a repeat
            // submitted before it finishes can take the early return if the list still holds
            // earlier results.
            this._prevSearchText = searchText;
            this._prevIsLoadMoreVisible = false;
            
            ViewModel.IsCategoriesVisible = false;
            ViewModel.IsSearchResultsVisible = false;
            ViewModel.IsSearchProgessVisible = true;
            ViewModel.IsLoadMoreVisible = false;
            ViewModel.SearchProgessText = "Searching...";
            
            OfflinePopup.CheckInternet( true );

            var totalPages = 0;
            ViewModel.CurrentPage = page;

            // Searching runs off the UI thread; every view model change after it is sent back to
            // the main thread.
            Task.Run( async () =>
            {
                var results = new List<Models.ReviewModel>();

                try
                {
                    // A failed search leaves the list empty and totalPages at 0, so page 1 shows
                    // "No reviews found" and no further pages are offered.
                    results = Models.StorageLibrary.SearchByTerm( searchText, page, ref totalPages );
                }
                catch
                {
                }

                await Device.InvokeOnMainThreadAsync( async () =>
                {
                    // A newer search with different text has started since this one; its results
                    // take precedence.
                    if (searchText != this._prevSearchText)
                    {
                        return;
                    }

                    try
                    {
                        if (page == 1)
                        {
                            // create a new results list when currently searching
                            if (!ViewModel.IsResultsTheSame(results))
                            {
                                await Task.Delay(50);
                                ViewModel.SearchResults = new System.Collections.ObjectModel.ObservableCollection<Models.ReviewModel>(results);
                            }
                        }
                        else
                        {
                            // else just add to the existing results list
                            ViewModel.AddResults(results);
                        }

                        // An empty later page falls through to the else branch and keeps the
                        // earlier results on screen; the progress indicator is still hidden there.
                        if (results.Count == 0 && page == 1)
                        {
                            ViewModel.SearchProgessText = "No reviews found";
                        }
                        else
                        {
                            // free user
                            if ( Models.StorageUsers.IsFreeUser )
                            {
                                // update the 'locked' state of each review before display
                                Models.StorageLibrary.SetLockedStateForReviews( ViewModel.SearchResults );
                            }

                            // update ui
                            ViewModel.IsSearchProgessVisible = false;
                            ViewModel.IsSearchResultsVisible = true;

                            // scroll so the 'load more' button is visible
                            if (page > 1)
                            {
                                // The short delay lets the layout take in the added rows before
                                // scrolling to the button below them.
                                await Task.Delay(100);
                                await this._scrollSearchResults.ScrollToAsync(this._loadMoreButton, ScrollToPosition.MakeVisible, true);
                            }
                            
                            // The button stays only while pages remain and this page returned
                            // results; for example page 3 of 3 hides it.
                            ViewModel.IsLoadMoreVisible = this._prevIsLoadMoreVisible = page < totalPages && results.Count > 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        TalsaTia.Services.Logger.Error(ex); 
                    }
                });
            });
		}

        /// <summary>
        /// Touched one of the buttons on left side of screen.
        /// </summary>
        private void CategoryButton_Clicked( object sender, EventArgs e )
        {
            // The ClassId of a button serves as the search text, so it goes through the same
            // lower-casing and repeat check as typed text.
            var categoryId = ((ImageButton)sender).ClassId;

			ViewModel.SearchText = categoryId;

            DoSearch();
        }

        /// <summary>
        /// Touched one of the buttons on right side of screen.
        /// </summary>
        private void TopicButton_Clicked( object sender, EventArgs e )
        {
            var topicId = ((ImageButton)sender).ClassId;
			
			ViewModel.SearchText = topicId;

			DoSearch();
        }

        /// <summary>
        /// Called from 'Load More' button
        /// </summary>
		private void LoadMoreButton_Clicked( object sender, EventArgs e )
		{
			// CurrentPage is set before the background search, so another tap asks for the page
			// after the one last requested.
			DoSearch( ViewModel.CurrentPage + 1 );
		}

        /// <summary>
        /// Touched the 'x' by the search box.
        /// </summary>
		private void ResetSearchButton_Clicked(object sender, EventArgs e)
        {
			// Clearing the text makes the next search with the same words a fresh one only if it
			// returns no results; otherwise the earlier results are reused.
			ViewModel.SearchText = "";
			ViewModel.IsCategoriesVisible = true;
			ViewModel.IsSearchResultsVisible = false;
			ViewModel.IsSearchProgessVisible = false;
			ViewModel.IsLoadMoreVisible = false;
		}

        /// <summary>
        /// A user has tapped on a review.
        /// </summary>
		[HandleExceptions]
		private void ReviewClicked(object sender, EventArgs e)
        {
            OnReviewSelected(sender, e);
        }
        
        /// <summary>
        /// Manually give the focus to the entry box.
        /// </summary>
        private void ImageIcon_Tapped( object sender, EventArgs e )
        {
			_searchEntry.Focus();
		}

        /// <summary>
        /// Fake scroll to the end of the list.
        /// </summary>
        public static async void Backdoor_ScrollDown( double percents )
        {
            // Scrolling to the top first makes ContentSize reflect the full content before the
            // target offset is worked out.
            await _instance._scrollSearchResults.ScrollToAsync( 0, 0, false );
            // For example, 50 percents of content 2000 high gives an offset of 1000.
            var height = _instance._scrollSearchResults.ContentSize.Height * (percents / 100);

            // Values above 90 go to the 'load more' button rather than to an offset.
            if ( percents > 90 )
            {
                await _instance._scrollSearchResults.ScrollToAsync( _instance._loadMoreButton, ScrollToPosition.End, false );
            }
            else
            {
                await _instance._scrollSearchResults.ScrollToAsync( 0, height, false );
            }
        }
    }
}
