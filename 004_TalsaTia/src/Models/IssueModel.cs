/*
 * Describes one issue for data binding: its title and month, a derived year, images, quiz state
 * and the reviews it contains. Each setter raises change notifications for the dependent
 * properties it affects. Header images come from the shared cache engine and are suppressed while
 * IsBusy is set. Download and delete operations fan out over the issue's reviews, sync state with
 * the server, save the library, and then notify the issue page on the main thread.
 */
using System;
using System.Collections.Generic;
using FFImageLoading;
using MethodBoundaryAspect.Fody.Attributes;
using Xamarin.Forms;

namespace TalsaTia.Models
{
    public class IssueModel : LibraryItem
    {
        private ImageSource _headerImage;
        private bool _isVisible;
        /// <summary>
        /// This default key lets an issue created without HeaderImageUrl still resolve a header
        /// image through the cache.
        /// </summary>
        private string _headerImageUrl = "issue27large";
        private bool _isQuizzPassed;
        private List<ReviewModel> _reviews = new List<ReviewModel>();
        private int _issueNumber;
        private string _issueDate;
        private bool _isCommingSoon;

        [Newtonsoft.Json.JsonIgnore]
        public string Month
        {
            // Month is stored in the base SubTitle. The setter also notifies IssuePageTitle and
            // QuizPageTitle, because both embed the month.
            get { return SubTitle; }
            set
            {
                if (string.Equals(Month, value, StringComparison.Ordinal))
                    return;

                SubTitle = value;
                OnPropertyChanged(nameof(IssuePageTitle));
                OnPropertyChanged(nameof(QuizPageTitle));

                OnPropertyChanged();
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public override bool IsIssue => true;

        [Newtonsoft.Json.JsonIgnore]
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                if (_isVisible == value)
                    return;

                _isVisible = value;
                OnPropertyChanged();
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public override string FullSubTitle => SubTitle + " " + Year;

        [Newtonsoft.Json.JsonIgnore]
        public override double ImageOpacity => 0.9;

        [Newtonsoft.Json.JsonIgnore]
        public override Color ImageBackground => Color.FromHex("#5694AE");

        public string HeaderImageUrl
        {
            get { return _headerImageUrl; }
            set
            {
                if (string.Equals(_headerImageUrl, value, StringComparison.Ordinal))
                    return;

                _headerImageUrl = value;
                OnPropertyChanged(nameof(HeaderImage));
                OnPropertyChanged();
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public string Year
        {
            // Year is computed from PublishedDate, or from the current clock when PublishedDate is
            // null, so an undated issue's year follows the device date. The setter only raises
            // notifications for Year and the titles built from it.
            get { return (PublishedDate ?? DateTime.Now).Year.ToString(); }
            set
            {
                if (string.Equals(Year, value, StringComparison.Ordinal))
                    return;

                OnPropertyChanged(nameof(FullSubTitle));
                OnPropertyChanged(nameof(IssuePageTitle));
                OnPropertyChanged(nameof(QuizPageTitle));
                OnPropertyChanged();
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public ImageSource HeaderImage
        {
            // Recomputed on every read from HeaderImageUrl through GetHeaderImage.
            get { return GetHeaderImage(); }
            set
            {
                if (Equals(_headerImage, value))
                    return;

                _headerImage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Rebuilt on every read; the Month and Year setters raise its change notification.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string IssuePageTitle => Month + " " + Year + " - " + Title;

        [Newtonsoft.Json.JsonIgnore]
        public string QuizPageTitle => "Quiz: " + Title + " (" + Month + " " + Year + ")";
        
        [Newtonsoft.Json.JsonIgnore]
        public List<ReviewModel> Reviews
        {
            get { return _reviews; }
            set
            {
                if (Equals(_reviews, value))
                    return;

                _reviews = value;
                OnPropertyChanged();
            }
        }
        
        [Newtonsoft.Json.JsonIgnore]
        public bool IsReadAndPaid => IsRead && !StorageUsers.IsFreeUser;

        public bool IsQuizzPassed
        {
            get { return _isQuizzPassed; }
            set
            {
                if (_isQuizzPassed == value)
                    return;

                _isQuizzPassed = value;
                OnPropertyChanged(nameof(QuizzTextPassed));
                OnPropertyChanged(nameof(QuizzTextColor));
                OnPropertyChanged();
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public string QuizzTextPassed => IsQuizzPassed ? "Passed" : "Not Passed";

        [Newtonsoft.Json.JsonIgnore]
        public Color QuizzTextColor => Color.FromHex(IsQuizzPassed ? "#409A5B" : "#98A0AE");

        public int IssueNumber
        {
            get { return _issueNumber; }
            set
            {
                if (_issueNumber == value)
                    return;

                _issueNumber = value;
                OnPropertyChanged(nameof(IssueNumber));
            }
        }

        public string IssueDate
        {
            get { return _issueDate; }
            set
            {
                if (string.Equals(_issueDate, value, StringComparison.Ordinal))
                    return;

                _issueDate = value;
                OnPropertyChanged(nameof(IssueDate));
            }

        }
        public bool IsCommingSoon 
        { 
            get { return _isCommingSoon; } 
            set
            {
                if (_isCommingSoon == value)
                    return;

                _isCommingSoon = value;
                OnPropertyChanged(nameof(IsCommingSoon));
            }
        }

        /// <summary>
        /// Returns null while IsBusy is set, as it is during ForceCacheUpdate, so bindings skip the
        /// cache lookup. Otherwise it asks the cache engine for the image at HeaderImageUrl.
        /// </summary>
        private ImageSource GetHeaderImage()
        {
            if (IsBusy)
                return null;

            return HeaderImageUrl != null
                ? (ImageSource)Services.CacheEngine.Instance.GetImage(HeaderImageUrl)
                : "";
        }
        /// <summary>
        /// Sets IsBusy around both cache fetches so HeaderImage reads return null while they run.
        /// The fetched images are discarded here; only the cache lookups matter.
        /// </summary>
        public void ForceCacheUpdate()
        {
            IsBusy = true;
            if (HeaderImageUrl != null)
                Services.CacheEngine.Instance.GetImage(HeaderImageUrl);
            if (ImageUrl != null)
                Services.CacheEngine.Instance.GetImage(ImageUrl);

            IsBusy = false;
        }

        /// <summary>
        /// Tells the cache engine that both images were removed by the user. Any exception is
        /// swallowed so image cleanup cannot stop the rest of DeleteFromDownloads.
        /// </summary>
        private void DeleteRelatedImages()
        {
            try
            {
                Services.CacheEngine.Instance.DeletedByUser(ImageUrl);
                Services.CacheEngine.Instance.DeletedByUser(HeaderImageUrl);
            }
            catch { }
        }

        /// <summary>
        /// Because it is async void, callers cannot await it, and the catch swallows any failure.
        /// It first clears the cached images, then clears each review's download for the channel.
        /// It then sends the issue state with that channel set to false and the other two flags
        /// unchanged, and finally notifies the issue page on the main thread.
        /// </summary>
        public override async void DeleteFromDownloads(bool isText)
        {
            try
            {
                DeleteRelatedImages();

                foreach (var review in Reviews)
                    review.DeleteFromDownloads(isText);

                if (isText)
                    await APIClient.Api.Instance.UpdateIssueState(Id, false, IsAudioDownloaded, IsQuizzPassed);
                else
                    await APIClient.Api.Instance.UpdateIssueState(Id, IsTextDownloaded, false, IsQuizzPassed);

                Device.BeginInvokeOnMainThread(Views.IssuePage.OnDownloadStateChanged);
            }
            catch { }
        }

        /// <summary>
        /// FFImageLoading's DownloadOnly fetches both images into its cache without displaying
        /// them.
        /// </summary>
        [HandleExceptions]
        private void DownloadRelatedImages()
        {
            ImageService.Instance
                .LoadUrl(ImageUrl)
                .DownloadOnly();
            ImageService.Instance
                .LoadUrl(HeaderImageUrl)
                .DownloadOnly();
        }

        /// <summary>
        /// Downloads each review's text, marks the review, and starts a background task per review
        /// to sync its state. foreach gives each lambda its own review. Those tasks are not
        /// awaited, so they run independently of the queued main-thread block that sets the issue
        /// flag, saves the library and refreshes the page.
        /// </summary>
        public void DownloadIssueText()
        {
            DownloadRelatedImages();
            foreach (var review in Reviews)
            {
                review.DownloadReviewText();
                review.IsTextDownloaded = true;
                System.Threading.Tasks.Task.Run(async () => await SharedRoutines.UpdateDownloadReviewState(review)); // update server and storage
            }

            Device.BeginInvokeOnMainThread(() => // should execute after all is downloaded
            {
                IsTextDownloaded = true;
                StorageLibrary.UpdateJsonLibraryInDB();
                Views.IssuePage.OnDownloadStateChanged();
            });
        }
        /// <summary>
        /// The audio counterpart of DownloadIssueText, with the same steps and the same ordering.
        /// </summary>
        public void DownloadIssueAudio()
        {
            DownloadRelatedImages();
            foreach (var review in Reviews)
            {
                review.DownloadReviewAudio();
                review.IsAudioDownloaded = true;
                System.Threading.Tasks.Task.Run(async () => await SharedRoutines.UpdateDownloadReviewState(review));
            }

            Device.BeginInvokeOnMainThread(() => // should execute after all is downloaded
            {
                IsAudioDownloaded = true;
                StorageLibrary.UpdateJsonLibraryInDB();
                Views.IssuePage.OnDownloadStateChanged();
            });
        }
    }
}
