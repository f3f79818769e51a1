/*
 * Holds the highlight category shown on a list page and its sort direction. IsSortAsLatest starts
 * true, and changing it also raises SortedOrder so the label bound to it refreshes.
 */
using TalsaTia.Models;

namespace TalsaTia.Views
{
    public class CategoryHighlightsListViewModel : ViewModels.ViewModelBase
    {
        private HighlightCategory category;
        public HighlightCategory Category
        {
            get => category;
            set
            {
                if (Equals(category, value))
                    return;

                category = value;
                OnPropertyChanged(nameof(Category));
            }
        }

        private bool isSortAsLatest = true;
        public bool IsSortAsLatest
        {
            get => isSortAsLatest;
            set
            {
                if (isSortAsLatest == value)
                    return;

                isSortAsLatest = value;

                // SortedOrder has no setter, so this is the only way its bindings learn of a new
                // sort direction.
                OnPropertyChanged(nameof(SortedOrder));
                OnPropertyChanged(nameof(IsSortAsLatest));
            }
        }

        public string SortedOrder => IsSortAsLatest ? "Newest first" : "Oldest first";
    }
}
