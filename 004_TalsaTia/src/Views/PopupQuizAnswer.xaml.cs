/*
 * Shows one quiz answer result in a popup and closes it on OK. Show wraps the result in a view
 * model, keeps the page in a shared static field and pushes it. The OK handler clears that field
 * and pops every open popup.
 */
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupQuizAnswer : Rg.Plugins.Popup.Pages.PopupPage
    {
        public static PopupQuizAnswer _activePopup;

        public PopupQuizAnswer()
        {
            InitializeComponent();
        }

        public static void Show(QuizResultsSummaryViewModel.AnswerResult answerResult)
        {
            _activePopup = new PopupQuizAnswer
            {
                BindingContext = new PopupQuizAnswerViewModel(answerResult)
            };
            PopupNavigation.Instance.PushAsync(_activePopup);
        }


        // Closing the popup
        private void OkButton_Tapped(object sender, EventArgs e)
        {
            _activePopup = null;
            // Pops only when a popup is open.
            if (PopupNavigation.Instance.PopupStack.Count == 0)
                return;
            // Clears the whole popup stack, not just this page.
            PopupNavigation.Instance.PopAllAsync();
        }
    }
}
