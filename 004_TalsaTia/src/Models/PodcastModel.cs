/*
 * Holds one podcast episode as a bindable object. Its data comes from an API Podcast record or is
 * copied from another instance. Each setter ignores a value equal to the current one; otherwise it
 * raises change notifications for itself and for each computed display property that reads it.
 * Labels, button images and the transient playing and download-in-progress flags are marked
 * JsonIgnore, so serializing these objects keeps only the episode data and the downloaded and new
 * flags. DownloadAudio and DeleteFromDownloads do their work through the audio cache and the API,
 * then update state and the podcast page on the main thread.
 */
using Newtonsoft.Json;
using TalsaTia.APIClient;
using TalsaTia.Services;
using TalsaTia.ViewModels;
using TalsaTia.Views;
using SolvaVan.DAL;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace TalsaTia.Models
{
    public class PodcastModel : ViewModelBase
    {
        private int _id;
        private int _episodeNum;
        private string _image;
        private string _mp3file;
        private int _duration;
        private string _description;
        private string _releaseDate;
        private bool _isDownloaded;
        private bool _isNew;
        private bool _isPodcastPlaying;
        private bool _isDownloadInProgress;

        public PodcastModel() {}

        /// <summary>
        /// A null is_downloaded on the record counts as not downloaded.
        /// </summary>
        public PodcastModel(Podcast podcast)
        {
            Id = podcast.id;
            Title = podcast.title;
            Number = podcast.number;
            Description = podcast.description;
            Image = podcast.image;
            Mp3File = podcast.file;
            Duration = podcast.duration;
            ReleaseDate = podcast.release_date;
            IsDownloaded = podcast.is_downloaded.GetValueOrDefault() == true;
        }

        public PodcastModel(PodcastModel podcastModel)
        {
            // Copies member values from the given instance through ObjectHelpers.Map instead of
            // assigning each property here.
            ObjectHelpers.Map(this, podcastModel);
        }

        public int Id
        {
            get { return _id; }
            set
            {
                if (_id == value) return;
                _id = value;
                OnPropertyChanged("Id");
            }
        }

        public int Number
        {
            get { return _episodeNum; }
            set
            {
                if (_episodeNum == value) return;
                _episodeNum = value;
                // EpisodeString reads Number, so bindings to it are refreshed along with Number
                // itself.
                OnPropertyChanged("EpisodeString");
                OnPropertyChanged("Number");
            }
        }

        public string Image
        {
            get { return _image; }
            set
            {
                if (_image == value) return;
                _image = value;
                OnPropertyChanged("Image");
            }
        }

        public string Mp3File
        {
            get { return _mp3file; }
            set
            {
                if (_mp3file == value) return;
                _mp3file = value;
                OnPropertyChanged("Mp3File");
            }
        }

        public int Duration
        {
            get { return _duration; }
            set
            {
                if (_duration == value) return;
                _duration = value;
                // DurationMins and FullSubTitle are both derived from Duration, so both must be
                // re-read by bindings.
                OnPropertyChanged("DurationMins");
                OnPropertyChanged("FullSubTitle");
                OnPropertyChanged("Duration");
            }
        }

        [JsonIgnore]
        public string DurationMins { get => $"{Duration / 60} min"; }

        [JsonIgnore]
        public string FullSubTitle => (!string.IsNullOrEmpty(ReleaseDate)) ? ReleaseDate + " | " + DurationMins : "";

        [JsonIgnore]
        public string EpisodeString => Number == 0 ? "" : $"Episode {Number}";

        /// <summary>
        /// Height of the square cover frame in the episode list.
        /// </summary>
        [JsonIgnore]
        public double DefaultImageHeight => 70;

        public string Description
        {
            get { return _description; }
            set
            {
                if (_description == value) return;
                _description = value;
                OnPropertyChanged("Description");
            }
        }

        public string ReleaseDate
        {
            get { return _releaseDate; }
            set
            {
                if (_releaseDate == value) return;
                _releaseDate = value;
                OnPropertyChanged("FullSubTitle");
                OnPropertyChanged("ReleaseDate");
            }
        }

        public bool IsDownloaded
        {
            get { return _isDownloaded; }
            set
            {
                if (_isDownloaded == value) return;
                _isDownloaded = value;
                // IsNotDownloaded and both second-button properties depend on this flag, so their
                // bindings must refresh with it.
                OnPropertyChanged("IsNotDownloaded");
                OnPropertyChanged("SecondButtonImage");
                OnPropertyChanged("SecondButtonLabel");
                OnPropertyChanged("IsDownloaded"); }
        }

        public bool IsNew
        {
            get { return _isNew; }
            set
            {
                if (_isNew == value) return;
                _isNew = value;
                OnPropertyChanged("IsNew");
            }
        }

        [JsonIgnore]
        public bool IsNotDownloaded => !IsDownloaded && !IsDownloadInProgress;

        [JsonIgnore]
        public bool IsPlaying
        {
            get { return _isPodcastPlaying; }
            set
            {
                if (_isPodcastPlaying == value) return;
                _isPodcastPlaying = value;
                OnPropertyChanged("PlayPauseImage");
                OnPropertyChanged("PlayPauseLabel");
                OnPropertyChanged("IsPlaying");
            }
        }

        [JsonIgnore]
        public Xamarin.Forms.ImageSource PlayPauseImage => (Xamarin.Forms.ImageSource) (IsPlaying ? "podcast_pause" : "podcast_play");

        [JsonIgnore]
        public string PlayPauseLabel => IsPlaying ? "Pause" : "Play ";

        [JsonIgnore]
        public Xamarin.Forms.ImageSource SecondButtonImage => (Xamarin.Forms.ImageSource) (IsDownloaded ? "podcast_trash" : "podcast_download");

        [JsonIgnore]
        public string SecondButtonLabel => !IsDownloaded ? "Download" : "Delete";

        [JsonIgnore]
        public bool IsDownloadInProgress
        {
            get { return _isDownloadInProgress; }
            set
            {
                if (_isDownloadInProgress == value) return;
                _isDownloadInProgress = value;
                OnPropertyChanged("IsNotDownloaded");
                OnPropertyChanged("IsDownloadInProgress");
            }
        }

        public string GetAudioFile()
        {
            // Without a file name there is nothing to look up, so callers get an empty string
            // instead of a cache call.
            if (Mp3File == null) return "";
            return CacheEngine.Instance.GetAudio(Mp3File, IsDownloaded);
        }

        internal async Task<bool> DownloadAudio()
        {
            try
            {
                // Fetches the audio through the cache with the download flag forced to true, then
                // records it as a user download. An exception from either call skips to the catch,
                // and the method returns false.
                CacheEngine.Instance.GetAudio(Mp3File, true);
                CacheEngine.Instance.MarkAsDownloadedByUser(Mp3File, null, true);

                // Property changes drive bindings, so this runs on the UI thread in this order.
                // The flag is set first, so the JSON snapshot of StoragePodcasts.Podcasts already
                // holds IsDownloaded true when this instance is in that list, and then the page is
                // told to refresh.
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    IsDownloaded = true;
                    StoragePodcasts.UpdatePodcastsAsJson();
                    PodcastPage.OnDownloadStateChanged();
                });

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to download PODCAST", ex);
            }

            return false;
        }

        async internal Task DeleteFromDownloads()
        {
            try
            {
                // Tells the backend by Id that the episode is no longer downloaded, then asks the
                // page to refresh; any failure is only logged.
                await Api.Instance.UpdatePodcastState(Id, false);
                await Device.InvokeOnMainThreadAsync(() => { PodcastPage.OnDownloadStateChanged(); });
            }
            catch (Exception ex)
            {
                Logger.Error("PodcastModel.DeleteFromDownloads", ex);
            }
        }
    }
}
