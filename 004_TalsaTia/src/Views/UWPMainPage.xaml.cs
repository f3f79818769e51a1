/*
 * Tabbed main page whose tabs come from compiled XAML; it reacts to tab switches through one
 * handler wired in the constructor.
 */
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [DesignTimeVisible(false)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UWPMainPage : TabbedPage
    {
        public UWPMainPage()
        {
            InitializeComponent();
            // Subscribed after InitializeComponent, so setting up the XAML children does not run
            // the handler.
            CurrentPageChanged += UWPMainPage_CurrentPageChanged;
        }

        private void UWPMainPage_CurrentPageChanged(object sender, System.EventArgs e)
        {
            if(Children[0] != CurrentPage)
            {
                Page p = Children[1];
                p = CurrentPage;
            }
        }
    }
}
