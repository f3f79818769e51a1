/*
 * Holds the bindable profile state for a profile screen. RefreshState copies the current user from
 * StorageUsers.Me into the properties, formatting status and plan, deciding referral visibility,
 * reading notification state and choosing a profile image. It then replaces blank fields with
 * placeholder text and finally derives button visibility from UserType, MembershipPlan and Status.
 * Each setter compares the new value with its backing field and raises OnPropertyChanged only on a
 * real change, so repeated refreshes stay quiet. The order matters: UpdateUIForUserType reads
 * values only after the placeholders are applied.
 */
using System;

using TalsaTia.Models;
using TalsaTia.Services;

using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class ProfileViewModel : TalsaTia.ViewModels.ViewModelBase
    {
        // backing fields for public properties
        string _name, _status, _accountID, _occupation, _location, _membershipPlan, _notifications, _userType, _referralExpireDate;

        ImageSource _imageFile;
        bool _isJoinOrganizationVisible, _isReferralVisible;
        bool _isUpgradeButtonVisible, _isStartTrialButtonVisible, _isReactivateButtonVisible;
        /// <summary>
        /// Starts as "Start Trial" so the button has a label before the first refresh.
        /// </summary>
        string _referralLink, _startTrialButtonLabel = "Start Trial";

        public string Name
        {
            get { return this._name; }
            set
            {
                // The ordinal comparison is case-sensitive, so a change in case alone still counts
                // as a change and raises a notification.
                if (string.Equals(this._name, value, StringComparison.Ordinal))
                    return;
                this._name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public string Status
        {
            get { return this._status; }
            set
            {
                if (string.Equals(this._status, value, StringComparison.Ordinal))
                    return;
                this._status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public string AccountID
        {
            get { return this._accountID; }
            set
            {
                if (string.Equals(this._accountID, value, StringComparison.Ordinal))
                    return;
                this._accountID = value;
                OnPropertyChanged(nameof(AccountID));
            }
        }

        public string Occupation
        {
            get { return this._occupation; }
            set
            {
                if (string.Equals(this._occupation, value, StringComparison.Ordinal))
                    return;
                this._occupation = value;
                OnPropertyChanged(nameof(Occupation));
            }
        }

        public string Location
        {
            get { return this._location; }
            set
            {
                if (string.Equals(this._location, value, StringComparison.Ordinal))
                    return;
                this._location = value;
                OnPropertyChanged(nameof(Location));
            }
        }

        public string MembershipPlan
        {
            get { return this._membershipPlan; }
            set
            {
                if (string.Equals(this._membershipPlan, value, StringComparison.Ordinal))
                    return;
                this._membershipPlan = value;
                OnPropertyChanged(nameof(MembershipPlan));
            }
        }

        public string ReferralLink
        {
            get { return this._referralLink; }
            set
            {
                if (string.Equals(this._referralLink, value, StringComparison.Ordinal))
                    return;
                this._referralLink = value;
                OnPropertyChanged(nameof(ReferralLink));
            }
        }

        public string Notifications
        {
            get { return this._notifications; }
            set
            {
                if (string.Equals(this._notifications, value, StringComparison.Ordinal))
                    return;
                this._notifications = value;
                OnPropertyChanged(nameof(Notifications));
            }
        }

        public ImageSource ImageFile
        {
            get { return this._imageFile; }
            set
            {
                // object.Equals is used because ImageSource is not a string; a null-to-null
                // assignment counts as equal and raises nothing.
                if (object.Equals(this._imageFile, value))
                    return;
                this._imageFile = value;
                OnPropertyChanged(nameof(ImageFile));
            }
        }

        public string UserType
        {
            get { return this._userType; }
            set
            {
                if (string.Equals(this._userType, value, StringComparison.Ordinal))
                    return;
                this._userType = value;
                OnPropertyChanged(nameof(UserType));
            }
        }

        public string ReferralExpireDate
        {
            get { return this._referralExpireDate; }
            set
            {
                if (string.Equals(this._referralExpireDate, value, StringComparison.Ordinal))
                    return;
                this._referralExpireDate = value;
                OnPropertyChanged(nameof(ReferralExpireDate));
            }
        }

        public bool IsUpgradeButtonVisible
        {
            get { return this._isUpgradeButtonVisible; }
            set
            {
                if (this._isUpgradeButtonVisible == value)
                    return;
                this._isUpgradeButtonVisible = value;
                OnPropertyChanged(nameof(IsUpgradeButtonVisible));
            }
        }

        public bool IsStartTrialButtonVisible
        {
            get { return this._isStartTrialButtonVisible; }
            set
            {
                if (this._isStartTrialButtonVisible == value)
                    return;
                this._isStartTrialButtonVisible = value;
                OnPropertyChanged(nameof(IsStartTrialButtonVisible));
            }
        }

        public bool IsReactivateButtonVisible
        {
            get { return this._isReactivateButtonVisible; }
            set
            {
                if (this._isReactivateButtonVisible == value)
                    return;
                this._isReactivateButtonVisible = value;
                OnPropertyChanged(nameof(IsReactivateButtonVisible));
            }
        }


        /// <summary>
        /// The getter always returns false and the setter stores nothing. Assigning true, as
        /// UpdateUIForUserType does for non-free users, raises a notification, but the binding
        /// still reads false. Assigning false returns early.
        /// </summary>
        public bool IsReferFriendVisible { get { return false; } set { if (IsReferFriendVisible == value) return; OnPropertyChanged(nameof(IsReferFriendVisible)); } }

        public bool IsJoinOrganizationVisible
        {
            get { return _isJoinOrganizationVisible; }
            set
            {
                if (_isJoinOrganizationVisible == value) return;
                _isJoinOrganizationVisible = value;
                OnPropertyChanged(nameof(IsJoinOrganizationVisible));
            }
        }

        /// <summary>
        /// Same pattern as IsReferFriendVisible: it reads false no matter what is assigned, and
        /// only an assignment of true raises a notification.
        /// </summary>
        public bool IsConnectedAccountsVisible { 
            get { return false; } 
            set
            {
                if (IsConnectedAccountsVisible == value) return;
                OnPropertyChanged(nameof(IsConnectedAccountsVisible));
            }
        }

        public bool IsReferralVisible
        {
            get { return _isReferralVisible; }
            set
            {
                if (_isReferralVisible == value) return;
                _isReferralVisible = value;
                OnPropertyChanged(nameof(IsReferralVisible));
            }
        }

        public string StartTrialButtonLabel
        {
            get { return _startTrialButtonLabel; }
            set
            {
                if (string.Equals(this._startTrialButtonLabel, value, StringComparison.Ordinal)) return;
                _startTrialButtonLabel = value;
                OnPropertyChanged(nameof(StartTrialButtonLabel));
            }
        }

        /// <summary>
        /// Computed on every read, with no backing field and no change notification.
        /// </summary>
        public bool IsNot_iOS { get { return Device.RuntimePlatform != Device.iOS; } }
        /// <summary>
        /// Debug builds need 1 tap. Otherwise iOS needs 3 taps and every other platform needs 2.
        /// </summary>
        public int NumberOfTapsToOpenDebug { get { return App.IsDebug ? 1 : App.IsiOS ? 3 : 2; } }
        public bool IsLogsVisible { get { return false; } }

        /// <summary>
        /// Every assignment goes through the setters, so the UI is notified of each placeholder. An
        /// empty UserType becomes "regular", which matches neither "free" nor "clinic" in
        /// UpdateUIForUserType.
        /// </summary>
        void FillEmptyFieldsWithDummyData()
        {
            // The Name built in RefreshState is " " when both name parts are null. That is
            // whitespace, so it is replaced here, and Title gets the same placeholder.
            if (string.IsNullOrWhiteSpace(Name))
                Title = Name = "Your Name";
            if (string.IsNullOrWhiteSpace(Status))
                Status = "N/A";
            if (string.IsNullOrWhiteSpace(AccountID))
                AccountID = "N/A";
            if (string.IsNullOrWhiteSpace(Occupation))
                Occupation = "N/A";
            if (string.IsNullOrWhiteSpace(Location))
                Location = "N/A";
            if (string.IsNullOrWhiteSpace(MembershipPlan))
                MembershipPlan = "N/A";
            if (string.IsNullOrWhiteSpace(UserType))
                UserType = "regular";
            if (string.IsNullOrWhiteSpace(ReferralLink))
                ReferralLink = "N/A";
            if (string.IsNullOrWhiteSpace(ReferralExpireDate))
                ReferralExpireDate = "N/A";
        }

        public void UpdateNotificationsState()
        {
            // The boolean result is mapped to the display strings "On" or "Off".
            Notifications = PlatformDelegates.CheckNotifications(false) ? "On" : "Off";
        }

        public void RefreshState()
        {
            // A null name part concatenates as empty, so a user with only a first name gets a
            // trailing space.
            Name = StorageUsers.Me.first_name + " " + StorageUsers.Me.last_name;
            Title = Name;
            var status = StorageUsers.Me.status;
            // A null status stays null so that FillEmptyFieldsWithDummyData later shows "N/A".
            Status = status == null ? null : Utils.FirstCharToUpper(status);
            AccountID = StorageUsers.Me.account_id;
            Occupation = StorageUsers.Me.occupation;
            Location = StorageUsers.Me.location;
            ReferralLink = StorageUsers.Me.referral_link;
            UserType = StorageUsers.Me.user_type;
            var plan = StorageUsers.Me.membership_plan;
            // When IsFreeUser is set, "Free" is shown whatever the stored plan says. Otherwise the
            // plan goes through FirstCharToUpper, and a null plan stays null.
            MembershipPlan = StorageUsers.IsFreeUser ? "Free" : (plan == null ? null : Utils.FirstCharToUpper(plan));
            // ReferralExpireDate is updated only when an expiry exists. With no expiry it keeps
            // its previous value, or the "N/A" placeholder, and is hidden.
            IsReferralVisible = StorageUsers.Me.referral_expiry != null;
            if (IsReferralVisible)
            {
                var expires = StorageUsers.Me.referral_expiry;
                // Uses the numeric year-month-day pattern rather than a culture-specific date
                // format.
                ReferralExpireDate = expires != null ? expires.GetValueOrDefault().ToString("yyyy-MM-dd") : null;
            }
            UpdateNotificationsState();
            // Any exception from the path check falls back to the bundled "dummy_profile" image.
            // The string paths reach ImageSource through Xamarin.Forms' implicit conversion.
            try
            {
            if (!string.IsNullOrEmpty(StorageUsers.Me.image_path) && System.IO.File.Exists(StorageUsers.Me.image_path))
                ImageFile = StorageUsers.Me.image_path;
            else
                ImageFile = "dummy_profile";
            }
            catch (Exception)
            {
                ImageFile = "dummy_profile";
            }
            // Runs after all fields are loaded, so only values still blank get placeholders. It
            // runs before UpdateUIForUserType so that method sees the final values.
            FillEmptyFieldsWithDummyData();
            UpdateUIForUserType();
        }


        public void UpdateUIForUserType()
        {
            // The upgrade button appears only on iOS and only when a monthly subscription is
            // active.
            IsUpgradeButtonVisible = Device.RuntimePlatform == Device.iOS && StorageSubscriptions.Has_iOS_MonthlyActiveSubscription();
            // This is an exact ordinal match on the raw user_type value, which RefreshState does
            // not capitalize, so "Free" would not match.
            IsStartTrialButtonVisible = UserType == "free";

            IsReferFriendVisible = UserType != "free";
            // Always hidden, whatever the user type.
            IsJoinOrganizationVisible = false;
            IsConnectedAccountsVisible = UserType == "clinic";
            // ToLower makes the match case-insensitive, which matters because RefreshState
            // capitalizes the plan. A null plan compares unequal and keeps "Start Trial", and so
            // does the "Free" label shown to free users.
            StartTrialButtonLabel = MembershipPlan?.ToLower() == "expired" ? "Subscribe" : "Start Trial";
            // Status was capitalized in RefreshState, hence the ToLower. The "N/A" placeholder
            // gives false, and iOS never shows this button.
            IsReactivateButtonVisible = Status?.ToLower() == "cancelled" && Device.RuntimePlatform != Device.iOS;
        }
    }
}
