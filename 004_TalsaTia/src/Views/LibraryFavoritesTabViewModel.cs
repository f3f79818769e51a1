/*
 * Holds the state behind a favorites tab: an observable list of library items and the text and
 * callbacks an undo popup binds to. Each property setter stores a new value and raises a change
 * notification only when the value actually differs, so re-assigning the same value stays silent.
 * Removing a favorite goes through a public entry point that hands off to a private helper, which
 * edits the bound collection in place.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Models;
using TalsaTia.ViewModels;
using static TalsaTia.Views.UndoPopup;

namespace TalsaTia.Views
{
    public class LibraryFavoritesTabViewModel : ViewModelBase, IUndoPopupViewModel
    {
        public LibraryFavoritesTabViewModel()
        {

        }

        private ObservableCollection<LibraryItem> favoriteLibraryItems = new ObservableCollection<LibraryItem>();
        public ObservableCollection<LibraryItem> FavoriteLibraryItems
        {
            get => favoriteLibraryItems;
            set
            {
                // Replacing the collection with the same instance is skipped, so no notification
                // is raised for it.
                if (Equals(favoriteLibraryItems, value))
                    return;

                favoriteLibraryItems = value;
                OnPropertyChanged();
            }
        }

        private string undoPopupText;
        public string UndoPopupText
        {
            get => undoPopupText;
            set
            {
                // Compared ordinally, so identical text never re-notifies regardless of culture.
                if (string.Equals(undoPopupText, value, StringComparison.Ordinal))
                    return;

                undoPopupText = value;
                OnPropertyChanged();
            }
        }

        private Action undoAction;
        public Action UndoAction
        {
            get => undoAction;
            set
            {
                if (Equals(undoAction, value))
                    return;

                undoAction = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts as a no-op delegate rather than null, unlike UndoAction.
        /// </summary>
        private Action onHideAction = () => { };
        public Action OnHideAction
        {
            get => onHideAction;
            set
            {
                if (Equals(onHideAction, value))
                    return;

                onHideAction = value;
                OnPropertyChanged();
            }
        }

        [HandleExceptions]
        public void RemoveFromFavorites(LibraryItem libraryItem)
        {
            RemoveLibraryItemFromFavorites(libraryItem);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void RemoveLibraryItemFromFavorites(LibraryItem libraryItem)
        {
            // Matches with the == operator; a null or absent item leaves the list untouched.
            var item = FavoriteLibraryItems.FirstOrDefault(li => li == libraryItem);

            if(item != null)
                FavoriteLibraryItems.Remove(item);
        }
    }
}
