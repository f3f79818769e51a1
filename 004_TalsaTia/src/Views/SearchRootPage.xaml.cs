/*
 * Holds the bindable state of the search screen. It keeps visibility flags for the search and
 * close icons, categories, results, progress indicator and load-more control, plus the query text,
 * the current page number and the result list. Every setter returns early when the value is
 * unchanged, so PropertyChanged fires only on real changes. Results are appended through
 * AddResults, and IsResultsTheSame detects a fetch that returned the same set of items that are
 * already shown.
 */
using Newtonsoft.Json.Linq;
using TalsaTia.Controls;
using TalsaTia.Models;
using TalsaTia.Services;
using TalsaTia.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    public class SearchRootPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Initial state shows the search icon, close icon and categories, with results, progress
        /// and load-more hidden.
        /// </summary>
        bool _isSearchImageVisible = true;

        public bool IsSearchImageVisible
        {
            get { return _isSearchImageVisible; }
            set
            {
                if (_isSearchImageVisible == value)
                    return;

                _isSearchImageVisible = value;
                OnPropertyChanged();
            }
        }

        bool _isCloseImageVisible = true;

        public bool IsCloseImageVisible
        {
            get { return _isCloseImageVisible; }
            set
            {
                if (_isCloseImageVisible == value)
                    return;

                _isCloseImageVisible = value;
                OnPropertyChanged();
            }
        }


        bool _isCategoriesVisible = true;

        public bool IsCategoriesVisible
        {
            get { return _isCategoriesVisible; }
            set
            {
                if (_isCategoriesVisible == value)
                    return;

                _isCategoriesVisible = value;
                OnPropertyChanged();
            }
        }

        bool _isSearchResultsVisible = false;

        public bool IsSearchResultsVisible
        {
            get { return _isSearchResultsVisible; }
            set
            {
                if (_isSearchResultsVisible == value)
                    return;

                _isSearchResultsVisible = value;
                OnPropertyChanged();
            }
        }

        string _searchProgessText = "Searching...";
        public string SearchProgessText
        {
            get { return _searchProgessText; }
            set
            {
                // Ordinal comparison, so a change in case alone counts as a new value and raises
                // PropertyChanged.
                if (string.Equals(_searchProgessText, value, StringComparison.Ordinal))
                    return;

                _searchProgessText = value;
                OnPropertyChanged();
            }
        }

        bool _isSearchProgessVisible = false;

        public bool IsSearchProgessVisible
        {
            get { return _isSearchProgessVisible; }
            set
            {
                if (_isSearchProgessVisible == value)
                    return;

                _isSearchProgessVisible = value;
                OnPropertyChanged();
            }
        }

        bool _isLoadMoreVisible = false;

        public bool IsLoadMoreVisible
        {
            get { return _isLoadMoreVisible; }
            set
            {
                if (_isLoadMoreVisible == value)
                    return;

                _isLoadMoreVisible = value;
                OnPropertyChanged();
            }
        }

        string _searchText = "";

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (string.Equals(_searchText, value, StringComparison.Ordinal))
                    return;

                _searchText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Starts at 0 until a caller sets it.
        /// </summary>
        int _currentPage;

        public int CurrentPage
        {
            get { return _currentPage; }
            set
            {
                if (_currentPage == value)
                    return;

                _currentPage = value;
                OnPropertyChanged();
            }
        }
        




        /// <summary>
        /// Starts as an empty collection rather than null, so AddResults and IsResultsTheSame work
        /// before any search has run.
        /// </summary>
        ObservableCollection<ReviewModel> _searchResults = new ObservableCollection<ReviewModel>();

        public ObservableCollection<ReviewModel> SearchResults
        {
            get { return _searchResults; }
            set
            {
                // ObservableCollection does not override Equals, so this compares references:
                // assigning a new collection raises PropertyChanged even if it holds the same
                // items, while assigning the same instance again does nothing.
                if (object.Equals(_searchResults, value))
                    return;

                _searchResults = value;
                OnPropertyChanged();
            }
        }
        public SearchRootPageViewModel()
        {
            Title = "Explore";
        }

        /// <summary>
        /// Appends to the existing collection without clearing it, so each Add reaches bound views
        /// as a collection change; results must not be null because it is enumerated directly.
        /// </summary>
        public void AddResults(IEnumerable<ReviewModel> results)
        {
            foreach (var reviewModel in results)
            {
                SearchResults.Add(reviewModel);
            }
        }

        internal bool IsResultsTheSame(List<ReviewModel> results)
        {
            // Either list being empty, or the counts differing, means the results are treated as
            // different.
            if (results.Count == 0 || SearchResults.Count == 0 || results.Count != SearchResults.Count)
                return false;

            // Matches by Id only, ignoring order. Example: previous [1,2] and new [2,1] give true;
            // previous [1,2] and new [1,1] give false because 2 is missing; previous [1,1] and new
            // [1,2] give true because every previous Id is found.
            foreach (var previousResult in SearchResults)
            {
                if (!results.Any(r => r.Id == previousResult.Id))
                    return false;
            }

            return true;
        }
    }
}
