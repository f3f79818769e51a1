/*
 * Code-behind for a view showing achievements: the constructor records itself in a static field
 * and sets its binding context, tap handlers forward to shared tab and expander routines,
 * collected badges can be shared, and an FAQ page opens through the platform launcher.
 */
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.APIClient;
using TalsaTia.Services;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AchievementsTabView : ContentView
    {
        /// <summary>
        /// Holds the most recently constructed view; each construction overwrites it, and Instace
        /// returns it whichever instance is asked.
        /// </summary>
        private static AchievementsTabView _instance;
        public AchievementsTabView Instace => _instance;

        #region Init

        public AchievementsTabView()
        {
            InitializeComponent();

            _instance = this;
            BindingContext = ViewModel;
        }

        [HandleExceptions]
        public static void InitView()
        {
            RefreshStatistics();
        }

        #endregion

        #region Local Methods

        [HandleExceptionsAlert(false)]
        private void AchiementsSubtabLabelClick(object sender, EventArgs e)
        {
            Tab_Tapped(sender, e);
        }

        /// <summary>
        /// The FAQ's question expanded has been tapped.
        /// </summary>
        [HandleExceptionsAlert(false)]
        private void ExpanderQuestion_Tapped(object sender, System.EventArgs e)
        {
            ExpandQuestion_Tapped(sender, e);
        }

        /// <summary>
        /// Share Badge
        /// </summary>
        private async void Badge_Tapped(object sender, EventArgs e)
        {
            try
            {
                // Any sender that isn't bindable, or whose binding context isn't a Badge, yields
                // null here.
                var badge = (sender as BindableObject)?.BindingContext as AchievementsTabViewModel.Badge;

                // A null badge and an uncollected badge both fail the != true test, so only
                // collected badges are shared.
                if (badge?.IsCollected != true)
                    return;

               await SharedRoutines.ShareBadge(badge.Name);
            }
            catch(Exception error)
            {
                // An async void handler has no caller to receive exceptions, so failures are only
                // logged.
                Logger.Error("Unable to handle click on badge", error);
            }
        }

        private async void OpenFaqsLink_Tapped(object sender, EventArgs e)
        {
            try
            {
                // TryOpenAsync reports whether the link could be opened, and that result is
                // ignored.
                await Launcher.TryOpenAsync("https://www.learning-portal.example/faqs/");
            }
            catch (Exception error)
            {
                Logger.Error("OpenFaqsLink_Tapped", error);
            }
        }
        #endregion
    }
}
