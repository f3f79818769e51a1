/*
 * Builds the quiz list screen from stored issues, split into not-yet-passed and passed sets
 * grouped by year. Taps on an issue go to the trial popup, the results summary or the quiz start
 * page. Every view instance and the static InitView share one static view model, so InitView can
 * fill it whether or not a view has been built yet.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using TalsaTia.Models;
using TalsaTia.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QuizzesAllView : ContentView
    {
        /// <summary>
        /// Set by each constructor, so it holds the most recently created view, which may not be
        /// the object the property is read from.
        /// </summary>
        private static QuizzesAllView _instance;
        public QuizzesAllView Instace => _instance;

        /// <summary>
        /// Shared by every view instance, which each bind to it in their constructor.
        /// </summary>
        public static QuizzesAllViewModel ViewModel { get; set; } = new QuizzesAllViewModel();

        [HandleExceptionsAlert(showAlert: true)]
        public static void InitView(bool isPassedOnly, bool refreshItems)
        {

            ViewModel.IsPassedOnly         = isPassedOnly;
            ViewModel.IsRemainingVisible   = !isPassedOnly;

            if (!isPassedOnly)
            {
                // When groups already exist and no refresh is asked for, this returns early, so
                // Refresh at the end is also skipped.
                if (!refreshItems && (ViewModel.IssuesByYear?.Any() ?? false))
                    return;

                var Items = from i in StorageLibrary.Issues
                            where !i.IsQuizzPassed
                            select i;


                // Groups appear in the order their years first occur in the storage list.
                var groups = Items.GroupBy(g => g.Year);
                StorageLibrary.SetLockedStateForLibraryItems(Items, false);
                ViewModel.IssuesByYear = new ObservableCollection<YearIssuesModel>();

                foreach (var itemsByGroup in groups)
                {
                    var newYear = new YearIssuesModel(itemsByGroup.Key, itemsByGroup);
                    ViewModel.IssuesByYear.Add(newYear);
                }
            }
            

            if (isPassedOnly)
            {
                if (!refreshItems && (ViewModel.IssuesByYearPassed?.Any() ?? false))
                    return;

                var Items = from i in StorageLibrary.Issues
                            where i.IsQuizzPassed
                            select i;


                var groups = Items.GroupBy(g => g.Year);

                StorageLibrary.SetLockedStateForLibraryItems(Items, true);

                ViewModel.IssuesByYearPassed = new ObservableCollection<YearIssuesModel>();

                var currentYear = DateTime.Now.Year;
                int thisYearPassedCount = 0;
                foreach (var itemsByGroup in groups)
                {
                    var newYear = new YearIssuesModel(itemsByGroup.Key, itemsByGroup);
                    ViewModel.IssuesByYearPassed.Add(newYear);

                    // Year keys are strings, so the current year is compared as text.
                    if (itemsByGroup.Key == currentYear.ToString())
                        thisYearPassedCount += itemsByGroup.Count(x => x.IsQuizzPassed);
                }

                // The year's target is fixed at twelve: with 9 passed this year, 9 / 12d = 0.75,
                // giving 75 percent and a progress value of 0.75.
                ViewModel.PercentComplete   = (int)((thisYearPassedCount / 12d) * 100);
                ViewModel.QuizzesProgress   = ViewModel.PercentComplete / 100d;
            }

            ViewModel.Refresh();
        }

        public QuizzesAllView()
        {
            InitializeComponent();
            _instance = this;
            BindingContext = ViewModel;
        }

        [HandleExceptionsAlert(showAlert: false)]
        private void QuizItem_Clicked(object sender, EventArgs e)
        {
            // The tapped element's binding context is the issue it displays.
            var item = (IssueModel)(sender as BindableObject).BindingContext;

            // Coming-soon items are checked before the lock, so they never open the trial popup.
            if (item.IsCommingSoon)
                return;

            if (item.IsLockedContent)
            {
                PayTrialPopup.Show(false);
                return;
            }

            if (item.IsQuizzPassed)
            {
                // Navigation happens only when the target page reports that it was set up.
                if (QuizResultsSummary.InitPage(item, isFillAllAsPassed: true))
                {
                    AppShell.Goto<QuizResultsSummary>();
                }
            }
            else
            {
                if (QuizStartPage.InitPage(item))
                {
                    AppShell.Goto<QuizStartPage>();
                }
            }

        }
    }
}
