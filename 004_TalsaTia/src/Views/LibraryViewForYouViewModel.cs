/*
 * Holds a bindable list of review models, raising a change notification only when the whole list
 * is swapped for another instance.
 */
using TalsaTia.Models;
using TalsaTia.ViewModels;
using System.Collections.ObjectModel;

namespace TalsaTia.Views
{
    public class LibraryViewForYouViewModel : ViewModelBase
    {
        ObservableCollection<ReviewModel> _reviews = new ObservableCollection<ReviewModel>();
        public ObservableCollection<ReviewModel> Reviews
        {
            get
            {
                return _reviews;
            }
            set
            {
                // Same instance, or null onto null, returns early with no notification; item
                // additions inside the collection are reported by the collection itself, not this
                // setter.
                if (Equals(_reviews, value))
                {
                    return;
                }
                _reviews = value;
                OnPropertyChanged(nameof(Reviews));
            }
        }
    }
}
