/*
 * Drives a six-screen welcome carousel. Four parallel static lists hold each screen's two text
 * lines, image size, image margin and image name. Next advances a shared index and copies that
 * screen's entries into bindable properties. Each setter raises a change notification only when
 * the new string differs ordinally. The starting text, image and margin field values match screen
 * 0 until Next is first called.
 */
using TalsaTia.Models;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TalsaTia.Views
{
    public class WelcomePageViewModel : ViewModels.ViewModelBase
    {
        /// <summary>
        /// Each entry holds one screen's first and second text line. Its count sets the carousel
        /// length, so the other three lists need at least as many entries, in the same screen
        /// order.
        /// </summary>
        private static readonly List<(string, string)> _texts = new List<(string, string)>
        {
            ("Your very own journal, ", "right in your pocket"),
            ("Get 12 research reviews per month", "in both written and audio form"),
            ("Articles are selected and", "appraised by industry experts"),
            ("They are clinically relevant", "and recently published"),
            ("Takes less than 5 minutes to read one", "research review, saving you hours of work"),
            ("Get 12 research reviews per month", "(in both written and audio form)"),
        };

        /// <summary>
        /// Sizes are indexed by screen, in the same way as the margins and images below.
        /// </summary>
        private static readonly List<string> _imageSizes = new List<string>
        {
            "-1, -1",
            "35.52%, 17.91%",
            "35.52%, 17.91%",
            "35.52%, 17.91%",
            "35.52%, 17.91%",
            "82.36%, 52.23%",
        };

        private static List<string> _imageMargins = new List<string>
        {
            "15.7%, 32.8%, 15.7%, 0",
            "0, 27%, 0, 0",
            "0, 27%, 0, 0",
            "0, 27%, 0, 0",
            "0, 27%, 0, 0",
            "0, 0, 0, 0"
        };

        private static readonly List<string> _images = new List<string>
        {
            "logo_white",
            "welcome2",
            "welcome3",
            "welcome4",
            "welcome5",
            "welcome_last",
        };

        /// <summary>
        /// Index into all four lists. It starts at 0 and stays between 0 and _texts.Count - 1.
        /// </summary>
        private int _currentScreen;

        /// <summary>
        /// Binders can only read this value. It changes only through Next and raises no change
        /// notification.
        /// </summary>
        public int CurrentScreen => this._currentScreen;

        private string image = "logo_white";
        public string CurrentImage
        {
            get => this.image;
            set
            {
                // Ordinal comparison skips the notification when the value is unchanged, and the
                // setters below repeat this pattern.
                if (string.Equals(this.image, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.image = value;
                this.OnPropertyChanged(nameof(CurrentImage));
            }
        }

        private string imageSize = "35.52%, 17.91%";
        public string CurrentImageSize
        {
            get => this.imageSize;
            set
            {
                if (string.Equals(this.imageSize, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.imageSize = value;
                this.OnPropertyChanged(nameof(CurrentImageSize));
            }
        }

        private string imageMargin = "15.7%, 32.8%, 15.7%, 0";
        public string CurrentImageMargin
        {
            get => this.imageMargin;
            set
            {
                if (string.Equals(this.imageMargin, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.imageMargin = value;
                this.OnPropertyChanged(nameof(CurrentImageMargin));
            }
        }

        private string textFirstLine = "Your very own journal, ";
        public string TextFirstLine
        {
            get => this.textFirstLine;
            set
            {
                if (string.Equals(this.textFirstLine, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.textFirstLine = value;
                this.OnPropertyChanged(nameof(TextFirstLine));
            }
        }

        private string textSecondLine = "right in your pocket";
        public string TextSecondLine
        {
            get => this.textSecondLine;
            set
            {
                if (string.Equals(this.textSecondLine, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.textSecondLine = value;
                this.OnPropertyChanged(nameof(TextSecondLine));
            }
        }

        public bool IsJoinViaWebsiteVisible => false;

        public bool IsRegisterButtonVisible => true;

        /// <summary>
        /// Subscription storage is queried on every read. Nothing in this class raises a
        /// notification for this property, so a binding won't refresh by itself when subscription
        /// state changes.
        /// </summary>
        public string SecondButtonText =>
            StorageSubscriptions.Is_Any_SubscriptionStarted() ? "Register" : "Get started";

        public WelcomePageViewModel()
        {
        }

        /// <summary>
        /// Moves to the following screen, wrapping after the last one, and republishes all five
        /// bound values.
        /// </summary>
        public void Next()
        {
            // With six texts, Count - 1 is 5, so screen 5 goes to 0 and screen 2 goes to 3.
            this._currentScreen = this._currentScreen == _texts.Count - 1 ? 0 : this._currentScreen + 1;
            // Each setter notifies only when its value differs, so stepping between screens 1 to
            // 4, which share a size and margin, raises no change for those two.
            this.TextFirstLine = _texts[this._currentScreen].Item1;
            this.TextSecondLine = _texts[this._currentScreen].Item2;
            this.CurrentImageSize = _imageSizes[this._currentScreen];
            this.CurrentImageMargin = _imageMargins[this._currentScreen];
            this.CurrentImage = _images[this._currentScreen];
        }
    }
}
