/*
 * Holds the page's bindable state, which is the referral link and a flag for whether the copied
 * notice is visible. Each setter raises a change notification only when the stored value actually
 * differs.
 */
using TalsaTia.ViewModels;
using System;

namespace TalsaTia.Views
{
    public class ReferralProgramPageViewModel : ViewModelBase
    {
        private string _referralURL = "";
        public string ReferralURL
        {
            get => _referralURL;
            set
            {
                // The ordinal comparison is case-sensitive, so a link that differs only in letter
                // case still counts as a change and notifies the bindings.
                if (string.Equals(_referralURL, value, StringComparison.Ordinal)) return;
                _referralURL = value;
                OnPropertyChanged(nameof(ReferralURL));
            }
        }

        private bool _isLinkCopiedVisible = false;
        public bool IsLinkCopiedVisible
        {
            get => _isLinkCopiedVisible;
            set
            {
                if (_isLinkCopiedVisible == value) return;
                _isLinkCopiedVisible = value;
                OnPropertyChanged(nameof(IsLinkCopiedVisible));
            }
        }
    }
}
