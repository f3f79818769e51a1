/*
 * Represents a review in the library. It holds text and audio URLs, cover images, tags, categories
 * and runtime links to neighbouring reviews, and it routes downloading and deleting through
 * CacheEngine. Downloading text fetches the markdown, marks it as user-downloaded, then prefetches
 * any .png URLs found in it. Downloading audio prefetches the audio cover and starts caching the
 * audio. Deleting clears the matching download flag, removes the cached files, then reports the
 * new state through Api.UpdateReviewState. Tags and categories are parsed from comma-separated
 * strings on first request and kept in fields.
 */
using Newtonsoft.Json;
using SolvaVan.DAL;
using TalsaTia.APIClient;
using TalsaTia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace TalsaTia.Models
{
    public class ReviewModel : LibraryItem
    {
        private string _studyTitle = "";
        private int _issueId;
        private string _tags;

        private string _coverAudioImageUrl;
        private string _coverReadImageUrl;
        private double _audioLength = 0.1;
        private string _textUrl;
        private string _audioUrl;
        private int _number;
        private ReviewModel _nextForYouReview;
        private ReviewModel _prevForYouReview;
        /// <summary>
        /// The IsRead override stores its value here, apart from the base class's private field.
        /// </summary>
        private bool _isRead;
        private List<string> _tagsList;


        /// <summary>
        /// Alias for SubTitle: setting it goes through SubTitle, so SubTitle and FullSubTitle are
        /// notified before Author, and only SubTitle reaches the JSON.
        /// </summary>
        [JsonIgnore]
        public string Author
        {
            get => SubTitle;
            set
            {
                if(Author == value)
                    return;
                SubTitle = value;
                OnPropertyChanged();
            }
        }

        public string StudyTitle
        {
            get => _studyTitle;
            set
            {
                if(_studyTitle == value)
                    return;
                _studyTitle = value;
                OnPropertyChanged();
            }
        }

        public int IssueId
        {
            get => _issueId;
            set
            {
                if(_issueId == value)
                    return;
                _issueId = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Looks the issue up through StorageLibrary and yields an empty string when no issue is
        /// found.
        /// </summary>
        [JsonIgnore]
        public string IssueNumber => StorageLibrary.GetIssue(this)?.IssueNumber.ToString() ?? "";

        /// <summary>
        /// For issue number 12 this gives "Issue 12"; if the lookup throws, the error is logged and
        /// plain "Issue" is returned.
        /// </summary>
        [JsonIgnore]
        public string IssueTitle
        {
            get
            {
                try
                {
                    return "Issue " + IssueNumber;
                }
                catch(Exception ex)
                {
                    Logger.Error("Cant' get issue title", ex);
                    return "Issue";
                }
            }
        }

        /// <summary>
        /// JsonRequired makes Newtonsoft fail deserialization when the incoming JSON lacks this
        /// property.
        /// </summary>
        [JsonRequired]
        public string Tags
        {
            get => _tags;
            set
            {
                if(_tags == value)
                    return;
                _tags = value;
                OnPropertyChanged();
            }
        }


        public string CoverAudioImageUrl
        {
            get => _coverAudioImageUrl;
            set
            {
                if(_coverAudioImageUrl == value)
                    return;
                _coverAudioImageUrl = value;
                OnPropertyChanged();
            }
        }

        public string CoverReadImageUrl
        {
            get => _coverReadImageUrl;
            set
            {
                if(_coverReadImageUrl == value)
                    return;
                _coverReadImageUrl = value;
                OnPropertyChanged();
            }
        }

        public double AudioLength
        {
            get => _audioLength;
            set
            {
                if(_audioLength == value)
                    return;
                _audioLength = value;
                OnPropertyChanged();
            }
        }

        public string TextUrl
        {
            get => _textUrl;
            set
            {
                if(_textUrl == value)
                    return;
                _textUrl = value;
                OnPropertyChanged();
            }
        }

        public string AudioUrl
        {
            get => _audioUrl;
            set
            {
                if(_audioUrl == value)
                    return;
                _audioUrl = value;
                OnPropertyChanged();
            }
        }

        public int Number
        {
            get => _number;
            set
            {
                if(_number == value)
                    return;
                _number = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Neighbour links are runtime-only and are not serialized; static Equals lets the setter
        /// compare null values without throwing.
        /// </summary>
        [JsonIgnore]
        public ReviewModel NextForYouReview
        {
            get => _nextForYouReview;
            set
            {
                if(Equals(_nextForYouReview, value))
                    return;
                _nextForYouReview = value;
                OnPropertyChanged();
            }
        }


        [JsonIgnore]
        public ReviewModel PrevForYouReview
        {
            get => _prevForYouReview;
            set
            {
                if(Equals(_prevForYouReview, value))
                    return;
                _prevForYouReview = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Also notifies ReviewRightBorderImage, because the checkbox icon depends on the read
        /// state.
        /// </summary>
        public override bool IsRead
        {
            get => _isRead;
            set
            {
                if(_isRead == value)
                    return;
                _isRead = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ReviewRightBorderImage));
            }
        }


        /// <summary>
        /// The lock icon wins whenever the content is locked or the user is on the free tier;
        /// otherwise the checkbox reflects IsRead.
        /// </summary>
        [JsonIgnore]
        public ImageSource ReviewRightBorderImage => IsLockedContent || StorageUsers.IsFreeUser ? "lock" : IsRead ? "mark_checkbox_checked" : "mark_checkbox_empty";

        public ReviewModel()
        {
        }

        /// <summary>
        /// With noData true, Author and StudyTitle show a placeholder so an empty slot can still
        /// render.
        /// </summary>
        public ReviewModel(bool noData)
        {
            if(noData)
            {
                Author = "<No data>";
                StudyTitle = "<No data>";
            }
        }

        /// <summary>
        /// The base constructor assigns a fresh Id before the mapping runs. After the copy, IssueId
        /// becomes 0 when none is given and the lock flag is applied explicitly.
        /// </summary>
        public ReviewModel(ReviewModel copy, int? issueId = null, bool isLockedContent = false)
        {
            ObjectHelpers.Map(this, copy);
            IssueId = issueId ?? default;
            IsLockedContent = isLockedContent;
        }


        /// <summary>
        /// Returns null while busy, an empty string when there is no text URL, and otherwise the
        /// markdown from the cache. Callers can therefore tell "busy" apart from "no text".
        /// </summary>
        public string GetReviewText()
        {
            if(IsBusy)
                return null;
            return TextUrl == null ? "" : CacheEngine.Instance.GetMdText(TextUrl);
        }

        public string GetAudioFile()
        {
            // Passes IsAudioDownloaded so the cache knows whether this audio was kept by the user.
            return AudioUrl == null ? "" : CacheEngine.Instance.GetAudio(AudioUrl, IsAudioDownloaded);
        }

        public void DownloadReviewText()
        {
            if(TextUrl == null)
                return;

            // The text is fetched first so it is cached before being marked as user-downloaded;
            // its images are then prefetched. cacheText?.id is null when marking returns no
            // record.
            string mdContent = CacheEngine.Instance.GetMdText(TextUrl);
            var cacheText = CacheEngine.Instance.MarkAsDownloadedByUser(TextUrl, mark: true);
            DownloadImagesFromText(mdContent, cacheText?.id);
        }

        [HandleExceptions]
        public void DownloadReviewAudio()
        {
            if(CoverAudioImageUrl != null)
                FFImageLoading.ImageService.Instance.LoadUrl(CoverAudioImageUrl).DownloadOnly();

            if(AudioUrl == null)
                return;

            CacheEngine.Instance.GetAudio(AudioUrl, true); //start caching
            CacheEngine.Instance.MarkAsDownloadedByUser(AudioUrl, mark: true);
        }

        /// <summary>
        /// This method is async void, so callers cannot observe failures. The catch logs them
        /// instead. The flag is cleared before the cache files are removed, and the API receives
        /// the other download flag unchanged.
        /// </summary>
        public override async void DeleteFromDownloads(bool isText)
        {
            try
            {
                if(isText)
                {
                    IsTextDownloaded = false;
                    DeleteReviewText();
                    await Api.Instance.UpdateReviewState(Id, IsFavorite, false, IsAudioDownloaded, IsRead, true);
                }
                else
                {
                    IsAudioDownloaded = false;
                    DeleteReviewAudio();
                    await Api.Instance.UpdateReviewState(Id, IsFavorite, IsTextDownloaded, false, IsRead, true);
                }
            }
            catch(Exception ex)
            {
                Logger.Log(ex.Message);
            }
        }

        [HandleExceptions]
        private void DownloadImagesFromText(string mdContent, int? relatedId)
        {
            // The pattern matches http, https and ftp URLs anywhere in the markdown, and only
            // matches ending in ".png" are prefetched.
            foreach(Match m in Regex.Matches(mdContent, @"(http|ftp|https):\/\/([\w\-_]+(?:(?:\.[\w\-_]+)+))([\w\-\.,@?^=%&amp;:/~\+#]*[\w\-\@?^=%&amp;/~\+#])?"))
            {
                if(m.Value.EndsWith(".png"))
                    FFImageLoading.ImageService.Instance.LoadUrl(m.Value).DownloadOnly();
            }
        }

        /// <summary>
        /// Text deletion also drops both the read cover and the main image, plus any content the
        /// cache links to the text URL.
        /// </summary>
        public void DeleteReviewText()
        {
            CacheEngine.Instance.DeletedByUser(CoverReadImageUrl);
            CacheEngine.Instance.DeletedByUser(ImageUrl);
            CacheEngine.Instance.DeletedByUser(TextUrl);
            CacheEngine.Instance.DeleteRelatedContent(TextUrl);
        }

        public void DeleteReviewAudio()
        {
            CacheEngine.Instance.DeletedByUser(CoverAudioImageUrl);
            CacheEngine.Instance.DeletedByUser(AudioUrl);
        }

        private string _categories;

        public string Categories
        {
            get => _categories;
            set
            {
                if(_categories == value)
                    return;
                _categories = value;
                OnPropertyChanged();
            }
        }

        private List<string> _categories2;

        /// <summary>
        /// With checkCache false, the list is re-parsed even if cached. For example, "Art,,History"
        /// gives ["art", "history"]; entries are not trimmed, so " History" becomes " history".
        /// </summary>
        [Obsolete]
        public List<string> GetCategories(bool checkCache = true)
        {
            if(checkCache && _categories2 != null)
                return _categories2;

            // An empty Categories string returns the existing cached list or caches a new empty
            // one.
            if(string.IsNullOrEmpty(Categories))
                return _categories2 ?? (_categories2 = new List<string>());

            return _categories2 = Categories?.Split(new[] { ",", },
                                    StringSplitOptions.RemoveEmptyEntries)
                               .Select(c => c.ToLower())
                               .ToList();
        }


        /// <summary>
        /// return list of tags in lower case
        /// </summary>
        public List<string> GetTagsList()
        {
            // The first result is cached and returned on every later call, with no way to bypass
            // the cache.
            if(_tagsList != null)
                return _tagsList;

            if(string.IsNullOrEmpty(Tags))
                return _tagsList ?? (_tagsList = new List<string>());

            // Empty pieces are removed before trimming, so "Faith, Hope" gives ["faith", "hope"],
            // but "a, ,b" gives ["a", "", "b"].
            return _tagsList = Tags?.Split(new[] { ",", },
                                    StringSplitOptions.RemoveEmptyEntries)
                               .Select(c => c.ToLower().Trim())
                               .ToList();
        }
    }
}
