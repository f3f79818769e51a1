/*
 * Shows one podcast's details through a static view model shared by every instance, so InitPage
 * must run before this page is shown to load the title, the description and a link pulled out of
 * it. Downloading runs off the UI thread. It marks the podcast as downloaded first, fetches the
 * audio, reports the new state to the API and refreshes the library list, and it clears the mark
 * again on failure. Close and the back button both go to the podcast library or to the main page,
 * chosen by a flag InitPage stores.
 */
using System;
using System.Linq;
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.APIClient;
using TalsaTia.Models;
using TalsaTia.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PodcastPage : IBackButtonHandler {
		/// <summary>
		/// Stored by InitPage; decides where Close and Back navigate.
		/// </summary>
		private static bool _isBackToPodcastList;

		public PodcastPage() {
			InitializeComponent();
			BindingContext = ViewModel;
		}

		public static void InitPage(PodcastModel podcast, bool isBackToPodcastList = true) {
			_isBackToPodcastList = isBackToPodcastList;
			ViewModel.Title = podcast?.Title;
			ViewModel.PodcastModel = podcast;
			ViewModel.Description = podcast.Description;
			ViewModel.DescriptionLink = "";
			ExtractUrlFromDescription();
			ViewModel.RefreshUI();

			void ExtractUrlFromDescription() {
				var url = podcast.Description
					.Split("\t\n ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
					.Where(s => s.StartsWith("http://") || s.StartsWith("www.") || s.StartsWith("https://"))
					.LastOrDefault();

				if (string.IsNullOrWhiteSpace(url)) {
					return;
				}

				ViewModel.Description = podcast.Description.Replace(url, "");
				ViewModel.DescriptionLink = url.Trim();
			}
		}

		/// <summary>
		/// Static, so all PodcastPage instances bind to the same state that InitPage fills.
		/// </summary>
		public static PodcastPageViewModel ViewModel {
			get;
			set;
		} = new PodcastPageViewModel();


		[HandleExceptions]
		public static void OnDownloadStateChanged() => ViewModel.OnDownloadStateChanged();

		[HandleExceptionsAlert(false)]
		private void CloseButton_Clicked(object sender, EventArgs e) {
			if (_isBackToPodcastList) {
				AppShell.Goto<LibraryPodcastsPage>();
			} else {
				AppShell.GotoMain();
			}
		}


		private void DownloadButton_Clicked(object sender, EventArgs e) {
			// Runs on the thread pool without awaiting, which is why OnDownloadClicked sends every
			// UI change through InvokeOnMainThreadAsync.
			System.Threading.Tasks.Task.Run(() => OnDownloadClicked());
		}

		public static async System.Threading.Tasks.Task OnDownloadClicked() {
			var podcastModel = ViewModel.PodcastModel;
			if (podcastModel.IsDownloaded) {
				App.AlertAsync("Podcast already downloaded", "", "OK");
				return;
			}
			try {
				await Device.InvokeOnMainThreadAsync(() => {
					// Set before the download starts, so a second tap hits the already-downloaded
					// check; it is reset if the download fails.
					podcastModel.IsDownloaded = true;
					ViewModel.RefreshUI();
					ViewModel.IsDownloadEnabled = false;
					App.AlertAsync("Download started. You can listen podcast while you wait.",
						"Information", "OK");
				});

				var fileDownloadedSuccessfully = false;
				AC.TrackPodcastDownload(podcastModel.Title);
				fileDownloadedSuccessfully = await podcastModel.DownloadAudio();

				// The API is told about the new state only after the file arrived, and the library
				// view reloads only if the API call succeeded.
				if (fileDownloadedSuccessfully) {
					var isSuccess = await Api.Instance.UpdatePodcastState(podcastModel.Id,
						podcastModel.IsDownloaded);

					if (isSuccess) {
						await Device.InvokeOnMainThreadAsync(() => {
							LibraryPodcastsPage.InitView();
						});
					}
				} else {
					await Device.InvokeOnMainThreadAsync(() => {
						podcastModel.IsDownloaded = false;
					});
				}

			} catch (Exception e) {
				Logger.Error(e);
				await Device.InvokeOnMainThreadAsync(() => {
					podcastModel.IsDownloaded = false;
				});
			} finally {
				// Runs after success, failure or exception alike, re-enabling the button and
				// clearing the in-progress flag.
				await Device.InvokeOnMainThreadAsync(() => {
					ViewModel.IsDownloadEnabled = true;
					podcastModel.IsDownloadInProgress = false;
					ViewModel.RefreshUI();
				});
			}
		}

		private async void PlayButton_Clicked(object sender, EventArgs e) {
			try {
				await ListenPodcastPage.InitPageAndGo(ViewModel.PodcastModel, true);
			} catch (Exception ex) {
				App.Error($"Unable to play podcast - {ex.Message}", "Oops!", "OK");
			}
		}

		[HandleExceptionsAlert(false)]
		private void DescriptionLink_Tapped(object sender, EventArgs e) {
			var link = ViewModel.DescriptionLink;
			if (link.StartsWith("www.")) {
				link = "http://" + link;
			}
			Launcher.TryOpenAsync(link);
		}

		#region ==== Back button ======
		[HandleExceptions]
		void IBackButtonHandler.Back() {
			// Back reuses Close, so both follow the same navigation choice.
			CloseButton_Clicked(null, null);
		}
		#endregion
	}
}
