/*
 * Presents one podcast episode to a Xamarin.Forms page as bindable properties, most of them read
 * straight from the current PodcastModel. Replacing the model raises change notifications for
 * every property derived from it. The other setters notify only when the value actually changes.
 * RefreshUI and OnDownloadStateChanged let callers re-raise notifications after the same model
 * instance is changed in place, since that never passes through the setter.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

using Xamarin.Forms;

using TalsaTia.ViewModels;
using TalsaTia.Models;

namespace TalsaTia.Views
{
    public class PodcastPageViewModel : ViewModelBase
    {
        public PodcastPageViewModel() : base()
        {
            Title = "#1 - The lived experience of  pain with Dr. Alex Sample";
        }

        public PodcastModel PodcastModel
        {
            get => podcastModel;
            set
            {
                // An equal or identical model is ignored, so bindings are not re-read; changes
                // made inside the current model need RefreshUI instead.
                if (Equals(podcastModel, value)) { return; }
                podcastModel = value;
                OnPropertyChanged(nameof(HeaderImageUrl));
                OnPropertyChanged(nameof(PodcastImageUrl));
                OnPropertyChanged(nameof(SubTitle));
                OnPropertyChanged(nameof(IsDownloadButtonVisible));
                OnPropertyChanged(nameof(DownloadButtonImage));
                OnPropertyChanged(nameof(PodcastModel));
            }
        }

        /// <summary>
        /// These getters dereference PodcastModel, so it must be non-null whenever a binding reads
        /// them; the field starts as an empty instance for that reason.
        /// </summary>
        public string HeaderImageUrl => PodcastModel.Image;
        public string PodcastImageUrl => PodcastModel.Image;
        public string SubTitle => PodcastModel.FullSubTitle;


        public string Description
        {
            get => description;
            set
            {
                if (String.Equals(description, value)) { return; }
                description = value;
                OnPropertyChanged();
            }
        }

        public string DescriptionLink
        {
            get => descriptionLink;
            set
            {
                if (String.Equals(descriptionLink, value)) { return; }
                descriptionLink = value;
                OnPropertyChanged();
            }
        }

        public bool IsDownloadEnabled
        {
            get => isDownloadEnabled;
            set
            {
                if (isDownloadEnabled == value) { return; }
                isDownloadEnabled = value;
                // IsDownloading is the inverse of this flag, so its binding is notified alongside.
                OnPropertyChanged(nameof(IsDownloading));
                OnPropertyChanged();
            }
        }

        public bool IsDownloading => !IsDownloadEnabled;
        public bool IsDownloadButtonVisible => PodcastModel.IsNotDownloaded;

        /// <summary>
        /// The string converts implicitly to an ImageSource: a downloaded episode gets "download",
        /// any other "download_white".
        /// </summary>
        public ImageSource DownloadButtonImage => PodcastModel.IsDownloaded ? (ImageSource)"download" : (ImageSource)"download_white";

        [HandleExceptionsAlert(true)]
        internal void RefreshUI()
        {
            DoRefreshUI();
        }

        internal void OnDownloadStateChanged()
        {
            OnPropertyChanged(nameof(DownloadButtonImage));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void DoRefreshUI()
        {
            // DownloadButtonImage is not raised here; OnDownloadStateChanged covers it.
            OnPropertyChanged(nameof(SubTitle));
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(IsDownloadEnabled));
            OnPropertyChanged(nameof(HeaderImageUrl));
            OnPropertyChanged(nameof(PodcastImageUrl));
            OnPropertyChanged(nameof(IsDownloadButtonVisible));
        }

        private PodcastModel podcastModel = new PodcastModel();
        private string description;
        private string descriptionLink;
        /// <summary>
        /// Downloads start enabled, so IsDownloading starts false.
        /// </summary>
        private bool isDownloadEnabled = true;
    }
}
