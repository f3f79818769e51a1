/*
 * Backs an achievements screen with two sub-tabs, a badge list and three collapsible questions.
 * CalculateCollectedBadges counts read reviews from StorageLibrary, marks every badge whose review
 * threshold is met, and reassigns Badges. The Badges setter then notifies the derived count,
 * progress, info label and padding. IsBadgesVisible sets the colors of both sub-tab headers, and
 * the learning-hours tab always takes the inverse. Each question flag sets its own arrow rotation
 * and title color, and the derived properties are recomputed on each read after a notification.
 */
using TalsaTia.Models;
using TalsaTia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class AchievementsTabViewModel : ViewModelBase
    {
        #region Members

        /// <summary>
        /// Thresholds ascend, so any review count collects a leading run of this list: with 25 read
        /// reviews Bronze and Silver are collected and Gold is not.
        /// </summary>
        private List<Badge> _badges = new List<Badge>()
        {
            new Badge(){Reviews = 10, Name = "Bronze", AwardImage = "achievements_badge_bronze"},
            new Badge(){Reviews = 20, Name = "Silver", AwardImage = "achievements_badge_silver"},
            new Badge(){Reviews = 50, Name = "Gold", AwardImage = "achievements_badge_gold"},
            new Badge(){Reviews = 100, Name = "Platinum", AwardImage = "achievements_badge_platinum"},
            new Badge(){Reviews = 250, Name = "Diamond", AwardImage = "achievements_badge_diamond"}            
        };

        /// <summary>
        /// The badges sub-tab starts selected.
        /// </summary>
        private bool _isBadgesVisible = true;
        private int _readReviews;
        private int _pointsAttainedDuringYear;
        private bool _isQuestionExpanded1;
        private bool _isQuestionExpanded2;
        private bool _isQuestionExpanded3;

        #endregion

        #region Constants

        private static readonly Color SelectedSubTabColor = Color.Black;
        private static readonly Color DisabledSubTabColor = Color.FromHex("#98A0AE");
        private static readonly Color DefaultColor = Color.FromHex("#5694AE");

        #endregion

        #region Public Properties

        public List<Badge> Badges
        {
            get => _badges;
            set
            {
                // Compares by reference, so passing the same list after mutating its badges raises
                // no notifications; CalculateCollectedBadges passes a new list instance so this
                // check lets the update through.
                if (Equals(_badges, value))
                {
                    return;
                }
                _badges = value;
                // Dependent properties are notified before Badges itself so every binding derived
                // from the list refreshes when it is replaced.
                OnPropertyChanged(nameof(BadgesCollected));
                OnPropertyChanged(nameof(BadgesProgress));
                OnPropertyChanged(nameof(IsInfoLabelVisible));
                OnPropertyChanged(nameof(BadgesPadding));
                OnPropertyChanged(nameof(Badges));
            }
        }

        public bool IsBadgesVisible
        {
            get => _isBadgesVisible;
            set
            {
                if (_isBadgesVisible == value)
                {
                    return;
                }
                _isBadgesVisible = value;
                // Visibility and colors of both tabs derive from this one flag, so all of them are
                // re-raised together.
                OnPropertyChanged(nameof(IsCertLearningHoursVisible));
                OnPropertyChanged(nameof(CertLearningHoursTextColor));
                OnPropertyChanged(nameof(CertLearningHoursBackgroundColor));
                OnPropertyChanged(nameof(BadgesTextColor));
                OnPropertyChanged(nameof(BadgesBackgroundColor));
                OnPropertyChanged(nameof(IsBadgesVisible));
            }
        }

        public bool IsCertLearningHoursVisible => !IsBadgesVisible;

        /// <summary>
        /// The selected tab gets white text on DefaultColor and the other tab gets the inverse.
        /// </summary>
        public Color BadgesTextColor => IsBadgesVisible ? Color.White : DefaultColor;

        public Color BadgesBackgroundColor => IsBadgesVisible ? DefaultColor : Color.White;

        public Color CertLearningHoursTextColor => IsCertLearningHoursVisible ? Color.White : DefaultColor;

        public Color CertLearningHoursBackgroundColor => IsCertLearningHoursVisible ? DefaultColor : Color.White;

        public int BadgesCollected => Badges.Count(b => b.IsCollected);

        /// <summary>
        /// Divides by 5.0, the size of the default badge list: 2 collected badges give 0.4.
        /// </summary>
        public double BadgesProgress => BadgesCollected / 5.0;

        public int ReadReviews
        {
            get => _readReviews;
            set
            {
                if (_readReviews == value)
                {
                    return;
                }                
                _readReviews = value;
                OnPropertyChanged(nameof(ReadReviews));
            }
        }

        public bool IsInfoLabelVisible => BadgesCollected > 0;

        /// <summary>
        /// Top padding grows from 80 to 100 once at least one badge is collected and the info label
        /// appears.
        /// </summary>
        public Thickness BadgesPadding => IsInfoLabelVisible ? new Thickness(0, 100, 0, 20) : new Thickness(0, 80, 0, 20);

        public int PointsAttainedDuringYear
        {
            get => _pointsAttainedDuringYear;
            set
            {
                if (_pointsAttainedDuringYear == value)
                {
                    return;
                }
                _pointsAttainedDuringYear = value;
                OnPropertyChanged(nameof(PointsAttainedDuringYear));
            }
        }

        /// <summary>
        /// Read from the local clock on each access.
        /// </summary>
        public int Year => DateTime.Now.Year;

        public bool IsQuestionExpanded1
        {
            get => _isQuestionExpanded1;
            set
            {
                if (_isQuestionExpanded1 == value)
                {
                    return;
                }
                _isQuestionExpanded1 = value;
                OnPropertyChanged(nameof(Expander1Rotation));
                OnPropertyChanged(nameof(Question1Color));
                OnPropertyChanged(nameof(IsQuestionExpanded1));
            }
        }

        public bool IsQuestionExpanded2
        {
            get => _isQuestionExpanded2;
            set
            {
                if (_isQuestionExpanded2 == value)
                {
                    return;
                }
                _isQuestionExpanded2 = value;
                OnPropertyChanged(nameof(Expander2Rotation));
                OnPropertyChanged(nameof(Question2Color));
                OnPropertyChanged(nameof(IsQuestionExpanded2));
            }
        }

        public bool IsQuestionExpanded3
        {
            get => _isQuestionExpanded3;
            set
            {
                if (_isQuestionExpanded3 == value)
                {
                    return;
                }
                _isQuestionExpanded3 = value;
                OnPropertyChanged(nameof(Expander3Rotation));
                OnPropertyChanged(nameof(Question3Color));
                OnPropertyChanged(nameof(IsQuestionExpanded3));
            }
        }

        /// <summary>
        /// The arrow sits at 0 degrees while its question is open and at 180 while closed; the
        /// matching title color switches to #014F70 when open.
        /// </summary>
        public double Expander1Rotation => IsQuestionExpanded1 ? 0 : 180;

        public string Question1Color => IsQuestionExpanded1 ? "#014F70" : "Black";

        public double Expander2Rotation => IsQuestionExpanded2 ? 0 : 180;

        public string Question2Color => IsQuestionExpanded2 ? "#014F70" : "Black";

        public double Expander3Rotation => IsQuestionExpanded3 ? 0 : 180;

        public string Question3Color => IsQuestionExpanded3 ? "#014F70" : "Black";

        #endregion

        #region Methods

        [HandleExceptionsAlert(false), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void CalculateCollectedBadges()
        {
            // Counts reviews whose IsRead flag is set; the ReadReviews setter notifies only when
            // the count changes.
            ReadReviews = StorageLibrary.Reviews.Count(r => r.IsRead);
            // The copy holds the same Badge objects, so the loop changes the shared badges in
            // place; only the new list instance gets past the setter's reference check.
            var newBadgesList = new List<Badge>(Badges);
            foreach (var badge in newBadgesList)
            {
                // Each flag is reassigned rather than only set, so a lower count later clears
                // badges again; with 25 reviews Bronze (10) and Silver (20) are collected.
                badge.IsCollected = ReadReviews >= badge.Reviews;
            }
            Badges = newBadgesList;             
            OnPropertyChanged(nameof(IsInfoLabelVisible));
            OnPropertyChanged(nameof(BadgesPadding));
        }

        #endregion

        #region Sub Classes

        /// <summary>
        /// Raises no change notification of its own, so bindings to ActiveImage and LabelColor
        /// refresh only when Badges is replaced.
        /// </summary>
        public class Badge
        {
            public string AwardImage { get; set; }
            /// <summary>
            /// An uncollected badge shows the empty badge image instead of its award image.
            /// </summary>
            public string ActiveImage => IsCollected ? AwardImage : "achievements_badge_empty";
            public int Reviews { get; set; }
            public string ReviewsText => $"{Reviews} reviews";
            public string Name { get; set; }
            public bool IsCollected { get; set; }
            /// <summary>
            /// Collected badges use the same grey as DisabledSubTabColor for their labels.
            /// </summary>
            public string LabelColor => IsCollected ? "#98A0AE" : "Black";
        }

        #endregion
    }
}
