/*
 * Builds the library's highlight-category list from stored highlights and keeps it in the shared
 * view model reached through LibraryRootPage. InitView starts each visit: it resets the list,
 * reads the saved sort order, then either loads highlights on a worker thread (local database
 * first, backend second) or rebuilds at once. ReloadHighlightsToUI groups highlights by category,
 * collects the rest into "Other", and sorts by name. Tapping the sort control flips the order and
 * saves it on the current user record; tapping a category opens its detail page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TalsaTia.Models;
using TalsaTia.Services;
using SolvaVan.DAL;
using TalsaTia.Controls;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LibraryHighlightsView : ContentView
    {
        /// <summary>
        /// Static and resolved on each access, so every instance and the static methods work on the
        /// same view model owned by the root page.
        /// </summary>
        public static LibraryHighlightsTabViewModel ViewModel => LibraryRootPage.ViewModel.LibraryHighlightsViewModel;

        public LibraryHighlightsView()
        {
            InitializeComponent();
            BindingContext = ViewModel;
        }

        [HandleExceptions]
        public static void InitView()
        {
            ViewModel.HighlightCategories.Clear();
            // The stored flag means Z-A, so a missing user or an unset flag both give A-Z.
            ViewModel.IsSortedAZ = (StorageUsers.Me?.highlights_categories_sorted_za != true);

            if (!StorageUsers.IsHighlightsLoaded)
            {
                // Loading may hit the database or network, so it runs off the UI thread;
                // LoadHighlights marshals its UI updates back itself.
                Task.Run(() => LoadHighlights());
            }
            else
            {
                ReloadHighlightsToUI();
            }
        }

        /// <summary>
        /// Runs on a worker thread. Its three main-thread posts are queued in order: busy on,
        /// rebuild the list, busy off. The busy flag is always cleared, even when loading fails.
        /// </summary>
        private static void LoadHighlights()
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    ViewModel.IsBusy = true;
                    ViewModel.RefreshUIProperties();
                });

                // Short-circuit evaluation means the backend is asked only when the database load
                // fails; the exception is thrown only when both fail, and is caught below and
                // logged.
                if (!StorageHighlights.TryLoadHighlightsFromDB() && !StorageHighlights.LoadHighlightsFromBackend())
                {
                    throw new Exception("LoadHighlightsFromBackend error");
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    ReloadHighlightsToUI();
                });
            }
            catch (Exception excp)
            {
                Logger.Error("Unable to load highlights", excp);
            }
            finally
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    ViewModel.IsBusy = false;
                    ViewModel.RefreshUIProperties();
                });
            }
        }

        [HandleExceptionsAlert(finishProg: false)]
        public static void ReloadHighlightsToUI()
        {
            // On UWP this only seeds test highlights into storage and returns, so no categories
            // are built on that platform.
            if (Device.RuntimePlatform == "UWP")
            {
                FillTestHighlightsToStorage();
                return;
            }

            // Create a category holding all highlights not in selected category
            var otherHighlightCategory = new HighlightCategory() { CategoryName = "Other" };
            ViewModel.HighlightCategories.Clear();
            // Resets every highlight's IsStandardCategory to null. The loop below uses it as a
            // three-state marker: null not yet placed, false currently in "Other", true placed in
            // at least one standard category.
            ClearStandardCategory();

            // Iterate through standard categories
            foreach (var catDef in ViewModel.ExistingsCategories)
            {
                var hc = new HighlightCategory() { CategoryName = catDef.Value };
                // The key is also tried with '/' turned into '-', so a key "hip/groin" also
                // matches highlights tagged "hip-groin".
                var secondCatOption = catDef.Key.Replace('/', '-');

                foreach (var hll in StorageHighlights.Highlights.Values)
                {
                    foreach (var hl in hll)
                    {
                        // Highlights with StartPos equal to EndPos are empty and are skipped
                        // entirely. Categories is matched with Contains, and a highlight can land
                        // in several categories.
                        if (hl.StartPos != hl.EndPos && ((hl.Categories?.Contains(catDef.Key) == true) || (hl.Categories?.Contains(secondCatOption) == true)))
                        {
                            hc.Highlights.Add(hl);
                            if (hl.IsStandardCategory == false)
                            {
                                // Categories are visited one at a time, so a highlight may have
                                // been put in "Other" under an earlier category before matching
                                // this one. For example, a "shoulder" highlight goes to "Other"
                                // while "knee" is checked, then is moved out when "shoulder"
                                // matches.
                                otherHighlightCategory.Highlights.Remove(hl);
                            }
                            hl.IsStandardCategory = true;
                        }
                        else if (hl.StartPos != hl.EndPos && !otherHighlightCategory.Highlights.Contains(hl) && (hl.IsStandardCategory == null))
                        {
                            otherHighlightCategory.Highlights.Add(hl);
                            hl.IsStandardCategory = false;
                        }
                    }
                }

                // Categories that match nothing are left out of the list.
                if (hc.Highlights.Any())
                {
                    ViewModel.HighlightCategories.Add(hc);
                }
            }

            if (otherHighlightCategory.Highlights.Any())
            {
                ViewModel.HighlightCategories.Add(otherHighlightCategory);
            }

            // "Other" is sorted by name along with the standard categories; it is not pinned to
            // the end.
            DoSortCategories();
            ViewModel.RefreshUIProperties();
        }

        internal static void ClearStandardCategory()
        {
            foreach (var hll in StorageHighlights.Highlights.Values)
            {
                foreach (var hl in hll)
                {
                    hl.IsStandardCategory = null;
                }
            }
        }

        [HandleExceptionsAlert(finishProg: true)]
        private static void DoSortCategories()
        {
            // A new sorted collection replaces the old one rather than being reordered in place.
            // IsSortedAZ picks ascending or descending order by CategoryName.
            if (ViewModel.IsSortedAZ)
            {
                ViewModel.HighlightCategories = new ObservableCollection<HighlightCategory>(
                    ViewModel.HighlightCategories.OrderBy(hc => hc.CategoryName));
            }
            else
            {
                ViewModel.HighlightCategories = new ObservableCollection<HighlightCategory>(
                    ViewModel.HighlightCategories.OrderByDescending(hc => hc.CategoryName));
            }
        }


        [HandleExceptionsAlert(false)]
        private void SortCategories_Tapped(object sender, EventArgs e)
        {
            // Tap feedback: the frame is tinted, and the timer returns false so it fires once,
            // restoring the original color after 500 ms.
            var origColor = _sortFrame.BackgroundColor;
            _sortFrame.BackgroundColor = Color.FromHex("#EEF4F7");
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                Device.InvokeOnMainThreadAsync(() => _sortFrame.BackgroundColor = origColor);
                return false;
            });

            ViewModel.IsSortedAZ = !ViewModel.IsSortedAZ;
            DoSortCategories();

            // The stored value is the inverse of IsSortedAZ, matching how InitView reads it back
            // on the next visit.
            StorageUsers.Me.highlights_categories_sorted_za = !ViewModel.IsSortedAZ;
            MainRepository._DB.Update(StorageUsers.Me);
        }

        [HandleExceptionsAlert(true)]
        private void HighlightCategory_Tapped(object sender, EventArgs e)
        {
            // The tapped element's BindingContext holds its category; anything that is not a
            // HighlightCategory is ignored.
            var hc = (sender as BindableObject).BindingContext as HighlightCategory;
            if (hc == null)
            {
                return;
            }

            // The detail page is given its category before navigation, so it has its data when it
            // appears.
            CategoryHighlightsListPage.InitPage(hc);
            AppShell.Goto<CategoryHighlightsListPage>(null);
        }

        [HandleExceptionsAlert(false)]
        private void UpgradeBlock_Clicked(object sender, EventArgs e)
        {
            // Opens the upgrade/trial popup.
            PayTrialPopup.Show();
        }

        /// <summary>
        /// Seeds storage only when it holds no highlights. It reads the last two reviews, so at
        /// least two reviews must exist.
        /// </summary>
        private static void FillTestHighlightsToStorage()
        {
            if (StorageHighlights.Highlights.Any())
            {
                // We already have some
                return;
            }

            var lastRevInd = StorageLibrary.Reviews.Count() - 1;
            var hl1 = new HighlightModel()
            {
                Id = 1,
                ReviewId = StorageLibrary.Reviews[lastRevInd - 0].Id,
                ReviewStudyTitle = "1",
                Text = "The Pessimist Sees Difficulty in Every Opportunity. The Optimist Sees Opportunity in Every Difficulty",
                LabelId = "1",
                Categories = "shoulder, knee, lower-leg, hip/groin",
                StartPos = 5,
                EndPos = 15,
                ReviewShortTitle = StorageLibrary.Reviews[lastRevInd - 0].Title,
                IssueTitle = StorageLibrary.Reviews[lastRevInd - 0].IssueTitle
            };

            var hl2 = new HighlightModel()
            {
                Id = 2,
                ReviewId = StorageLibrary.Reviews[lastRevInd - 1].Id,
                ReviewStudyTitle = "2",
                Text = "Sam Carter is a personal trainer and PhD in Rehabilitation Sciences (Drexel University). He also holds a master’s degree in Biomechanics and Movement Science (University of Delaware).",
                LabelId = "1",
                Categories = "shoulder",
                ReviewShortTitle = StorageLibrary.Reviews[lastRevInd - 1].Title,
                IssueTitle = StorageLibrary.Reviews[lastRevInd - 1].IssueTitle,
                StartPos = 1,
                EndPos = 20
            };

            // Entries are keyed by ReviewId: three copies of hl1 (one original, two clones) under
            // one review and two copies of hl2 under the other. Their spans are non-empty, so
            // ReloadHighlightsToUI would count them.
            StorageHighlights.Highlights.Add(hl1.ReviewId, new List<HighlightModel>() { hl1, hl1.Clone(), hl1.Clone() });

            StorageHighlights.Highlights.Add(hl2.ReviewId, new List<HighlightModel>() { hl2, hl2.Clone() });
        }

        /// <summary>
        /// Fills the view model directly with three fixed categories, skipping storage and the
        /// category matching.
        /// </summary>
        private static void FillTestHighlightsToUI()
        {
            ViewModel.HighlightCategories.Clear();
            var hl_list = new List<HighlightModel>();

            var lastRevInd = StorageLibrary.Reviews.Count() - 1;
            var hl1 = new HighlightModel()
            {
                ReviewId = StorageLibrary.Reviews[lastRevInd - 0].Id,
                ReviewStudyTitle = "1",
                Text = "The Pessimist Sees Difficulty in Every Opportunity. The Optimist Sees Opportunity in Every Difficulty",
                ColorAsHex = "#FFF2C8",
                ReviewShortTitle = StorageLibrary.Reviews[lastRevInd - 0].Title,
                IssueTitle = StorageLibrary.Reviews[lastRevInd - 0].IssueTitle
            };

            var hl2 = new HighlightModel()
            {
                ReviewId = StorageLibrary.Reviews[lastRevInd - 1].Id,
                ReviewStudyTitle = "2",
                Text = "Sam Carter is a personal trainer and PhD in Rehabilitation Sciences (Drexel University). He also holds a master’s degree in Biomechanics and Movement Science (University of Delaware).",
                ColorAsHex = "#FFF2C8",
                ReviewShortTitle = StorageLibrary.Reviews[lastRevInd - 1].Title,
                IssueTitle = StorageLibrary.Reviews[lastRevInd - 1].IssueTitle
            };


            // hl_list alternates the same two instances five times, giving ten entries; Take(4)
            // below yields hl1, hl2, hl1, hl2.
            for (int i = 0; i < 5; i++)
            {
                hl_list.Add(hl1);
                hl_list.Add(hl2);
            }

            ViewModel.HighlightCategories.Add(new HighlightCategory()
            {
                CategoryName = "Ankle",
                Highlights = new ObservableCollection<HighlightModel>() { hl1 },
            });

            ViewModel.HighlightCategories.Add(new HighlightCategory
            {
                CategoryName = "Knee",
                Highlights = hl_list.ToObservableCollection()
            });

            ViewModel.HighlightCategories.Add(new HighlightCategory
            {
                CategoryName = "Shoulder",
                Highlights = hl_list.Take(4).ToObservableCollection()
            });

            // The categories are added in A-Z order already, so only the Z-A setting needs a
            // re-sort.
            if (!ViewModel.IsSortedAZ)
            {
                ViewModel.HighlightCategories = new ObservableCollection<HighlightCategory>(
                    ViewModel.HighlightCategories.OrderByDescending(hc => hc.CategoryName));
            }
        }

    }
}
