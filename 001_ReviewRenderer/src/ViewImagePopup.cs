using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace ReviewRenderer
{
    /// <summary>
    /// Shows a review image over the page; a tap on it closes the popup.
    /// </summary>
    public class ViewImagePopup : PopupPage
    {
        public ViewImagePopup(string imagePath)
        {
            var close = new TapGestureRecognizer();
            close.Tapped += async (s, e) => await PopupNavigation.Instance.RemovePageAsync(this);
            var image = new Image { Source = imagePath, Aspect = Aspect.AspectFit };
            image.GestureRecognizers.Add(close);
            Content = image;
        }

        public static Task Show(string imagePath)
        {
            return PopupNavigation.Instance.PushAsync(new ViewImagePopup(imagePath));
        }
    }
}
