/*
 * A modal in-app browser page whose state lives in one static view model shared by every page
 * instance. Show fills that model with the URL and title and turns progress on, then pushes a new
 * page modally. The page binds to the model, raises the progress indicator while navigating and
 * hides it when navigation ends. It closes itself through the close button or the back-button
 * handler.
 */
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Services;
using TalsaTia.ViewModels;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Application = Xamarin.Forms.Application;

namespace TalsaTia.Views
{
    public class WebPageViewModel : ViewModelBase
    {
        private WebViewSource _url;
        public WebViewSource Url
        {
            get => _url;
            set
            {
                if (Equals(_url, value)) return;
                _url = value;
                OnPropertyChanged();
            }
        }

        private string _backPath;
        public string BackPath
        {
            get => _backPath;
            set
            {
                // Ordinal comparison, so a change in letter case alone still counts as a new
                // value.
                if (string.Equals(_backPath, value, StringComparison.Ordinal)) return;
                _backPath = value;
                OnPropertyChanged();
            }
        }

        private bool _isProgressVisible;
        public bool IsProgressVisible
        {
            get => _isProgressVisible;
            set
            {
                if (_isProgressVisible == value) return;
                _isProgressVisible = value;
                // IsTitleVisible has no setter of its own, so its change is announced here
                // whenever progress visibility flips.
                OnPropertyChanged(nameof(IsTitleVisible));
                OnPropertyChanged();
            }
        }

        public bool IsTitleVisible => !IsProgressVisible;
    }

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebPage : ContentPage, IBackButtonHandler
    {
        public static WebPageViewModel ViewModel { get; } = new WebPageViewModel();

        public WebPage()
        {
            InitializeComponent();
            BindingContext = ViewModel;
            Appearing += WebPagePage_Appearing;
            On<iOS>().SetUseSafeArea(true);
        }

        private async void WebPagePage_Appearing(object sender, EventArgs e)
        {
            base.OnAppearing();
            // Animates to 90% over 900 ms. The indicator is then hidden by OnNavigated rather than
            // by reaching 100%.
            await _progress.ProgressTo(0.9, 900, Easing.SpringIn);
        }

        public static void Show(string url, string title)
        {
            // The string converts implicitly to a WebViewSource.
            ViewModel.Url = url;
            ViewModel.Title = title;
            ViewModel.IsProgressVisible = true;

            var page = new WebPage();
            // The push is not awaited, so Show returns before the page is on screen.
            Application.Current.MainPage.Navigation.PushModalAsync(page);
        }

        [HandleExceptions]
        void IBackButtonHandler.Back() => Back();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Back()
        {
            // Null sender and args are fine because the close handler uses neither.
            CloseButton_Clicked(null, null);
        }

        protected void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            ViewModel.IsProgressVisible = true;
        }

        protected void OnNavigated(object sender, WebNavigatedEventArgs e)
        {
            ViewModel.IsProgressVisible = false;
        }

        private void CloseButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Only exceptions thrown synchronously by this call are swallowed, because the
                // returned task is not awaited.
                Application.Current.MainPage.Navigation.PopModalAsync();
            }
            catch (Exception) { }
        }
    }
}
