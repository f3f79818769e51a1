/*
 * Gives the shuffle popup its own entry point by passing BadgeType.Shuffle to the inherited badge
 * popup's static Show.
 */
using TalsaTia.Models;
using TalsaTia.ViewModels;
using TalsaTia.Views;
using TalsaTia.Controls;
using Xamarin.Forms;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Pages;

namespace TalsaTia.Views
{
    public class PopupShuffleForYou : PopupBadgeEarned
    {
        public static void Show()
        {
            Show(BadgeType.Shuffle);
        }
    }
}
