/*
 * A shared view model for the play box: playing state, image URL and visibility. Each setter
 * ignores unchanged values and raises change notifications. PlayButtonImage and Status have no
 * backing fields and are computed from IsPlaying on every read.
 */
using System;
using TalsaTia.ViewModels;

namespace TalsaTia.Controls {
    public class PlayBoxViewModel : ViewModelBase
    {
        /// <summary>
        /// Created once at type initialization; the implicit public constructor still allows other
        /// instances.
        /// </summary>
        public static PlayBoxViewModel Instance { get; } = new PlayBoxViewModel();

        private bool isPlaying;
        public bool IsPlaying
        {
            get => isPlaying;
            set
            {
                if (isPlaying == value)
                    return;

                isPlaying = value;
                // The derived properties have no setters, so they must be notified here, or bound
                // views would keep the old image and text.
                OnPropertyChanged(nameof(PlayButtonImage));
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(IsPlaying));
            }
        }

        public string PlayButtonImage => IsPlaying ? "playbox_pause" : "playbox_play";

        public string Status => IsPlaying ? "Now playing" : "Continue listening";

        private string imageUrl;
        public string ImageUrl
        {
            get => imageUrl;
            set
            {
                // Ordinal comparison, so URLs that differ only in case count as a change and are
                // stored.
                if (String.Equals(imageUrl, value, StringComparison.Ordinal))
                    return;

                imageUrl = value;
                OnPropertyChanged(nameof(ImageUrl));
            }
        }

        private bool isVisible;
        public bool IsVisible
        {
            get => isVisible;
            set
            {
                if (isVisible == value)
                    return;

                isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }

    }
}
