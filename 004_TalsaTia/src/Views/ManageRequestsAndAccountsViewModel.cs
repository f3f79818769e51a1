/*
 * Holds the state for a two-tab screen that lists connected accounts and pending request accounts,
 * filled with generated sample accounts. The connected-tab flag decides which of the two lists
 * ActiveAccountsList points to, and each tab's header text and color are computed from that flag
 * and from the list counts. The load methods refill the lists in place. The remove and connect
 * methods edit the lists directly, so they raise the tab-text change notifications themselves,
 * because editing a list in place does not run a property setter.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using TalsaTia.ViewModels;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class ManageRequestsAndAccountsViewModel : ViewModelBase
    {
        private bool _isConnectedTabActive;
        public bool IsConnectedTabActive
        {
            get => _isConnectedTabActive;
            set
            {
                if (_isConnectedTabActive == value)
                {
                    return;
                }
                // The setter returned early if the value was unchanged, so the notifications and
                // the list swap below happen only when the tab actually changes.
                _isConnectedTabActive = value;
                OnPropertyChanged(nameof(IsRequestsTabActive));
                OnPropertyChanged(nameof(TabConnectedTextColor));
                OnPropertyChanged(nameof(TabRequestsTextColor));
                OnPropertyChanged(nameof(IsConnectedTabActive));
                // ActiveAccountsList becomes the same instance as one of the two lists, not a
                // copy, so later edits made through it change that tab's list.
                ActiveAccountsList = _isConnectedTabActive ? ConnectedAccountsList : RequestsAccountsList;
            }
        }
        public bool IsRequestsTabActive => !IsConnectedTabActive;

        /// <summary>
        /// The text is read from Count when the header is bound, so it refreshes only when a change
        /// notification for TabConnectedText is raised. For example, 8 loaded accounts give
        /// "Connected (8)".
        /// </summary>
        public string TabConnectedText => String.Format("Connected ({0})", ConnectedAccountsList.Count);

        /// <summary>
        /// The active tab is shown in white and the inactive tab in the fixed hex color;
        /// TabRequestsTextColor mirrors this.
        /// </summary>
        public Color TabConnectedTextColor => IsConnectedTabActive ? Color.White : Color.FromHex("#6B7587");

        public string TabRequestsText => String.Format("Requests ({0})", RequestsAccountsList.Count);

        public Color TabRequestsTextColor => IsConnectedTabActive ? Color.FromHex("#6B7587") : Color.White;

        private ObservableCollection<Account> _activeAccountsList = new ObservableCollection<Account>();
        public ObservableCollection<Account> ActiveAccountsList
        {
            get => _activeAccountsList;
            set
            {
                // For these collections, Equals compares references, so assigning the same
                // instance again raises no notification.
                if (Equals(_activeAccountsList, value))
                {
                    return;
                }
                _activeAccountsList = value;
                OnPropertyChanged(nameof(ActiveAccountsList));
            }
        }
        private ObservableCollection<Account> _connectedAccountsList = new ObservableCollection<Account>();
        public ObservableCollection<Account> ConnectedAccountsList
        {
            get => _connectedAccountsList;
            set
            {
                if (Equals(_connectedAccountsList, value))
                {
                    return;
                }
                _connectedAccountsList = value;
                OnPropertyChanged(nameof(TabConnectedText));
                OnPropertyChanged(nameof(ConnectedAccountsList));
            }
        }
        private ObservableCollection<Account> _requestsAccountsList = new ObservableCollection<Account>();
        public ObservableCollection<Account> RequestsAccountsList
        {
            get => _requestsAccountsList;
            set
            {
                if (Equals(_requestsAccountsList, value))
                {
                    return;
                }
                _requestsAccountsList = value;
                OnPropertyChanged(nameof(TabRequestsText));
                OnPropertyChanged(nameof(RequestsAccountsList));
            }
        }
        public void LoadConnectedAccounts()
        {
            // Clearing and refilling the existing instance keeps any ActiveAccountsList reference
            // to it valid.
            ConnectedAccountsList.Clear();
            for (int i=1;i <= 8;i++)
            {
                ConnectedAccountsList.Add(new Account()
                {
                    Name = $"Name{i} Connected{i}",
                    Email = $"connected{i}@domain{i}.com",
                    AccountId = $"PN-{Guid.NewGuid().ToString().Substring(0, 8).ToUpper()}",
                });
            }
        }
        public void LoadRequestsAccounts()
        {
            RequestsAccountsList.Clear();
            for (int i = 1; i <= 3; i++)
            {
                RequestsAccountsList.Add(new Account()
                {
                    Name = $"Name{i} Request{i}",
                    Email = $"request{i}@domain{i}.com",
                    AccountId = $"PN-{Guid.NewGuid().ToString().Substring(0,8).ToUpper()}",
                });
            }
        }
        internal void RemoveAccount(Account account)
        {
            // The account is removed from whichever list is active. Both tab texts are notified
            // because either list may be the one that shrank.
            ActiveAccountsList.Remove(account);
            OnPropertyChanged(nameof(TabConnectedText));
            OnPropertyChanged(nameof(TabRequestsText));
        }
        internal void ConnectAccount(Account account)
        {
            // Inserting at index 0 puts the newly connected account at the top of the connected
            // list. Removing it from the requests list does nothing if it is not there.
            ConnectedAccountsList.Insert(0, account);
            RequestsAccountsList.Remove(account);
            OnPropertyChanged(nameof(TabConnectedText));
            OnPropertyChanged(nameof(TabRequestsText));
            OnPropertyChanged(nameof(ActiveAccountsList));
        }
        public class Account
        {
            public string Name { get; set; }
            public string Email { get; set; }
            public string AccountId { get; set; }
        }
    }
}
