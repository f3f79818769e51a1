/*
 * Holds the items for the view-all page in an observable collection that starts empty. Replacing
 * the whole collection raises LibraryItems, while adds and removes inside it notify through the
 * collection itself.
 */
using TalsaTia.Models;
using TalsaTia.ViewModels;
using System;
using System.Collections.ObjectModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    public class LibraryViewAllViewModel: ViewModelBase
    {
        public ObservableCollection<LibraryItem> LibraryItems
        {
            get { return libraryItems; }
            set
            {
                // ObservableCollection does not override Equals, so assigning the same collection
                // again raises nothing.
                if (object.Equals(libraryItems, value)) return;
                libraryItems = value;
                OnPropertyChanged("LibraryItems");
            }
        }
        private ObservableCollection<LibraryItem> libraryItems = new ObservableCollection<LibraryItem>();

        public LibraryViewAllViewModel()
        {
        }

        public class LibraryItemsRow
        {
            public LibraryItem Item1 { get; set; }
            public LibraryItem Item2 { get; set; }
            public LibraryItem Item3 { get; set; }
        }
    }
}
