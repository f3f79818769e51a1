/*
 * A Xamarin.Forms content page whose constructor builds its XAML-declared layout, with click and
 * tap handlers taking the standard sender and event arguments.
 */
using ReviewRenderer;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ReviewRenderer
{
    [DesignTimeVisible(false)]
    public partial class ExamplePage : ContentPage
    {
        public ExamplePage()
        {
            // Creates the XAML-declared elements; without this call the page shows no content.
            InitializeComponent();
        }

        void Parse_Clicked(object sender, EventArgs e)
        {
        }

        void YoutubeVideo_Tapped(object sender, EventArgs e)
        {
        }

        void ImageInsideReview_Clicked(object sender, EventArgs e)
        {
        }

        void SupportedReferenceLink_Tapped(object sender, EventArgs e)
        {
        }
    }
}
