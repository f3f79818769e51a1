/*
 * Part of the search root page: it holds one view model shared across the page type, can move
 * three topic buttons from the first three rows into a fourth row, and opens the review reader for
 * a tapped review.
 */
using TalsaTia.Models;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XFInAppBilling;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchRootPage : ContentPage
    {
        /// <summary>
        /// Static, so every instance of this page reads the same view model.
        /// </summary>
        public static SearchRootPageViewModel ViewModel { get; set; } = new SearchRootPageViewModel();

        private void ShowFourthTopicsRow() {
            _topicsRow4.IsVisible = true;

            // Each topic is taken out of its current row before being added to row four.
            _topicsRow1.Children.Remove(topic_load_management);
            _topicsRow2.Children.Remove(topic_surgical_interventions);
            _topicsRow3.Children.Remove(topic_tendons);
            
            _topicsRow4.Children.Add(topic_load_management);
            _topicsRow4.Children.Add(topic_surgical_interventions);
            _topicsRow4.Children.Add(topic_tendons);
        }
        void OnReviewSelected(object sender, EventArgs e) {
            // Navigation happens only when InitPage returns true; the sender's binding context
            // becomes null through the as-cast if it is not a ReviewModel.
            if (!ReadReviewPage.InitPage((sender as BindableObject).BindingContext as ReviewModel, false, true, false, null, null)) return;
            AppShell.Goto<ReadReviewPage>("//main");
        }
    }
}
