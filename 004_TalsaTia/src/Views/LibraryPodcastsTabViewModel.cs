/*
 * Holds the state for a library tab that shows podcasts from one of two collections, chosen by
 * IsAllActive. ActivePodcastsItems is computed, so each setter that can change its result raises a
 * change for it too, and bound views re-read the list. Every setter returns early when the value
 * is unchanged, so nothing is raised. The undo text and the two actions are stored for the undo
 * popup.
 */
using System;
using System.Collections.ObjectModel;
using TalsaTia.Models;
using TalsaTia.ViewModels;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class LibraryPodcastsTabViewModel: ViewModelBase, UndoPopup.IUndoPopupViewModel
    {
        private ObservableCollection<PodcastModel> _downloadedPodcasts = new ObservableCollection<PodcastModel>();
        public ObservableCollection<PodcastModel> DownloadedPodcasts
        {
            get => _downloadedPodcasts;
            set
            {
                // ObservableCollection does not override Equals, so this compares references:
                // assigning the same instance raises nothing, and changes to its items are
                // reported by the collection itself.
                if (Equals(_downloadedPodcasts, value))
                    return;
                _downloadedPodcasts = value;
                // Raised here because ActivePodcastsItems returns this collection whenever
                // IsAllActive is false.
                OnPropertyChanged(nameof(ActivePodcastsItems));
                OnPropertyChanged(nameof(DownloadedPodcasts));
            }
        }

        private ObservableCollection<PodcastModel> _allPodcasts = new ObservableCollection<PodcastModel>();
        public ObservableCollection<PodcastModel> AllPodcasts
        {
            get => _allPodcasts;
            set
            {
                if (Equals(_allPodcasts, value))
                    return;
                _allPodcasts = value;
                OnPropertyChanged(nameof(ActivePodcastsItems));
                OnPropertyChanged(nameof(AllPodcasts));
            }
        }

        /// <summary>
        /// With the default IsAllActive of true this returns AllPodcasts; setting it to false
        /// returns DownloadedPodcasts.
        /// </summary>
        public ObservableCollection<PodcastModel> ActivePodcastsItems => IsAllActive ? AllPodcasts : DownloadedPodcasts;

        private bool _isAllActive = true;
        public bool IsAllActive
        {
            get => _isAllActive;
            set
            {
                if (_isAllActive == value)
                    return;
                _isAllActive = value;
                OnPropertyChanged(nameof(ActivePodcastsItems));
                // IsDownloadedActive is only the negation of IsAllActive and has no setter, so it
                // must be announced here.
                OnPropertyChanged(nameof(IsDownloadedActive));
                OnPropertyChanged(nameof(IsAllActive));
            }
        }
        public bool IsDownloadedActive => !IsAllActive;

        private string _undoPopupText;
        public string UndoPopupText
        {
            get => _undoPopupText;
            set
            {
                // Ordinal comparison means a change in letter case counts as a new value, and null
                // equals null.
                if (string.Equals(_undoPopupText, value, StringComparison.Ordinal))
                    return;
                _undoPopupText = value;
                OnPropertyChanged(nameof(UndoPopupText));
            }
        }

        private Action _undoAction;
        public Action UndoAction
        {
            get => _undoAction;
            set
            {
                // Delegate equality compares target and method, so assigning a new delegate for
                // the same method and target raises nothing.
                if (Equals(_undoAction, value))
                    return;
                _undoAction = value;
                OnPropertyChanged(nameof(UndoAction));
            }
        }

        private Action _onHideAction;
        public Action OnHideAction
        {
            get => _onHideAction;
            set
            {
                if (Equals(_onHideAction, value))
                    return;
                _onHideAction = value;
                OnPropertyChanged(nameof(OnHideAction));
            }
        }
    }
}
