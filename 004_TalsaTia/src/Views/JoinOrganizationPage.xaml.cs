/*
 * Page where a user enters an organization ID; sending shows an alert naming that ID and returns
 * to the previous page, while the back button only returns.
 */
using TalsaTia.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class JoinOrganizationPage : ContentPage
    {
        public JoinOrganizationPage()
        {
            InitializeComponent();
        }

        public static void Init()
        {

        }

        void BackButton_Clicked(object sender, EventArgs e)
        {
            AppShell.Back();
        }

        void SendRequest_Clicked(object sender, EventArgs e)
        {
            // Blank or whitespace-only IDs leave the page open with no alert.
            if (String.IsNullOrWhiteSpace(_id.Text))
                return;

            App.Alert($"Your request has been sent to organization with ID - {_id.Text}", "Information", "OK");

            AppShell.Back();
        }
    }
}
