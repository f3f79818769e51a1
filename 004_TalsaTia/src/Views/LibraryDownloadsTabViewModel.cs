/*
 * Holds the state for a tab of downloaded library items: one list for text items, one for audio
 * items, and a read/listen switch that picks which list DownloadedLibraryItems exposes. It also
 * stores the text and callbacks of an undo popup for IUndoPopupViewModel. Each setter returns
 * early on an unchanged value. Otherwise it raises change notifications for the property and for
 * the values derived from it.
 */
using TalsaTia.Models;
using TalsaTia.ViewModels;
using System;
using System.Collections.ObjectModel;
using static TalsaTia.Views.UndoPopup;

// ReSharper disable once IdentifierTypo
// ReSharper disable once CheckNamespace
namespace TalsaTia.ViewModels
{
    public class LibraryDownloadsTabViewModel : ViewModelBase, IUndoPopupViewModel
    {
        public ObservableCollection<LibraryItem> DownloadedTextLibraryItems
        {
            get => _downloadedTextLibraryItems;
            set
            {
                if (Equals(_downloadedTextLibraryItems, value))
                {
                    return;
                }

                _downloadedTextLibraryItems = value;
                // The combined list may be this one, so its binding is told to re-read. This is
                // raised even while the audio list is active, where the re-read returns the same
                // list.
                OnPropertyChanged(nameof(DownloadedLibraryItems));
                OnPropertyChanged(nameof(DownloadedTextLibraryItems));
            }
        }

        public ObservableCollection<LibraryItem> DownloadedAudioLibraryItems
        {
            get => _downloadedAudioLibraryItems;
            set
            {
                if (Equals(_downloadedAudioLibraryItems, value))
                {
                    return;
                }

                _downloadedAudioLibraryItems = value;
                OnPropertyChanged(nameof(DownloadedLibraryItems));
                OnPropertyChanged(nameof(DownloadedAudioLibraryItems));
            }
        }

        /// <summary>
        /// This has no backing field and is computed on each read: with IsReadActive true it
        /// returns the text list, with false the audio list.
        /// </summary>
        public ObservableCollection<LibraryItem> DownloadedLibraryItems => IsReadActive
            ? DownloadedTextLibraryItems
            : DownloadedAudioLibraryItems;

        /// <summary>
        /// Both lists start empty, so the combined property is non-null until a setter assigns
        /// null.
        /// </summary>
        private ObservableCollection<LibraryItem> _downloadedTextLibraryItems = new ObservableCollection<LibraryItem>();
        private ObservableCollection<LibraryItem> _downloadedAudioLibraryItems = new ObservableCollection<LibraryItem>();

        public bool IsReadActive
        {
            get => _isReadActive;
            set
            {
                if (_isReadActive == value)
                {
                    return;
                }

                _isReadActive = value;
                // Both DownloadedLibraryItems and IsListenActive derive from this flag, so without
                // these notifications bindings would keep showing the previous list and toggle
                // state.
                OnPropertyChanged(nameof(DownloadedLibraryItems));

                OnPropertyChanged(nameof(IsListenActive));
                OnPropertyChanged(nameof(IsReadActive));
            }
        }

        /// <summary>
        /// Starts true, so the text list is shown first.
        /// </summary>
        private bool _isReadActive = true;

        public bool IsListenActive => !IsReadActive;

        public string UndoPopupText
        {
            get => _undoPopupText;
            set
            {
                // Ordinal comparison. Two nulls count as equal, so clearing an already cleared
                // text raises nothing.
                if (string.Equals(_undoPopupText, value, StringComparison.Ordinal))
                {
                    return;
                }

                _undoPopupText = value;
                OnPropertyChanged(nameof(UndoPopupText));
            }
        }

        public Action UndoAction
        {
            get => _undoAction;
            set
            {
                if (Equals(_undoAction, value))
                {
                    return;
                }

                _undoAction = value;
                OnPropertyChanged(nameof(UndoAction));
            }
        }

        public Action OnHideAction
        {
            get => _onHideAction;
            set
            {
                if (Equals(_onHideAction, value))
                {
                    return;
                }

                _onHideAction = value;
                OnPropertyChanged(nameof(OnHideAction));
            }
        }

        private string _undoPopupText;
        private Action _undoAction;
        private Action _onHideAction;
    }
}
