/*
 * Code-behind for a quiz start screen, holding the chosen issue and a read-confirmation flag in
 * one static view model. InitPage fills that model before navigation and blocks the quiz when the
 * user's name is unset. Tapping the confirmation toggles the flag, and Take Quiz loads questions
 * through QuizQuestionsPage.InitPage, navigating only if that succeeds.
 */
using System;
using System.Threading.Tasks;
using TalsaTia.Models;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class QuizStartPage : ContentPage, IBackButtonHandler
	{
		/// <summary>
		/// Static so InitPage can fill it before any page exists; each constructed page binds to
		/// this same instance.
		/// </summary>
		public static QuizzViewModel ViewModel { get; set; } = new QuizzViewModel();
		
		private static QuizStartPage _instance;
		
		public QuizStartPage()
		{
			InitializeComponent ();
			_instance = this;
			BindingContext = ViewModel;
			On<iOS>().SetUseSafeArea(true);
		}
		
		public static bool InitPage(IssueModel issue)
		{
			ViewModel.Title = issue.QuizPageTitle;
			ViewModel.IssueModel = issue;
			ViewModel.IsReadConfirmed = false;

			var firstName = StorageUsers.Me.first_name;
			var lastName = StorageUsers.Me.last_name;
			// Slashes are removed before comparing, so "N/A" also counts as an unset name.
			if (string.IsNullOrEmpty(firstName) || string.IsNullOrEmpty(lastName) || firstName?.Replace("/", "") == "NA" || lastName?.Replace("/", "") == "NA")
			{
				// Both branches return false, so the caller must not open the page.
				if (Device.RuntimePlatform == Device.UWP)
				{
					App.Alert("Name not set", "Information", "OK");
					return false;
				}
				ProfilePage.RequestName($"Fill out your name so that your certificate of completion is addressed to you properly", $"Your Name");
				return false;
			}
			
			return true;
		}
		
		private void BackButton_Clicked(object sender, EventArgs e)
		{
			AppShell.Back();
		}
		
		async void ConfirmRead_Tapped(object sender, EventArgs e)
		{
			ViewModel.IsReadConfirmed = !ViewModel.IsReadConfirmed;
		}

		async void TakeQuiz_Clicked(object sender, EventArgs e)
		{
			// Take Quiz does nothing until the confirmation has been toggled on.
			if (!ViewModel.IsReadConfirmed)
				return; // Do nothing
	
			try
			{
				var isQuestionsLoadComplete = await QuizQuestionsPage.InitPage(ViewModel.IssueModel);
				if (isQuestionsLoadComplete)
					AppShell.Goto<QuizQuestionsPage>("//main");
			}
			catch (Exception)
			{
				// On failure the loading popup is hidden and no navigation happens.
				LoadingContentPopup.Hide();
			}
		}

		[HandleExceptions]
		void IBackButtonHandler.Back()
		{
			BackButton_Clicked(null, null);
		}
		
		public static async void Backdoor_ScrollDown(double percents)
		{
			// Needs a constructed page in _instance. For example, percents 50 with a content
			// height of 2000 scrolls to y 1000, while 90 or more scrolls to the Take Quiz button
			// instead.
			await _instance._rootScroll.ScrollToAsync(0, 0, false);
			var yPos = _instance._rootScroll.ContentSize.Height * (percents / 100);
			await Task.Delay(10);
			if (percents >= 90)
				await _instance._rootScroll.ScrollToAsync(_instance._takeQuizButton, ScrollToPosition.End, animated: false);
			else
				await _instance._rootScroll.ScrollToAsync(0, yPos, animated: false);
		}
	}
}
