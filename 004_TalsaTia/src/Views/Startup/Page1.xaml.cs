/*
 * Code-behind for a startup page that builds its compiled XAML content in the constructor.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views.Startup
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Page1 : ContentPage
    {
        public Page1 ()
        {
            InitializeComponent ();
        }
        
        void RecurlyTest()
        {
            
        }

        /// <summary>
        /// Has the sender and arguments shape of a Xamarin.Forms Clicked handler.
        /// </summary>
        void TestButton_Clicked(object sender, EventArgs e)
        {
        }
    }
}
