/*
 * Holds a named list of highlights for data binding, raising change notifications when the name or
 * the whole list is replaced, and builds a count label from the list.
 */
using System;
using System.Collections.ObjectModel;
using TalsaTia.ViewModels;

namespace TalsaTia.Models
{
    public class HighlightCategory : ViewModelBase
    {
        private string _categoryName;
        public string CategoryName
        {
            get => _categoryName;
            set { if (string.Equals(_categoryName, value, System.StringComparison.Ordinal)) return; _categoryName = value; OnPropertyChanged(nameof(CategoryName)); }
        }

        private ObservableCollection<HighlightModel> _highlights = new ObservableCollection<HighlightModel>();
        public ObservableCollection<HighlightModel> Highlights
        {
            get => _highlights;
            set { if (object.Equals(_highlights, value)) return; _highlights = value; OnPropertyChanged(nameof(TotalHighlights)); OnPropertyChanged(nameof(Highlights)); }
        }

        /// <summary>
        /// Gives "1 highlight" for one item and "0 highlights" or "3 highlights" otherwise; a
        /// change for it is raised only when Highlights itself is replaced, not when items are
        /// added to or removed from the list.
        /// </summary>
        public string TotalHighlights => Highlights.Count == 1 ? "1 highlight" : $"{Highlights.Count} highlights";
    }
}
