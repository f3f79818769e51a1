/*
 * View model for a library highlights tab: holds the highlight categories, an A-Z/Z-A sort flag
 * and computed visibility and text properties for the view to bind to. Each setter raises
 * notifications for the computed properties that depend on it, so bound views re-read them.
 */
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using TalsaTia.Models;

namespace TalsaTia.Views
{
    public class LibraryHighlightsTabViewModel : ViewModels.ViewModelBase
    {
        private ObservableCollection<HighlightCategory> highlightCategories = new ObservableCollection<HighlightCategory>();
        public ObservableCollection<HighlightCategory> HighlightCategories
        {
            get => highlightCategories;
            set
            {
                // ObservableCollection does not override Equals, so this is a reference check:
                // assigning the same instance raises nothing.
                if (Equals(highlightCategories, value))
                    return;

                highlightCategories = value;

                // These visibility properties are computed from the collection, so they must be
                // re-announced with it.
                OnPropertyChanged(nameof(IsHighlightsCategoriesVisible));
                OnPropertyChanged(nameof(IsNoHighlightsBannerVisible));
                OnPropertyChanged(nameof(HighlightCategories));
            }
        }

        /// <summary>
        /// Maps lowercase keys to display labels, for example "low-back" to "Low Back".
        /// </summary>
        public readonly Dictionary<string, string> ExistingsCategories = new Dictionary<string, string>
        {
            {"shoulder","Shoulder"},
            {"neck","Neck"},
            {"ankle/foot","Ankle/Foot"},
            {"knee","Knee"},
            {"low-back","Low Back"},
            {"pain","Pain"},
            {"lower-leg","Lower leg"},
            {"thigh","Thigh"},
            {"hip/groin","Hip/Groin"},
            {"pelvis/sij","Pelvis/SIJ"},
            {"thoracic","Thoracic"},
            {"elbow","Elbow"},
            {"wrist/hand","Wrist/Hand"},
            {"head","Head"},
            {"tendon","Tendon"},
        };

        private bool isSortedAZ = true;
        public bool IsSortedAZ
        {
            get => isSortedAZ;
            set
            {
                if (isSortedAZ == value)
                    return;

                isSortedAZ = value;

                OnPropertyChanged(nameof(SortedOrder));
                OnPropertyChanged(nameof(IsSortedAZ));
            }
        }

        public string SortedOrder => IsSortedAZ ? "A-Z" : "Z-A";

        /// <summary>
        /// A null collection gives null &gt; 0, which is false, so the list is hidden; it is also
        /// hidden while busy.
        /// </summary>
        public bool IsHighlightsCategoriesVisible => HighlightCategories?.Count > 0 && !IsBusy;
        /// <summary>
        /// A null collection falls through ?? to true, so the banner shows unless busy.
        /// </summary>
        public bool IsNoHighlightsBannerVisible => (!HighlightCategories?.Any() ?? true) && !IsBusy;

        public string NoHighlightsText => App.IsFreeUser ? "Upgrade to keep track of all those great ideas!" : "Highlight your key takeaways while reading the reviews - they'll be stored here.";

        public bool IsUpgradeButtonVisible => App.IsFreeUser;

        public LibraryHighlightsTabViewModel()
        {

        }

        /// <summary>
        /// Re-raises the properties that depend on IsBusy or App.IsFreeUser, which no setter in
        /// this class announces.
        /// </summary>
        public void RefreshUIProperties()
        {
            OnPropertyChanged(nameof(IsHighlightsCategoriesVisible));
            OnPropertyChanged(nameof(IsNoHighlightsBannerVisible));
            OnPropertyChanged(nameof(NoHighlightsText));
            OnPropertyChanged(nameof(IsUpgradeButtonVisible));
        }
    }
}
