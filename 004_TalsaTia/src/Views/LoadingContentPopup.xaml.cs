using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadingContentPopup : PopupPage
    {
        public static LoadingContentPopup _activePopup;

        public LoadingContentPopup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Show the loading pop up
        /// </summary>
        /// <param name="text">Custom text</param>
        public static async Task Show(string text = "Loading...")
        {
            // Any failure is swallowed; callers keep running with no overlay.
            try
            {
                // Only one overlay is kept at a time; a second Show while one is active keeps the
                // first text and returns at once.
                if (_activePopup is null)
                {
                    _activePopup = new LoadingContentPopup();
                    _activePopup._label.Text = text;
                    await PopupNavigation.Instance.PushAsync(_activePopup);
                }
            }
            catch
            {
                // Could not show, anyway it is possible to work without any problem
            }
        }

        /// <summary>
        /// Hide the pop up
        /// </summary>
        public static void Hide()
        {
            try
            {
                // Cleared before touching the stack, so a later Show can push a new overlay even
                // if popping fails.
                _activePopup = null;

                if (PopupNavigation.Instance.PopupStack.Count == 0)
                    return;

                // Pops every popup on the stack, not only this overlay, and is not awaited, so
                // Hide returns before the pop finishes.
                PopupNavigation.Instance.PopAllAsync();
            }
            catch
            {
                // Could not hide, anyway it is possible to work without any problem
            }
        }
    }
}
