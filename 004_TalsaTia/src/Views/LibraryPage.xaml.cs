/*
 * View model for a tabbed library page: it holds one child view model per library section, four
 * visibility flags for the tab bodies, and a tap command that switches tabs. TabTappedCommand
 * hands its parameter to SwitchTab, which parses it as a tab index, clears all four flags, calls
 * InitView on the view for tabs 1 to 3, and runs the matching entry of _tabSwitchers to raise one
 * flag again. Every settable property raises OnPropertyChanged only when the value actually
 * changes.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using TalsaTia.Services;
using MediaManager;
using TalsaTia.Models;
using ReviewRenderer;
using Rg.Plugins.Popup.Extensions;
using TalsaTia.ViewModels;
using Command = Xamarin.Forms.Command;
using MethodBoundaryAspect.Fody.Attributes;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace TalsaTia.Views
{
    public class LibraryRootPageViewModel : ViewModelBase
    {
        /// <summary>
        /// The child view models are created along with this object, so bindings see a non-null
        /// instance from the start; assigning a new one raises change notification so bound tab
        /// content picks it up.
        /// </summary>
        LibraryIssuesTabViewModel libraryIssuesViewModel = new LibraryIssuesTabViewModel();
        public LibraryIssuesTabViewModel LibraryIssuesViewModel
        {
            get { return libraryIssuesViewModel; }
            set
            {
                // The static Equals returns early for the same instance (or an equal one, if the
                // type overrides Equals), so no redundant notification fires.
                if (Equals(this.libraryIssuesViewModel, value))
                    return;
                this.libraryIssuesViewModel = value;
                OnPropertyChanged(nameof(this.LibraryIssuesViewModel));
            }
        }


        LibraryFavoritesTabViewModel libraryFavoritesViewModel = new LibraryFavoritesTabViewModel();
        public LibraryFavoritesTabViewModel LibraryFavoritesViewModel
        {
            get { return libraryFavoritesViewModel; }
            set
            {
                if (Equals(this.libraryFavoritesViewModel, value))
                    return;
                this.libraryFavoritesViewModel = value;
                OnPropertyChanged(nameof(this.LibraryFavoritesViewModel));
            }
        }

        LibraryDownloadsTabViewModel libraryDownloadsViewModel = new LibraryDownloadsTabViewModel();
        public LibraryDownloadsTabViewModel LibraryDownloadsViewModel
        {
            get { return libraryDownloadsViewModel; }
            set
            {
                if (Equals(this.libraryDownloadsViewModel, value))
                    return;
                this.libraryDownloadsViewModel = value;
                OnPropertyChanged(nameof(this.LibraryDownloadsViewModel));
            }
        }

        LibraryPodcastsTabViewModel libraryPodcastsViewModel = new LibraryPodcastsTabViewModel();
        public LibraryPodcastsTabViewModel LibraryPodcastsViewModel
        {
            get { return libraryPodcastsViewModel; }
            set
            {
                if (Equals(this.libraryPodcastsViewModel, value))
                    return;
                this.libraryPodcastsViewModel = value;
                OnPropertyChanged(nameof(this.LibraryPodcastsViewModel));
            }
        }

        LibraryHighlightsTabViewModel libraryHighlightsViewModel = new LibraryHighlightsTabViewModel();
        public LibraryHighlightsTabViewModel LibraryHighlightsViewModel
        {
            get { return libraryHighlightsViewModel; }
            set
            {
                if (Equals(this.libraryHighlightsViewModel, value))
                    return;
                this.libraryHighlightsViewModel = value;
                OnPropertyChanged(nameof(this.LibraryHighlightsViewModel));
            }
        }

        bool isShowPlayBox;
        public bool IsShowPlayBox
        {
            get { return isShowPlayBox; }
            set
            {
                if (isShowPlayBox == value)
                    return;

                isShowPlayBox = value;
                OnPropertyChanged(nameof(IsShowPlayBox));
            }
        }

        /// <summary>
        /// The flags are offset from the tab index: index 0 shows Tab1Visible, index 1 shows
        /// Tab2Visible, and so on.
        /// </summary>
        bool tab1Visible;
        public bool Tab1Visible
        {
            get => tab1Visible;
            set
            {
                if (tab1Visible == value)
                    return;

                tab1Visible = value;
                OnPropertyChanged(nameof(Tab1Visible));
            }
        }

        bool tab2Visible;
        public bool Tab2Visible
        {
            get => tab2Visible;
            set
            {
                if (tab2Visible == value)
                    return;

                tab2Visible = value;
                OnPropertyChanged(nameof(Tab2Visible));
            }
        }

        bool tab3Visible;
        public bool Tab3Visible
        {
            get => tab3Visible;
            set
            {
                if (tab3Visible == value)
                    return;

                tab3Visible = value;
                OnPropertyChanged(nameof(Tab3Visible));
            }
        }

        bool tab4Visible;
        public bool Tab4Visible
        {
            get => tab4Visible;
            set
            {
                if (tab4Visible == value)
                    return;

                tab4Visible = value;
                OnPropertyChanged(nameof(Tab4Visible));
            }
        }

        /// <summary>
        /// Computed on every read from Utils.IsAndroidXiaomi and never announced through
        /// OnPropertyChanged, so a binding sees whatever value it reads.
        /// </summary>
        public bool IsHighlightsTabVisible
        {
            get => !Utils.IsAndroidXiaomi();
        }

        ICommand tabTappedCommand;
        public ICommand TabTappedCommand
        {
            get { return tabTappedCommand; }
            set
            {
                if (Equals(this.tabTappedCommand, value))
                    return;
                this.tabTappedCommand = value;
                OnPropertyChanged(nameof(this.TabTappedCommand));
            }
        }

        /// <summary>
        /// Indexed by the parsed tab number: entry 0 sets Tab1Visible through entry 3, which sets
        /// Tab4Visible.
        /// </summary>
        List<Action> _tabSwitchers;
        public LibraryRootPageViewModel()
        {
            Title = "Home";
            // Starts with the first tab body visible, matching what SwitchToFirst selects.
            Tab1Visible = true;

            // The parameter comes from the tapped element, for example a string "2" or an int 2;
            // both are handled because SwitchTab parses obj.ToString().
            TabTappedCommand = new Command((obj) =>
            {

                SwitchTab(obj);

            });

            _tabSwitchers = new List<Action>() { () =>
            {
                Tab1Visible = true;
            },
            () =>
            {
               Tab2Visible =true;
            },
            () =>
            {
                Tab3Visible = true;
            },
            () =>
            {
                Tab4Visible = true;
            }
            };

        }

        [HandleExceptions]
        internal void SwitchTab(object obj)
        {
            // A null obj or text that is not an integer throws here, before any flag changes; the
            // HandleExceptions aspect on this method governs what happens to the exception.
            int tabNum = int.Parse(obj.ToString());

            // Clearing all four first leaves exactly one flag true after the switcher runs, for an
            // index from 0 to 3. Because the setters skip unchanged values, only the old and new
            // tabs raise notifications.
            Tab1Visible = Tab2Visible = Tab3Visible = Tab4Visible = false;

            // Tab 0 has no InitView call. For example, tabNum 1 initializes LibraryFavoritesView
            // and then sets Tab2Visible.
            if (tabNum == 1)
                LibraryFavoritesView.InitView();

            if (tabNum == 2)
                LibraryDownloadsView.InitView();

            if (tabNum == 3)
                LibraryHighlightsView.InitView();

            // An index outside 0 to 3 throws here, after all four flags have already been cleared.
            _tabSwitchers[tabNum].Invoke();
        }

        public void SwitchToFirst()
        {
            // The int 0 goes through the same path as a tapped parameter, so it becomes "0" and is
            // parsed back to 0.
            SwitchTab(0);
        }
    }
}
