/*
 * Drives the category picker: it builds selection state from the frames on the page, lays those
 * frames out in rows, and saves the chosen categories. LoadUserCategories pairs each frame with
 * its saved selection and fills the static _categories list. SaveCategoriesAsync reads that list
 * back, stores and tracks the names, and then picks the next screen. That screen is the main view
 * when the page was opened from settings. Otherwise the trial popup or an iOS notifications prompt
 * may be shown before main.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalsaTia.Models;
using TalsaTia.Services;
using TalsaTia.Views.Startup;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public partial class CustomizeCategoriesPage : ContentPage, IUIBridge, IBackButtonHandler
    {
        /// <summary>
        /// Static, so every instance of this page shares one list, and LoadUserCategories clears
        /// and rebuilds it.
        /// </summary>
        private static List<Category> _categories = new List<Category>();

        public static CustomizeCategoriesViewModel ViewModel { get; } = new CustomizeCategoriesViewModel();

        private async Task SaveCategoriesAsync()
        {
            // At least one category must be selected before saving; otherwise an error is shown
            // and nothing is stored.
            if (!_categories.Any(c => c.IsSelected))
            {
                App.Error("Select at least one category", "Oops!", "OK");
                return;
            }

            // Spaces in names become hyphens, e.g. "Data Science" is saved as "Data-Science".
            var categories = _categories
                .Where(c => c.IsSelected)
                .Select(c => c.Name.Replace(' ', '-'))
                .ToList();

            StorageUsers.SaveUserCategories(categories);
            LibraryIssuesView.UpdateForYouReviews();
            AC.TrackCategories(categories);

            if (ViewModel.IsFromSettings)
            {
                AppShell.GotoMain();
                return;
            }

            // When the trial popup is shown, ContinueToMain is passed as the callback that runs
            // after it finishes, so it is not called again here.
            if (await CheckIfAfterRegistration(ContinueToMain))
            {
                return;
            }

            ContinueToMain();
        }

        [HandleExceptions]
        private async Task<bool> CheckIfAfterRegistration(Action callBackAfterFinish)
        {
            // A one-shot flag: it is cleared below, so the popup path runs at most once until the
            // flag is set again.
            if (!RegisterPage2.IsStartTrialPopupRequired)
            {
                return false;
            }

            RegisterPage2.IsStartTrialPopupRequired = false;

            if (!RegisterPage2.IsReferralProgramActivated)
            {
                await PayTrialPopup.ShowAsync(true, callBackAfterFinish);
            }

            return true;
        }

        private void ContinueToMain()
        {
            // On iOS, when the notification check fails, the notifications page is pushed modally
            // in place of the main view; the push is not awaited.
            if (Device.RuntimePlatform == Device.iOS && !PlatformDelegates.CheckNotifications(true))
            {
                Navigation.PushModalAsync(new EnableNotificationsPage(), true);
                return;
            }

            AppShell.GotoMain();
        }

        private void LoadUserCategories()
        {
            var userCategories = StorageUsers.GetUserCategories();

            _categories.Clear();

            foreach (var frame in _categoryFrames)
            {
                var name = frame.Content.ClassId;
                var category = new Category(frame, name);

                // Names are matched case-insensitively against the stored list; setting IsSelected
                // also swaps the button image.
                category.IsSelected = userCategories.FirstOrDefault(uc => string.Compare(uc, name, true) == 0) != null;

                _categories.Add(category);
            }

            // The button is enabled only when at least one saved category matched a frame.
            ViewModel.IsButtonEnabled = _categories.Any(c => c.IsSelected);
        }

        private void ArrangeCategories(double width)
        {
            try
            {
                var rows = new List<StackLayout> { _row1, _row2, _row3, _row4, _row5 };

                foreach (var row in rows)
                {
                    // Every row is emptied first so that each frame is added to exactly one row.
                    row.Children.Clear();
                }

                var rowIndex = 0;

                for (var i = 0; i < _categoryFrames.Count; i++)
                {
                    double rowWidth = 0;

                    while (rowWidth < width)
                    {
                        rows[rowIndex].Children.Add(_categoryFrames[i]);
                        rowWidth += _categoryFrames[i++].Width;

                        if (i >= _categoryFrames.Count)
                        {
                            break;
                        }

                        // The next frame is not added if it would pass width minus 100. For
                        // example, with width 400 and frames 120 wide, the second frame brings the
                        // row to 240, and a third would reach 360 > 300. i is stepped back so that
                        // the for loop's increment starts the next row with that frame.
                        if (rowWidth + _categoryFrames[i].Width > width - 100)
                        {
                            i--;
                            break;
                        }
                    }

                    rowIndex++;

                    if (rowIndex >= rows.Count)
                    {
                        // The page has five rows. Running past them throws, and the catch below
                        // only logs the error.
                        throw new IndexOutOfRangeException();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to arrange categories", ex);
            }
        }

        private void GoBack()
        {
            // Reuses the close button's handler with null sender and args.
            CloseButton_Clicked(null, null);
        }

        /// <summary>
        /// Ties a category name to its frame and keeps the frame's image in step with the
        /// selection.
        /// </summary>
        private class Category
        {
            private bool _isSelected;

            public Frame Frame { get; set; }

            public string Name { get; set; }

            public bool IsSelected
            {
                get => _isSelected;

                set
                {
                    _isSelected = value;
                    Select(_isSelected);
                }
            }

            public Category()
            {
            }

            public Category(Frame frame, string name)
            {
                Frame = frame;
                Name = name;
            }

            private void Select(bool isSelected)
            {
                // Frame.Content is cast to ImageButton. Its first style class is the base image
                // name, and "_active" is appended when selected, e.g. "sports" becomes
                // "sports_active".
                var button = (ImageButton)Frame.Content;
                var styleClass = button.StyleClass.FirstOrDefault();

                button.Source = isSelected ? styleClass + "_active" : styleClass;
            }
        }
    }
}
