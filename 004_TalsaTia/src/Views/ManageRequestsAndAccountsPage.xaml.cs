/*
 * Drives a two-tab page of connected accounts and pending requests through one static view model
 * that every instance of the page shares. Init reloads both lists and selects the connected tab.
 * The tab handlers set the flag that decides what tapping an account does. Removing and connecting
 * run only after a confirmation prompt.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class ManageRequestsAndAccountsPage : ContentPage
    {
        /// <summary>
        /// Static, so loaded lists and the active tab persist across page instances and can be
        /// prepared before a page exists.
        /// </summary>
        public static ManageRequestsAndAccountsViewModel ViewModel { get; } = new ManageRequestsAndAccountsViewModel();

        public ManageRequestsAndAccountsPage()
        {
            InitializeComponent();
            BindingContext = ViewModel;
        }
        
        public static void Init()
        {
            ViewModel.LoadConnectedAccounts();
            ViewModel.LoadRequestsAccounts();

            // Only the flag is set; the tab images are left unchanged here.
            ViewModel.IsConnectedTabActive = true;
        }

        void BackButton_Clicked(Object sender, EventArgs e)
        {
            AppShell.Back();
        }

        void DeleteButton_Clicked(Object s, EventArgs e)
        {
            var side = s as BindableObject;

            // Each row's BindingContext is the account item it displays.
            ManageRequestsAndAccountsViewModel.Account account = side.BindingContext as ManageRequestsAndAccountsViewModel.Account;

            // Removal happens inside the confirm callback; null is passed as the other action.
            App.Ask($"{account.Name} will be removed. Are you sure?", () => {
                ViewModel.RemoveAccount(account);
            }, null);

        }

        void ConnectedTab_Clicked(Object sender, System.EventArgs e)
        {
            ViewModel.IsConnectedTabActive = true;

            // Update tab colors
            _connectedTab.Source = "tab_blue_left";
            _requestsTab.Source = "tab_white_right";
        }

        void RequestsTab_Clicked(Object sender, System.EventArgs e)
        {
            ViewModel.IsConnectedTabActive = false;

            // Update tab colors
            _connectedTab.Source = "tab_white_left";
            _requestsTab.Source = "tab_blue_right";
        }

        void Account_Tapped(Object s, EventArgs e)
        {
            var side = s as BindableObject;

            ManageRequestsAndAccountsViewModel.Account account = side.BindingContext as ManageRequestsAndAccountsViewModel.Account;
            
            // Connected accounts show their details; request entries offer to connect instead.
            if(ViewModel.IsConnectedTabActive)
            {
                App.Alert($"{account.Name}\n{account.Email}\n{account.AccountId}", "Information", "OK");
                return;
            }
            else
            {
                App.Ask($"{account.Name} will be connected. Are you sure?", () => {
                    ViewModel.ConnectAccount(account);
                },null);
            }
        }
    }
}
