/*
 * Bindable state for the connected-accounts screen: an account id, a referral link and a
 * connected-account number. Each setter returns early when the new value equals the stored one;
 * otherwise it stores the value and calls OnPropertyChanged with that property's name.
 */
using TalsaTia.ViewModels;
using System;

namespace TalsaTia.Views
{
    public class ManageConnectedAccountsViewModel : ViewModelBase
    {
        private string _accountId;
        public string AccountId
        {
            get => _accountId;
            set
            {
                // The ordinal comparison is case-sensitive, so changing "abc" to "ABC" still
                // notifies, while two nulls count as equal and raise nothing.
                if (string.Equals(_accountId, value, StringComparison.Ordinal))
                {
                    return;
                }

                _accountId = value;
                OnPropertyChanged(nameof(AccountId));
            }
        }

        private string _referralLink;
        public string ReferralLink
        {
            get => _referralLink;
            set
            {
                if (string.Equals(_referralLink, value, StringComparison.Ordinal))
                {
                    return;
                }

                _referralLink = value;
                OnPropertyChanged(nameof(ReferralLink));
            }
        }

        private int _connectedAccountNumber;
        public int ConnectedAccountNumber
        {
            get => _connectedAccountNumber;
            set
            {
                if (_connectedAccountNumber == value)
                {
                    return;
                }

                _connectedAccountNumber = value;
                OnPropertyChanged(nameof(ConnectedAccountNumber));
            }
        }

        public ManageConnectedAccountsViewModel()
        {
        }
    }
}
