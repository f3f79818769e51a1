/*
 * Presents one issue model's reviews, image URLs and download state to a Xamarin.Forms page
 * through change-notifying properties. Most properties read straight through the current issue
 * model rather than storing copies, so replacing the model raises a notification for each derived
 * property. Two boolean flags drive the downloading indicator and the read/listen tab icons. Two
 * methods let callers refresh bindings when the model changes in place.
 */
using System.Collections.Generic;
using TalsaTia.Models;
using TalsaTia.ViewModels;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class IssuePageViewModel : ViewModelBase
    {
        public List<ReviewModel> Reviews
        {
            get
            {
                return IssueModel.Reviews;
            }
        }

        /// <summary>
        /// Starts with an empty model so the pass-through getters have an object to read before a
        /// model is assigned.
        /// </summary>
        IssueModel issueModel = new IssueModel();

        public IssueModel IssueModel
        {
            get { return issueModel; }
            set
            {
                if (Equals(issueModel, value))
                {
                    return;
                }

                issueModel = value;
                // Derived properties are notified before IssueModel itself, and each getter reads
                // the newly assigned field.
                OnPropertyChanged(nameof(Reviews));
                OnPropertyChanged(nameof(HeaderImageUrl));
                OnPropertyChanged(nameof(IssueImageUrl));
                OnPropertyChanged(nameof(DownloadButtonImage));
                OnPropertyChanged(nameof(IssueModel));
            }
        }

        public string HeaderImageUrl
        {
            get
            {
                return IssueModel.HeaderImageUrl;
            }
        }

        public string IssueImageUrl
        {
            get
            {
                return IssueModel.ImageUrl;
            }
        }

        bool isDownloadEnabled = true;
        public bool IsDownloadEnabled
        {
            get
            {
                return isDownloadEnabled;
            }
            set
            {
                if (isDownloadEnabled == value)
                {
                    return;
                }

                isDownloadEnabled = value;
                // IsDownloading is just the inverse of this flag, so it needs its own
                // notification.
                OnPropertyChanged(nameof(IsDownloading));
                OnPropertyChanged(nameof(IsDownloadEnabled));
            }
        }

        public bool IsDownloading
        {
            get
            {
                return !IsDownloadEnabled;
            }
        }

        bool isReadActive = true;
        public bool IsReadActive
        {
            get
            {
                return isReadActive;
            }
            set
            {
                if (isReadActive == value)
                {
                    return;
                }

                isReadActive = value;
                // Each tab icon uses its white variant when the other tab is active: with
                // IsReadActive true, listen shows listen_tab_white and read shows read_tab.
                OnPropertyChanged(nameof(ListenTabImage));
                OnPropertyChanged(nameof(ReadTabImage));
                OnPropertyChanged(nameof(IsReadActive));
            }
        }

        public ImageSource ListenTabImage
        {
            get
            {
                return IsReadActive ? "listen_tab_white" : "listen_tab";
            }
        }

        public ImageSource ReadTabImage
        {
            get
            {
                return !IsReadActive ? "read_tab_white" : "read_tab";
            }
        }

        public ImageSource DownloadButtonImage
        {
            get
            {
                // The white icon shows unless both text and audio are downloaded.
                return IssueModel.IsTextDownloaded && IssueModel.IsAudioDownloaded ? "download" : "download_white";
            }
        }

        public IssuePageViewModel()
        {
            Title = "October 2019 - Issue 23";
        }

        /// <summary>
        /// The IssueModel setter returns early when the value equals the current model, so changes
        /// inside the same model reach bindings only through calls like this.
        /// </summary>
        public void OnCacheUpdated()
        {
            OnPropertyChanged(nameof(Reviews));
        }

        /// <summary>
        /// Download flags change inside the model without notification, so callers report them here
        /// to refresh the button icon.
        /// </summary>
        internal void OnDownloadStateChanged()
        {
            OnPropertyChanged(nameof(DownloadButtonImage));
        }
    }
}
