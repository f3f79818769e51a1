/*
 * Serves as the bindable base model for library entries. Each stored property raises a change
 * notification only when its value actually changes, and setters whose values feed computed
 * properties also notify those dependents so bound views refresh. Computed display values such as
 * download status text, popup text and default image height are marked JsonIgnore, so they are not
 * serialized. Each new instance takes the next value of a shared static counter as its Id.
 * Subclasses override IsIssue, IsRead, the image styling and DeleteFromDownloads.
 */
using Newtonsoft.Json;
using TalsaTia.Services;
using TalsaTia.ViewModels;
using System;
using Xamarin.Forms;

namespace TalsaTia.Models
{
    public class LibraryItem : ViewModelBase
    {
        /// <summary>
        /// Shared by every instance and pre-incremented in the constructor, so the first item
        /// created gets Id 1; a deserialized item still advances the counter before its stored Id
        /// is assigned.
        /// </summary>
        public static int _idCounter;

        private int _id;
        private string _subTitle;
        private DateTime? _publishedDate;
        private string _imageUrl;
        private bool _isFavorite;
        private bool _isTextDownloaded;
        private bool _isAudioDownloaded;
        private bool _isRead;
        private bool _isLockedContent;

        public int Id
        {
            get => _id;
            set
            {
                if(_id == value)
                    return;
                _id = value;
                OnPropertyChanged();
            }
        }

        public string SubTitle
        {
            get => _subTitle;
            set
            {
                if(_subTitle == value)
                    return;
                _subTitle = value;
                // FullSubTitle is derived from SubTitle, so it is notified too, which keeps
                // subclass overrides of FullSubTitle in sync.
                OnPropertyChanged("FullSubTitle");
                OnPropertyChanged();
            }
        }


        [JsonIgnore]
        public virtual string FullSubTitle => SubTitle;


        public DateTime? PublishedDate
        {
            get => _publishedDate;
            set
            {
                if(_publishedDate == value)
                    return;
                _publishedDate = value;
                OnPropertyChanged();
            }
        }

        public string ImageUrl
        {
            get => _imageUrl;
            set
            {
                if(_imageUrl == value)
                    return;
                _imageUrl = value;
                OnPropertyChanged();
            }
        }


        [JsonIgnore]
        public virtual double ImageOpacity => 1;

        [JsonIgnore]
        public virtual Color ImageBackground => Color.White;

        public bool IsFavorite
        {
            get => _isFavorite;
            set
            {
                if(_isFavorite == value)
                    return;
                _isFavorite = value;
                OnPropertyChanged();
            }
        }

        public bool IsTextDownloaded
        {
            get => _isTextDownloaded;
            set
            {
                if(_isTextDownloaded == value)
                    return;
                _isTextDownloaded = value;
                // IsAnyDownloaded, IsNotDownloaded and DownloadedText are all computed from both
                // download flags, so a change to either flag must notify all three.
                OnPropertyChanged(nameof(IsAnyDownloaded));
                OnPropertyChanged(nameof(IsNotDownloaded));
                OnPropertyChanged(nameof(DownloadedText));
                OnPropertyChanged();
            }
        }

        public bool IsAudioDownloaded
        {
            get => _isAudioDownloaded;
            set
            {
                if(_isAudioDownloaded == value)
                    return;
                _isAudioDownloaded = value;
                OnPropertyChanged(nameof(IsAnyDownloaded));
                OnPropertyChanged(nameof(IsNotDownloaded));
                OnPropertyChanged(nameof(DownloadedText));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Virtual so a subclass can keep its own value and raise extra notifications when it
        /// changes.
        /// </summary>
        public virtual bool IsRead
        {
            get => _isRead;
            set
            {
                if(_isRead == value)
                    return;
                _isRead = value;
                OnPropertyChanged();
            }
        }

        [JsonIgnore]
        public bool IsAnyDownloaded => IsTextDownloaded || IsAudioDownloaded;

        [JsonIgnore]
        public bool IsNotDownloaded => !IsAnyDownloaded;

        /// <summary>
        /// Both flags give "Downloaded", text only gives "Downloaded (text)", audio only gives
        /// "Downloaded (audio)", and neither gives "Not Downloaded".
        /// </summary>
        [JsonIgnore]
        public string DownloadedText => IsTextDownloaded && IsAudioDownloaded ? "Downloaded" : IsTextDownloaded ? "Downloaded (text)" : IsAudioDownloaded ? "Downloaded (audio)" : "Not Downloaded";

        /// <summary>
        /// An issue shows its Title, and every other item shows "Review".
        /// </summary>
        [JsonIgnore]
        public string PopupText => IsIssue ? Title : "Review";

        [JsonIgnore]
        public virtual bool IsIssue => false;


        /// <summary>
        /// 90 for issues and 70 otherwise.
        /// </summary>
        [JsonIgnore]
        public double DefaultImageHeight => IsIssue ? 90 : 70;

        /// <summary>
        /// Runtime-only flag: it is not serialized, so it is false after deserialization until set
        /// again.
        /// </summary>
        [JsonIgnore]
        public bool IsLockedContent
        {
            get => _isLockedContent;
            set
            {
                if(_isLockedContent == value)
                    return;
                _isLockedContent = value;
                OnPropertyChanged();
            }
        }


        public LibraryItem()
        {
            // Id goes through the setter, so creating an item also raises a change notification
            // for Id.
            Id = ++_idCounter;
        }


        /// <summary>
        /// No-op in the base class; subclasses that track downloaded content override it.
        /// </summary>
        public virtual void DeleteFromDownloads(bool isText)
        {
        }
    }
}
